using System;
using System.Text;
using System.Timers;
using DeviceConnections;

namespace KimaldiKeyboardManager
{
    /// <summary>
    /// Handles the result of a keyboard entry.
    /// </summary>
    public delegate void OnResultKeyboardEventHandler(object sender, KeyboardInfoEventArgs e);

    /// <summary>
    /// What a user typed on a Kimaldi keyboard reader.
    /// </summary>
    public class KeyboardInfoEventArgs : EventArgs
    {
        /// <summary>Gets the reader.</summary>
        public string IdDevice { get; set; }

        /// <summary>Gets the controller the reader is on.</summary>
        public string CommonIdDevice { get; set; }

        /// <summary>Gets the user number typed (-1 when none).</summary>
        public int UserNumber { get; set; }

        /// <summary>Gets the password typed.</summary>
        public string Password { get; set; }
    }

    /// <summary>
    /// Collects the keys typed on a Kimaldi keyboard reader: the user number (for user/password readers) then the
    /// password, each closed by Enter; after a time without keys the entry is reset.
    /// </summary>
    public class KeyboardManager
    {
        #region Enums

        /// <summary>How users identify on the reader.</summary>
        public enum AutenticationType
        {
            Card = 1,
            Card_Only,
            CardPass,
            User_Password,
            Fingerprint,
            FingerprintPass
        }

        #endregion

        #region Fields

        private DeviceConnection _device;

        private AutenticationType _autType;

        private StringBuilder _keys = new StringBuilder();

        private int _userNumber = -1;

        private bool _listening;

        private Timer _timer;

        #endregion

        #region Events

        /// <summary>Raised when the entry is complete.</summary>
        public event OnResultKeyboardEventHandler OnResultKeyboard;

        #endregion

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyboardManager"/> class.
        /// </summary>
        public KeyboardManager(DeviceConnection device, AutenticationType autType)
        {
            // The entry is reset 10 s after each StartTimer call. AutoReset false makes it fire
            // once, and StartKeysListen does not start it.
            _device = device;
            _autType = autType;
            _timer = new Timer(10000);
            _timer.AutoReset = false;
            // Elapsed is raised on a thread-pool thread, not the caller's. It clears the keys and
            // the user number together and puts the waiting text back.
            _timer.Elapsed += delegate
            {
                ResetInfoListen();
                WriteToLCDDefaultMessage();
            };
        }

        #endregion

        #region Properties

        /// <summary>Gets how users identify on the reader.</summary>
        public AutenticationType AutType
        {
            get { return _autType; }
        }

        /// <summary>Gets the text the reader shows while waiting.</summary>
        public string DefaultLCDMessage
        {
            get { return _autType == AutenticationType.User_Password ? "Introduza o numero:" : "Passe o cartao"; }
        }

        #endregion

        #region Public Methods

        /// <summary>Adds a digit key to the entry.</summary>
        public void AddKey(DeviceConnection.KimaldiKey key)
        {
            // Keys outside D0..D9, and every key while not listening, are dropped without a
            // message.
            if (_listening && key >= DeviceConnection.KimaldiKey.D0 && key <= DeviceConnection.KimaldiKey.D9)
            {
                // Subtracting two enum values gives a number, so the digit appended is the
                // distance from D0 (7 for D7 when D0..D9 run in order).
                _keys.Append(key - DeviceConnection.KimaldiKey.D0);
            }
        }

        /// <summary>
        /// Closes the part typed: the user number of a user/password reader (then the password is asked, or the number
        /// again when none was read), else the password, which completes the entry.
        /// </summary>
        public void EnterCommand()
        {
            if (!_listening)
            {
                return;
            }
            // _userNumber of -1 means the number is still to be read. Readers of every other type
            // skip this step and send -1.
            if (_autType == AutenticationType.User_Password && _userNumber == -1)
            {
                int number;
                // An empty entry, or one too large for an int ("2147483648"), leaves -1, so the
                // number prompt is shown again.
                _userNumber = int.TryParse(_keys.ToString(), out number) ? number : -1;
                _keys.Clear();
                _device.WriteToLCD(0, 0, _userNumber == -1 ? DefaultLCDMessage : "Introduza Password: ");
                return;
            }
            // The args must be filled before ResetInfoListen clears _keys and _userNumber.
            KeyboardInfoEventArgs args = new KeyboardInfoEventArgs();
            args.IdDevice = _device.IdDevice;
            args.CommonIdDevice = _device.IdDevice;
            args.UserNumber = _userNumber;
            args.Password = _keys.ToString();
            // The timer is stopped so it cannot overwrite the reader text after the entry is
            // complete. Listening stays on, so the next keys begin a new entry.
            StopTimer();
            ResetInfoListen();
            if (OnResultKeyboard != null)
            {
                OnResultKeyboard(this, args);
            }
        }

        /// <summary>Clears the entry.</summary>
        public void ResetInfoListen()
        {
            _keys.Clear();
            _userNumber = -1;
        }

        /// <summary>Shows the waiting text on the reader.</summary>
        public void WriteToLCDDefaultMessage()
        {
            _device.WriteToLCD(0, 0, DefaultLCDMessage);
        }

        /// <summary>Starts taking keys.</summary>
        public void StartKeysListen()
        {
            _listening = true;
        }

        /// <summary>Stops taking keys.</summary>
        public void StopKeysListen()
        {
            _listening = false;
        }

        /// <summary>Starts the time after which an unfinished entry is reset.</summary>
        public void StartTimer()
        {
            _timer.Start();
        }

        /// <summary>Stops the reset time.</summary>
        public void StopTimer()
        {
            _timer.Stop();
        }

        #endregion
    }
}
