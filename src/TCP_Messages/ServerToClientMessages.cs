using System;
using System.Data;

namespace TCP_Messages.ServerToClientMessages
{
    /// <summary>
    /// Connection status of a device.
    /// </summary>
    [Serializable]
    public class StatusDevice_SC : Message<StatusDevice_SC>
    {
        #region Fields

        private string _deviceID;
        private bool _status;

        #endregion

        #region Properties

        /// <summary>Gets the device ID.</summary>
        public string DeviceID { get { return _deviceID; } }

        /// <summary>Gets whether the device is connected.</summary>
        public bool Status { get { return _status; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="StatusDevice_SC"/> class.</summary>
        public StatusDevice_SC(string deviceID, bool status)
        {
            _deviceID = deviceID;
            _status = status;
        }

        #endregion
    }

    /// <summary>
    /// Error reported by a device.
    /// </summary>
    [Serializable]
    public class ErrorDevice_SC : Message<ErrorDevice_SC>
    {
        #region Fields

        private string _deviceID;
        private string _error;

        #endregion

        #region Properties

        /// <summary>Gets the device ID.</summary>
        public string DeviceID { get { return _deviceID; } }

        /// <summary>Gets the error text.</summary>
        public string Error { get { return _error; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="ErrorDevice_SC"/> class.</summary>
        public ErrorDevice_SC(string deviceID, string error)
        {
            _deviceID = deviceID;
            _error = error;
        }

        #endregion
    }

    /// <summary>
    /// A door opened or closed.
    /// </summary>
    [Serializable]
    public class DoorStatus_SC : Message<DoorStatus_SC>
    {
        #region Fields

        private string _deviceID;
        private string _idDoor;
        private bool _opened;

        #endregion

        #region Properties

        /// <summary>Gets the device ID.</summary>
        public string DeviceID { get { return _deviceID; } }

        /// <summary>Gets the door ID.</summary>
        public string IdDoor { get { return _idDoor; } }

        /// <summary>Gets whether the door is opened.</summary>
        public bool Opened { get { return _opened; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="DoorStatus_SC"/> class.</summary>
        public DoorStatus_SC(string deviceID, string idDoor, bool opened)
        {
            _deviceID = deviceID;
            _idDoor = idDoor;
            _opened = opened;
        }

        #endregion
    }

    /// <summary>
    /// A moviment registered now.
    /// </summary>
    [Serializable]
    public class OnlineMoviments_SC : Message<OnlineMoviments_SC>
    {
        #region Fields

        private string _date;
        private string _number;
        private string _name;
        private string _movimentType;
        private string _deviceName;
        private string _doorName;
        private string _direction;
        private string _info;
        private string _movimentTypeId;
        private string _idDoor;

        #endregion

        #region Properties

        /// <summary>Gets the date of the moviment.</summary>
        public string Date { get { return _date; } }

        /// <summary>Gets the number of the person.</summary>
        public string Number { get { return _number; } }

        /// <summary>Gets the name of the person.</summary>
        public string Name { get { return _name; } }

        /// <summary>Gets the moviment type text.</summary>
        public string MovimentType { get { return _movimentType; } }

        /// <summary>Gets the device name.</summary>
        public string DeviceName { get { return _deviceName; } }

        /// <summary>Gets the door name.</summary>
        public string DoorName { get { return _doorName; } }

        /// <summary>Gets the direction text.</summary>
        public string Direction { get { return _direction; } }

        /// <summary>Gets the information text.</summary>
        public string Info { get { return _info; } }

        /// <summary>Gets the moviment type ID.</summary>
        public string MovimentTypeId { get { return _movimentTypeId; } }

        /// <summary>Gets the door ID.</summary>
        public string IdDoor { get { return _idDoor; } }

        #endregion

        #region Constructors

        /// <summary>Initializes an empty moviment.</summary>
        public OnlineMoviments_SC()
        {
        }

        /// <summary>Initializes a new instance of the <see cref="OnlineMoviments_SC"/> class.</summary>
        public OnlineMoviments_SC(string date, string number, string name, string movimentType, string deviceName,
            string doorName, string direction, string info, string movimentTypeId, string idDoor)
        {
            _date = date;
            _number = number;
            _name = name;
            _movimentType = movimentType;
            _deviceName = deviceName;
            _doorName = doorName;
            _direction = direction;
            _info = info;
            _movimentTypeId = movimentTypeId;
            _idDoor = idDoor;
        }

        #endregion
    }

    /// <summary>
    /// Occupation of a parking lot.
    /// </summary>
    [Serializable]
    public class ParkingLotCount_SC : Message<ParkingLotCount_SC>
    {
        #region Fields

        private string _idParkingLots;
        private int _maxCapacity;
        private int _actualOcupation;

        #endregion

        #region Properties

        /// <summary>Gets the parking lot ID.</summary>
        public string IdParkingLots { get { return _idParkingLots; } }

        /// <summary>Gets the capacity.</summary>
        public int MaxCapacity { get { return _maxCapacity; } }

        /// <summary>Gets the current occupation.</summary>
        public int ActualOcupation { get { return _actualOcupation; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="ParkingLotCount_SC"/> class.</summary>
        public ParkingLotCount_SC(string idParkingLots, int maxCapacity, int actualOcupation)
        {
            _idParkingLots = idParkingLots;
            _maxCapacity = maxCapacity;
            _actualOcupation = actualOcupation;
        }

        #endregion
    }

    /// <summary>
    /// Answer of a device to a command.
    /// </summary>
    [Serializable]
    public class ResponseAcknowledge_SC : Message<ResponseAcknowledge_SC>
    {
        #region Fields

        private string _deviceID;
        private string _message;

        #endregion

        #region Properties

        /// <summary>Gets the device ID.</summary>
        public string DeviceID { get { return _deviceID; } }

        /// <summary>Gets the answer text.</summary>
        public string Message { get { return _message; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="ResponseAcknowledge_SC"/> class.</summary>
        public ResponseAcknowledge_SC(string deviceID, string message)
        {
            _deviceID = deviceID;
            _message = message;
        }

        #endregion
    }

    /// <summary>
    /// One record of the attendance log of a device.
    /// </summary>
    [Serializable]
    public class OfflineMoviments_SC : Message<OfflineMoviments_SC>
    {
        #region Fields

        private int _enrollNumber;
        private int _verifyMode;
        private int _inOutMode;
        private string _workCode;
        private string _date;
        private bool _endOfList;
        private string _doorID;
        private string _tnaEvent;
        private string _eventType;

        #endregion

        #region Properties

        /// <summary>Gets the enroll number.</summary>
        public int EnrollNumber { get { return _enrollNumber; } }

        /// <summary>Gets the verify mode.</summary>
        public int VerifyMode { get { return _verifyMode; } }

        /// <summary>Gets the in/out mode.</summary>
        public int InOutMode { get { return _inOutMode; } }

        /// <summary>Gets the work code.</summary>
        public string WorkCode { get { return _workCode; } }

        /// <summary>Gets the date of the record.</summary>
        public string Date { get { return _date; } }

        /// <summary>Gets whether this is the last record.</summary>
        public bool EndOfList { get { return _endOfList; } }

        /// <summary>Gets the door ID.</summary>
        public string DoorID { get { return _doorID; } }

        /// <summary>Gets the time-and-attendance event.</summary>
        public string TnaEvent { get { return _tnaEvent; } }

        /// <summary>Gets the event type.</summary>
        public string EventType { get { return _eventType; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="OfflineMoviments_SC"/> class.</summary>
        public OfflineMoviments_SC(int enrollNumber, int verifyMode, int inOutMode, string workCode, string date,
            bool endOfList, string doorID, string tnaEvent, string eventType)
        {
            _enrollNumber = enrollNumber;
            _verifyMode = verifyMode;
            _inOutMode = inOutMode;
            _workCode = workCode;
            _date = date;
            _endOfList = endOfList;
            _doorID = doorID;
            _tnaEvent = tnaEvent;
            _eventType = eventType;
        }

        #endregion
    }

    /// <summary>
    /// One user stored in a terminal.
    /// </summary>
    [Serializable]
    public class UsersOnTerminal_SC : Message<UsersOnTerminal_SC>
    {
        #region Fields

        private int _enrollNumber;
        private string _name;
        private string _password;
        private int _privilege;
        private bool _enabled;
        private string _card;
        private DataTable _fingers;
        private bool _endOfList;
        private int _rfidCustomID;
        private DataTable _faces;
        private string _deviceType;

        #endregion

        #region Properties

        /// <summary>Gets the enroll number.</summary>
        public int EnrollNumber { get { return _enrollNumber; } }

        /// <summary>Gets the name.</summary>
        public string Name { get { return _name; } }

        /// <summary>Gets the password.</summary>
        public string Password { get { return _password; } }

        /// <summary>Gets the privilege.</summary>
        public int Privilege { get { return _privilege; } }

        /// <summary>Gets whether the user is enabled.</summary>
        public bool Enabled { get { return _enabled; } }

        /// <summary>Gets the card number.</summary>
        public string Card { get { return _card; } }

        /// <summary>Gets the fingerprint templates.</summary>
        public DataTable Fingers { get { return _fingers; } }

        /// <summary>Gets whether this is the last user.</summary>
        public bool EndOfList { get { return _endOfList; } }

        /// <summary>Gets the RFID custom ID.</summary>
        public int RfidCustomID { get { return _rfidCustomID; } }

        /// <summary>Gets the face templates.</summary>
        public DataTable Faces { get { return _faces; } }

        /// <summary>Gets the name of the type of the device the templates come from.</summary>
        public string DeviceType { get { return _deviceType; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="UsersOnTerminal_SC"/> class.</summary>
        public UsersOnTerminal_SC(int enrollNumber, string name, string password, int privilege, bool enabled,
            string card, DataTable fingers, bool endOfList, int rfidCustomID, DataTable faces)
        {
            _enrollNumber = enrollNumber;
            _name = name;
            _password = password;
            _privilege = privilege;
            _enabled = enabled;
            _card = card;
            _fingers = fingers;
            _endOfList = endOfList;
            _rfidCustomID = rfidCustomID;
            _faces = faces;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Records the name of the device type and serialises this message.
        /// </summary>
        /// <param name="deviceType">The type of the device the templates come from.</param>
        public byte[] GetByteListFromObject(Enum deviceType)
        {
            _deviceType = deviceType == null ? null : deviceType.ToString();

            return GetByteListFromObject();
        }

        #endregion
    }

    /// <summary>
    /// Result of saving a user in a terminal.
    /// </summary>
    [Serializable]
    public class UserSavedInTerminal_SC : Message<UserSavedInTerminal_SC>
    {
        #region Fields

        private string _deviceID;
        private int _enrollNumber;
        private bool _saved;
        private bool _endOfList;

        #endregion

        #region Properties

        /// <summary>Gets the device ID.</summary>
        public string DeviceID { get { return _deviceID; } }

        /// <summary>Gets the enroll number.</summary>
        public int EnrollNumber { get { return _enrollNumber; } }

        /// <summary>Gets whether the user was saved.</summary>
        public bool Saved { get { return _saved; } }

        /// <summary>Gets whether this is the last result.</summary>
        public bool EndOfList { get { return _endOfList; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="UserSavedInTerminal_SC"/> class.</summary>
        public UserSavedInTerminal_SC(string deviceID, int enrollNumber, bool saved, bool endOfList)
        {
            _deviceID = deviceID;
            _enrollNumber = enrollNumber;
            _saved = saved;
            _endOfList = endOfList;
        }

        #endregion
    }

    /// <summary>
    /// Result of deleting a user from a terminal.
    /// </summary>
    [Serializable]
    public class UserDeletedFromTerminal_SC : Message<UserDeletedFromTerminal_SC>
    {
        #region Fields

        private string _deviceID;
        private int _enrollNumber;
        private bool _deleted;
        private bool _endOfList;

        #endregion

        #region Properties

        /// <summary>Gets the device ID.</summary>
        public string DeviceID { get { return _deviceID; } }

        /// <summary>Gets the enroll number.</summary>
        public int EnrollNumber { get { return _enrollNumber; } }

        /// <summary>Gets whether the user was deleted.</summary>
        public bool Deleted { get { return _deleted; } }

        /// <summary>Gets whether this is the last result.</summary>
        public bool EndOfList { get { return _endOfList; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="UserDeletedFromTerminal_SC"/> class.</summary>
        public UserDeletedFromTerminal_SC(string deviceID, int enrollNumber, bool deleted, bool endOfList)
        {
            _deviceID = deviceID;
            _enrollNumber = enrollNumber;
            _deleted = deleted;
            _endOfList = endOfList;
        }

        #endregion
    }

    /// <summary>
    /// Result of deleting the administrators from a terminal.
    /// </summary>
    [Serializable]
    public class AdminDeletedFromTerminal_SC : Message<AdminDeletedFromTerminal_SC>
    {
        #region Fields

        private string _deviceID;
        private bool _deleted;
        private bool _endOfList;

        #endregion

        #region Properties

        /// <summary>Gets the device ID.</summary>
        public string DeviceID { get { return _deviceID; } }

        /// <summary>Gets whether the administrators were deleted.</summary>
        public bool Deleted { get { return _deleted; } }

        /// <summary>Gets whether this is the last result.</summary>
        public bool EndOfList { get { return _endOfList; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="AdminDeletedFromTerminal_SC"/> class.</summary>
        public AdminDeletedFromTerminal_SC(string deviceID, bool deleted, bool endOfList)
        {
            _deviceID = deviceID;
            _deleted = deleted;
            _endOfList = endOfList;
        }

        #endregion
    }

    /// <summary>
    /// Template enrolled in a terminal.
    /// </summary>
    [Serializable]
    public class UserEnrollInTerminal_SC : Message<UserEnrollInTerminal_SC>
    {
        #region Fields

        private byte[] _template;

        #endregion

        #region Properties

        /// <summary>Gets the template.</summary>
        public byte[] Template { get { return _template; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="UserEnrollInTerminal_SC"/> class.</summary>
        public UserEnrollInTerminal_SC(byte[] template)
        {
            _template = template;
        }

        #endregion
    }

    /// <summary>
    /// Card read in a terminal.
    /// </summary>
    [Serializable]
    public class ReadCardInTerminal_SC : Message<ReadCardInTerminal_SC>
    {
        #region Fields

        private string _cardNumber;

        #endregion

        #region Properties

        /// <summary>Gets the card number.</summary>
        public string CardNumber { get { return _cardNumber; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="ReadCardInTerminal_SC"/> class.</summary>
        public ReadCardInTerminal_SC(string cardNumber)
        {
            _cardNumber = cardNumber;
        }

        #endregion
    }

    /// <summary>
    /// System (0) or configuration (1) information of a device.
    /// </summary>
    [Serializable]
    public class ReadInfo_SC : Message<ReadInfo_SC>
    {
        #region Fields

        private string _info;
        private int _infoType;

        #endregion

        #region Properties

        /// <summary>Gets the information text.</summary>
        public string Info { get { return _info; } }

        /// <summary>Gets the kind of information.</summary>
        public int InfoType { get { return _infoType; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="ReadInfo_SC"/> class.</summary>
        public ReadInfo_SC(string info, int infoType)
        {
            _info = info;
            _infoType = infoType;
        }

        #endregion
    }

    /// <summary>
    /// Result of setting a timezone in a device.
    /// </summary>
    [Serializable]
    public class TimezoneStatus_SC : Message<TimezoneStatus_SC>
    {
        #region Fields

        private string _deviceID;
        private string _timezone;
        private bool _status;

        #endregion

        #region Properties

        /// <summary>Gets the device ID.</summary>
        public string DeviceID { get { return _deviceID; } }

        /// <summary>Gets the timezone.</summary>
        public string Timezone { get { return _timezone; } }

        /// <summary>Gets whether the timezone was set.</summary>
        public bool Status { get { return _status; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="TimezoneStatus_SC"/> class.</summary>
        public TimezoneStatus_SC(string deviceID, string timezone, bool status)
        {
            _deviceID = deviceID;
            _timezone = timezone;
            _status = status;
        }

        #endregion
    }

    /// <summary>
    /// A device where the timezone of a user was set.
    /// </summary>
    [Serializable]
    public class UserTimezoneStatus_SC : Message<UserTimezoneStatus_SC>
    {
        #region Fields

        private string _deviceID;
        private string _enrollNumber;
        private string _timezoneId;
        private bool _endOfList;

        #endregion

        #region Properties

        /// <summary>Gets the device ID.</summary>
        public string DeviceID { get { return _deviceID; } }

        /// <summary>Gets the enroll number.</summary>
        public string EnrollNumber { get { return _enrollNumber; } }

        /// <summary>Gets the timezone ID.</summary>
        public string TimezoneId { get { return _timezoneId; } }

        /// <summary>Gets whether this is the last device.</summary>
        public bool EndOfList { get { return _endOfList; } }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="UserTimezoneStatus_SC"/> class.</summary>
        public UserTimezoneStatus_SC(string deviceID, string enrollNumber, string timezoneId, bool endOfList)
        {
            _deviceID = deviceID;
            _enrollNumber = enrollNumber;
            _timezoneId = timezoneId;
            _endOfList = endOfList;
        }

        #endregion
    }
}
