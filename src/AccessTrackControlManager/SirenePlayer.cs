using DeviceConnections;
using System;
using System.Configuration;
using System.Timers;
using log4net;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Drives the sirene relay of one device. Play switches it on, either at once or after a delay.
    /// StopPlaying switches it off after a delay, and a timeout switches it off if StopPlaying
    /// never comes.
    /// </summary>
    public class SirenePlayer
    {
        #region Fields

        /// <summary>
        /// Device's relay
        /// </summary>
        private int _sireneRelay;

        /// <summary>
        /// Device connection
        /// </summary>
        private DeviceConnection _dev;

        /// <summary>
        /// Active time.
        /// </summary>
        private int _activeTime;

        /// <summary>
        /// Device's id
        /// </summary>
        private string _idDevice;

        /// <summary>
        /// Logger reference
        /// </summary>
        private ILog _log;

        /// <summary>
        /// Time which the Siren is stoped.
        /// </summary>
        private Timer _timeStopPlaying;

        /// <summary>
        /// Time after which the siren is switched off, if stop button is not pressed.
        /// </summary>
        private Timer _timeOutPlaying;

        private Timer _delayedPlay;

        #endregion

        #region Ctor

        /// <summary>
        /// Leaves every field unset; only the other constructor creates the timers and the logger.
        /// </summary>
        public SirenePlayer() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SirenePlayer"/> class.
        /// </summary>
        /// <param name="sireneRelay">The relay value.</param>
        /// <param name="dev">The device connection.</param>
        /// <param name="activeTime">The time the lock have to wait in ms to fire the event again.</param>
        /// <param name="idDevice">The name of the device (UID).</param>
        /// <param name="log">The logger reference.</param>
        public SirenePlayer(int sireneRelay, DeviceConnection dev, int activeTime, string idDevice, ILog log)
        {
            this._sireneRelay = sireneRelay;
            this._dev = dev;
            this._activeTime = activeTime;
            this._idDevice = idDevice;
            // _log is set before the timers are built because GetDelayedPlaySirene logs when the
            // setting is bad.
            this._log = log;

            // Intervals are in milliseconds and must be positive. The Timer constructor rejects
            // zero or negative values, and that would throw out of this constructor.
            _timeStopPlaying = new Timer(GetTimeStopPlaying());
            _timeStopPlaying.Elapsed += new ElapsedEventHandler(_timeStopPlaying_Elapsed);

            _timeOutPlaying = new Timer(GetTimeOutPlaying());
            _timeOutPlaying.Elapsed += new ElapsedEventHandler(_timeOutPlaying_Elapsed);

            //Get delayed play time
            _delayedPlay = new Timer(GetDelayedPlaySirene());
            _delayedPlay.Elapsed += new ElapsedEventHandler(_delayedPlay_Elapsed);
        }

        /// <summary>
        /// Gets the delayed play sirene time.
        /// </summary>
        private int GetDelayedPlaySirene()
        {
            int delayedPlaySireneTime = 2500;
            
            try
            {
                string delayTime = ConfigurationManager.AppSettings["delayedPlaySireneTime"];
                
                // The same null guard as the timer settings, because null would convert to 0.
                if(delayTime != null)
                    delayedPlaySireneTime = Convert.ToInt32(delayTime);
            }
            catch (Exception ex)
            {
                _log.Error("Error getting delayedPlaySireneTime!!", ex);
                delayedPlaySireneTime = 2500;
            }

            return delayedPlaySireneTime;
        }

        /// <summary>
        /// Handles the Elapsed event of the _delayedPlay Time entity.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Timers.ElapsedEventArgs"/> instance containing the event data.</param>
        void _delayedPlay_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Timers restart by default (AutoReset), so each handler stops its own timer first to
            // fire only once per Start.
            _delayedPlay.Stop();
            // The delayed path ends here by calling Play again without a delay.
            Play(false);
        }

        /// <summary>
        /// Handles the Elapsed event of the _timeOutPlaying relay.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Timers.ElapsedEventArgs"/> instance containing the event data.</param>
        private void _timeOutPlaying_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _timeOutPlaying.Stop();

                if (_dev == null)
                {
                    _log.Warn("DeviceConnection is null on _timeOutPlaying_Elapsed!!");
                    return;
                }

                _log.Info("TIME OUT ON PLAYING SIRENE!!");
                bool success = _dev.SwitchRelay(_idDevice, _sireneRelay, false);

                // If switching off fails, StopPlaying schedules another off attempt after the stop
                // delay.
                if (!success)
                    StopPlaying();
            }
            catch(Exception ex)
            {
                _log.Warn("DeviceConnection is null on _timeOutPlaying_Elapsed!!", ex);
                return;
            }
        }

        /// <summary>
        /// Handles the Elapsed event of the _timeStopPlaying relay.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Timers.ElapsedEventArgs"/> instance containing the event data.</param>
        private void _timeStopPlaying_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _timeStopPlaying.Stop();

                if (_dev == null)
                {
                    _log.Warn("DeviceConnection is null on _timeOutPlaying_Elapsed!!");
                    return;
                }

                _log.Info("Time stop playing elapsed on play sirene!!");
                bool success = _dev.SwitchRelay(_idDevice, _sireneRelay, false);

                // On success the timeout is cancelled so it does not switch the relay again later.
                // On failure it stays armed as a second attempt.
                if (success)
                    _timeOutPlaying.Stop();
            }
            catch (Exception ex)
            {
                _log.Warn("DeviceConnection is null on _timeOutPlaying_Elapsed!!", ex);
                return;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Play the sirene sound for event.
        /// </summary>
        public void Play(bool delayedPlay)
        {
            if(delayedPlay)
            {
                _delayedPlay.Start();
                return;
            }

            try
            {
                if (_dev == null)
                {
                    _log.Warn("DeviceConnection is null on Sirene Player!!");
                    return;
                }

                bool success = false;
                // A missing setting gives false (Convert.ToBoolean of null), which chooses
                // SwitchRelay. An unreadable value gives true, which chooses UnlockDoor.
                if (UseActivateRelay())
                {
                    // This path starts no timeout timer; _activeTime goes to UnlockDoor instead.
                    success = _dev.UnlockDoor(_idDevice, _activeTime, _sireneRelay, false);
                }
                else
                {
                    success = _dev.SwitchRelay(_idDevice, _sireneRelay, true);
                    // Arms the fallback off-switch in case StopPlaying is never called; the
                    // default is 30000 ms.
                    _timeOutPlaying.Start();
                }
            }
            catch (Exception ex)
            {
                _log.Warn("DeviceConnection is null on Sirene Player!!", ex);
                return;
            }
        }

        private bool UseActivateRelay()
        {
            try
            {
                return Convert.ToBoolean(ConfigurationManager.AppSettings["useActivateRelaySirene"]);
            }
            catch (Exception ex)
            {
                _log.Error("Error getting use Activate Relay", ex);
                return true;
            }
        }

        /// <summary>
        /// Sirenes stop playing.
        /// </summary>
        public void StopPlaying()
        {
            // Switch-off happens only when the stop timer elapses, by default 3500 ms later.
            _timeStopPlaying.Start();
        }

        /// <summary>
        /// Gets the sirene relay.
        /// </summary>
        public static int GetSireneRelay()
        {
            int sireneRelay = 4;

            try
            {
                // int.Parse throws on a missing or non-numeric value, so every getter below falls
                // back to its default.
                sireneRelay = int.Parse(ConfigurationManager.AppSettings["sireneRelay"]);
            }
            catch
            {
                sireneRelay = 4;
            }

            return sireneRelay;
        }

        /// <summary>
        /// Gets the sirene active time.
        /// </summary>
        public static int GetSireneActiveTime()
        {
            int sireneActiveTime = 30;

            try
            {
                sireneActiveTime = int.Parse(ConfigurationManager.AppSettings["sireneActiveTime"]);
            }
            catch
            {
                sireneActiveTime = 30;
            }

            return sireneActiveTime;
        }

        public static int GetCloseCancelaCloseRelay()
        {
            int cancelaCloseRelay = 3;

            try
            {
                cancelaCloseRelay = int.Parse(ConfigurationManager.AppSettings["cancelaCloseRelay"]);
            }
            catch
            {
                cancelaCloseRelay = 3;
            }

            return cancelaCloseRelay;
        }

        public static int GetCloseCancelaCloseTime()
        {
            int cancelaCloseTime = 10;

            try
            {
                cancelaCloseTime = int.Parse(ConfigurationManager.AppSettings["cancelaCloseTime"]);
            }
            catch
            {
                cancelaCloseTime = 10;
            }

            return cancelaCloseTime;
        }

        /// <summary>
        /// Gets the wait time to activate siree
        /// </summary>
        public static int GetWaitFireSirene()
        {
            int waitFireSireneTime = 1500;

            try
            {
                // Reads the waitOpenTime key, not one named after the sirene.
                waitFireSireneTime = int.Parse(ConfigurationManager.AppSettings["waitOpenTime"]);
            }
            catch
            {
                waitFireSireneTime = 1500;
            }

            return waitFireSireneTime;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Gets the time stop playing.
        /// </summary>
        private static int GetTimeStopPlaying()
        {
            try
            {
                string timeStopPlaying = ConfigurationManager.AppSettings["timeStopPlaying"];
                // Convert.ToInt32 turns null into 0, which Timer would reject, so a missing key
                // maps to the default first.
                if (timeStopPlaying == null) return 3500;
                return Convert.ToInt32(timeStopPlaying);
            }
            catch
            {
                return 3500;
            }
        }
        
        /// <summary>
        /// Gets the time out playing.
        /// </summary>
        private static int GetTimeOutPlaying()
        {
            try
            {
                string timeOutPlaying = ConfigurationManager.AppSettings["timeOutPlaying"];
                if (timeOutPlaying == null) return 30000;
                return Convert.ToInt32(timeOutPlaying);
            }
            catch
            {
                return 30000;
            }
        }

        #endregion
    }
}
