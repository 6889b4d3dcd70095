using System;
using System.Collections;
using DeviceConnections;
using AccessLogic;
using System.Timers;
using System.Configuration;

namespace AccessTrackControlManager
{
    /// <summary>
    /// This class is responsible to maintains the tags from 
    /// the terminals ready to release for the next read.
    /// </summary>
    [Serializable()]
    public class ReadedTagsManager
    {
        #region Fields

        /// <summary>
        /// Hashtable of cards to remove.
        /// </summary>
        private Hashtable _tagsToRemove;

        /// <summary>
        /// Current device
        /// </summary>
        private DeviceConnection _device;

        /// <summary>
        /// Timer to remove the tags
        /// </summary>
        private Timer _releaseTimer;

        /// <summary>
        /// Is the manager running?
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// Access control reference
        /// </summary>
        private AccessTrack _acTrack;

        #endregion

        #region Properties

        public bool IsRunning
        {
            get { return _isRunning; }
        }

        #endregion


        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="ReadedTagsManager"/> class.
        /// </summary>
        /// <param name="deviceConRef">The device con ref.</param>
        /// <param name="acTrackRef">The ac track ref.</param>
        public ReadedTagsManager(DeviceConnection deviceConRef, AccessTrack acTrackRef)
        {
            _releaseTimer = new Timer();
            _releaseTimer.Enabled = false;
            // Ticks every 100 ms on a thread-pool thread, so a tag is released at most about 100
            // ms after its deadline, and ticks can overlap calls to AddTagToRemove.
            _releaseTimer.Interval = 100;
            _releaseTimer.Elapsed += new ElapsedEventHandler(_releaseTimer_Elapsed);
            _acTrack = acTrackRef;
            _device = deviceConRef;
            _tagsToRemove = new Hashtable();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts the manager.
        /// </summary>
        public void StartManager()
        {
            // Deadlines are only acted on after this, because the constructor leaves the timer
            // disabled.
            _releaseTimer.Enabled = true;
            _isRunning = true;
        }

        /// <summary>
        /// Close the services.
        /// </summary>
        public void StopManager()
        {
            _releaseTimer.Enabled = false;
            _isRunning = false;
        }

        /// <summary>
        /// Adds the tag to remove.
        /// </summary>
        /// <param name="IdTag">Id Tag to remove</param>
        public void AddTagToRemove(string IdTag)
        {
            //get the waitting milli seconds
            int wait = 90;
            // The setting is in seconds (AddSeconds). A missing or non-numeric value makes
            // int.Parse throw, which leaves the default of 90.
            try { wait = int.Parse(ConfigurationManager.AppSettings["tagReadingStandBy"]); }
            catch { }

            //time to remove
            if (_tagsToRemove == null) _tagsToRemove = new Hashtable();


            lock (_tagsToRemove)
            {
                // Adding a tag that is already pending moves its deadline back instead of
                // duplicating it. With wait 90: added at t, re-added at t+60, released at t+150
                // rather than t+90.
                if (!_tagsToRemove.ContainsKey(IdTag))
                {
                    _tagsToRemove.Add(IdTag, DateTime.Now.AddSeconds(wait));
                    _acTrack.AccessLogger.Debug("AddTagToRemove : Received idTag : " + IdTag);
                }

                else
                {
                    _tagsToRemove[IdTag] = DateTime.Now.AddSeconds(wait);
                    _acTrack.AccessLogger.Debug("AddTagToRemove : updated idTag : " + IdTag);
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Handles the Elapsed event of the _releaseTimer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Timers.ElapsedEventArgs"/> instance containing the event data.</param>
        private void _releaseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {

            // Count is read without the lock; a tag added just after this check is picked up on a
            // later tick.
            if (_tagsToRemove.Count == 0) return;

            ArrayList tagToRemove = new ArrayList();

            lock (_tagsToRemove)
            {
                // Expired keys are only collected here because a Hashtable cannot be changed while
                // its Keys are enumerated.
                foreach (string idTag in _tagsToRemove.Keys)
                {
                    DateTime removeDate = Convert.ToDateTime(_tagsToRemove[idTag]);
                    
                    //gets idtags that time have expired...
                    bool expiredWatingTime = DateTime.Now >= removeDate;
                    
                    if (expiredWatingTime)
                    {
                        _acTrack.AccessLogger.Debug("_tagsToRemove count : " + _tagsToRemove.Count);
                        tagToRemove.Add(idTag);
                        _acTrack.AccessLogger.Debug("added key : " + idTag + " to remove from _tagsToRemove"); 
                    }
                }
            }
            
            //remove the tags to remove from the readed list and clears
            //the temp list to avoid deadlock.
            for (int i = 0; i < tagToRemove.Count; i++)
            {
                _acTrack.AccessLogger.Debug("list of remotion count  : " + tagToRemove.Count);
                
                _acTrack.AccessLogger.Debug("Entry on for iteration i : " + i);
                
                string key = tagToRemove[i].ToString();

                _acTrack.AccessLogger.Debug("key to remove key : " + key);
                
                lock (_tagsToRemove)
                {
                    // Checked again because an overlapping tick may already have removed the key.
                    if (_tagsToRemove.ContainsKey(key)) _tagsToRemove.Remove(key);
                }

                _acTrack.AccessLogger.Debug("key removed from  _tagsToRemove - count : " + _tagsToRemove.Count);

                // Called outside the lock so a slow device call does not block AddTagToRemove.
                _device.RemoveIDFromHashTable(key);

                _acTrack.AccessLogger.Debug("key removed from  deviceCon");
            }

            tagToRemove.Clear();
        }

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <param name="doDeepCopy">If true do a deep copy of the object.</param>
        /// <returns>An object that is a copy of this instance.</returns>
        private object Clone(bool doDeepCopy)
        {
            // The deep copy gets its own table and timer but shares _device and _acTrack. The
            // shallow copy shares the table and timer with this instance.
            if (doDeepCopy)
            {
                ReadedTagsManager copy = new ReadedTagsManager(_device, _acTrack);
                if (_tagsToRemove != null) copy._tagsToRemove = new Hashtable(_tagsToRemove);
                copy._isRunning = _isRunning;
                copy._releaseTimer.Enabled = _releaseTimer.Enabled;
                return copy;
            }
            else
            {
                return MemberwiseClone();
            }
        }

        #endregion
    }
}
