// Stand-in for the vendor library DeviceConnections: a simulated terminal reached over TCP at its
// Ip:Port. Each text line the terminal sends is one device event; what a person at the door would see
// is written back as a text line. This file holds the connection, the enums and the device events.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceConnections
{
    /// <summary>
    /// A simulated terminal reached over TCP at Ip:Port.
    /// </summary>
    public partial class DeviceConnection
    {
        #region Enums and constants

        /// <summary>
        /// Device type name of the InBio controllers.
        /// </summary>
        public const string oidDevicesTypeZKInbio = "tmInBio260";

        /// <summary>
        /// Access device types (0 means another type).
        /// </summary>
        public enum DevicesType
        {
            ANVIZ_COMMON = 1, ANVIZ_COMMON_MASTER, BIOSTATION_2, BIOSTATION_T2, BIO_ENTRY_PASS, BIO_STATION,
            BIO_STATION_2, BIO_VIRDI, BIO_VIRDI_BottomLeft, C3x800, C3x800E, ControlCardKimaldi,
            ControlCardKimaldiKeyboard, FaceStation, Horus30, Inbio160, InbioThreadSafe, Nitgen_Hamster_DXII,
            Nitgen_Hamster_FXII, OqoC3x, REX_BIO_H, SerieC3x, Suprema, Suprema_BioLite, Suprema_xpass,
            TCPDeviceConnection, TimeStar, Torque, Torque_64bits, Tupan20, V110, V110CF, V171, V30,
            VirdiFPModule_AC2K_2K7, VirdiFPModule_AC4K, VirdiFPModule_AC5000, VirdiFPModule_FM_2500, VirdiServer,
            Virdi_AC_2000W, Virdi_AC_2100W, Virdi_AC_4100W, Virdi_AC_6100W, Virdi_AC_9100W, Virdi_Face_Station,
            Vista120, Vista120NL, VistaVF4, XPD_T_DS_160, XPY520, ZKSoftware, tmInBio260
        }

        /// <summary>
        /// Time and attendance device types (0 means another type).
        /// </summary>
        public enum TimeTrackDevicesType
        {
            Anviz_FC_10 = 1, Anviz_FC_20, Anviz_FC_30, EnterCard_Card, FacePass7, G2Safe, HK_EEP2010, Kimaldi,
            MC160, MC260, MC460, Ms_Remote, Ms_Self, Suprema, SupremaBioEntry, SupremaBioLite, SupremaBioLiteLAN,
            SupremaBioStation, SupremaXpass, ThermalDotNet25, TimeStar, WexFacial, WexFacial_2_0, WexFacial_Inner,
            WexFacial_Pro, WexFacial_Seport, tmInBio260
        }

        /// <summary>
        /// Keys of a reader keyboard.
        /// </summary>
        public enum KimaldiKey
        {
            D0, D1, D2, D3, D4, D5, D6, D7, D8, D9, Asterisco, GridLeft, GridUp, GridRight, Enter, Cancel
        }

        /// <summary>
        /// Status of a door.
        /// </summary>
        public enum DoorStatusType
        {
            Opened, Closed
        }

        #endregion

        #region Fields

        private const int ConnectTimeoutMs = 3000;
        private const int SchedulePeriodMs = 30000;

        private static readonly SupremaServer.SupremaLogServer _sharedSupremaServer = new SupremaServer.SupremaLogServer();

        private static readonly DevicesType[] _supremaTypes =
        {
            DevicesType.XPY520, DevicesType.BIO_VIRDI, DevicesType.BIO_STATION_2, DevicesType.BIOSTATION_2,
            DevicesType.XPD_T_DS_160, DevicesType.BIOSTATION_T2, DevicesType.BIO_VIRDI_BottomLeft,
            DevicesType.BIO_STATION, DevicesType.BIO_ENTRY_PASS, DevicesType.FaceStation
        };

        /// <summary>
        /// The shared Suprema log server when the device is of a Suprema kind, otherwise null.
        /// </summary>
        public SupremaServer.SupremaLogServer _supremaServer;

        /// <summary>
        /// The device's own Virdi log server when the device is a VirdiServer, otherwise null.
        /// </summary>
        public VirdiServer.VirdiLogServer _virdiServer;

        private readonly object _connectLock = new object();
        private readonly object _stateLock = new object();
        private readonly object _writeLock = new object();
        private readonly object _answerLock = new object();
        private readonly Dictionary<string, object> _answers = new Dictionary<string, object>();
        private readonly Hashtable _activeTags = new Hashtable();
        private TcpClient _client;
        private NetworkStream _stream;
        private Timer _scheduleTimer;
        private volatile bool _connected;
        private string _lastErrorString = string.Empty;

        #endregion

        #region Events

        /// <summary>Raised when the connection is open.</summary>
        public event ConnectDevice OnConnect;

        /// <summary>Raised when the connection is closed.</summary>
        public event DisconnectDevice OnDisconnect;

        /// <summary>Raised when the connection cannot be opened.</summary>
        public event ConnectDeviceEventHandler OnErrorConnectingDevice;

        /// <summary>Raised on a verify line.</summary>
        public event UserVerifyEventHandler OnVerifyUser;

        /// <summary>Raised on a verify line, IdDevice being the machine number.</summary>
        public event UserVerifyAnvizEventHandler OnVerifyUserAnviz;

        /// <summary>Raised on a card line.</summary>
        public event CardVerifyKimaldiEventHandler OnVerifyCardKimaldi;

        /// <summary>Raised on a button line.</summary>
        public event CardVerifyKimaldiButtonClickEventHandler OnKimaldiButtonClick;

        /// <summary>Raised on a key line.</summary>
        public event KimaldiOnKeyEventHandler OnKimaldiKey;

        /// <summary>Raised on an inputs line.</summary>
        public event KimaldiOnDigitalInputEventHandler OnKimaldiDigitalInput;

        /// <summary>Raised on a door line.</summary>
        public event DoorStatusHandler OnDoorStatusChanged;

        /// <summary>Raised when a tag that was not present is read.</summary>
        public event ActiveTagReceivedEventHandler onReceiveNewActiveTag;

        /// <summary>Raised with every present tag when a new tag is read.</summary>
        public event ActiveCumulativeListEventHandler onReceiveNewCumulativeListActiveTag;

        /// <summary>Raised with the new tag when a tag that was not present is read.</summary>
        public event ActiveCumulativeListNewRecievedEventHandler onReceiveNewMembersCumulativeListActiveTag;

        /// <summary>Raised when a tag already present is read again.</summary>
        public event ActiveCumulativeListUpdatedEventHandler onReceiveUpdatesMembersCumulativeListActiveTag;

        /// <summary>Raised on every tag line.</summary>
        public event TagUHFReceivedHandler OnTagUHFReceived;

        /// <summary>Raised on a schedule line and every 30 s while connected.</summary>
        public event UHFReaderScheduleHandler OnUHFReaderSchedule;

        #endregion

        #region Constructor and properties

        /// <summary>
        /// Creates the device; type is a DevicesType and/or TimeTrackDevicesType member name.
        /// </summary>
        public DeviceConnection(string idDevice, string name, string ip, int port, string type, bool enable)
        {
            IdDevice = idDevice;
            Name = name;
            Ip = ip;
            Port = port;
            Enable = enable;
            SerialNumber = string.Empty;
            AnswerTimeout = 5000;
            DigitalInput = new Hashtable { { 1, 0 }, { 2, 0 }, { 3, 0 }, { 4, 0 } };
            DeviceType = ParseType<DevicesType>(type);
            TimeTrackDeviceType = ParseType<TimeTrackDevicesType>(type);

            if (Array.IndexOf(_supremaTypes, DeviceType) >= 0)
            {
                _supremaServer = _sharedSupremaServer;
            }
            else if (DeviceType == DevicesType.VirdiServer)
            {
                _virdiServer = new VirdiServer.VirdiLogServer();
            }
        }

        /// <summary>Id of the device.</summary>
        public string IdDevice { get; set; }

        /// <summary>Name of the device.</summary>
        public string Name { get; set; }

        /// <summary>IP address of the terminal.</summary>
        public string Ip { get; set; }

        /// <summary>TCP port of the terminal.</summary>
        public int Port { get; set; }

        /// <summary>Whether the device is enabled in the database.</summary>
        public bool Enable { get; set; }

        /// <summary>Whether the connection is open.</summary>
        public bool Connected
        {
            get { return _connected; }
            set { _connected = value; }
        }

        /// <summary>Access device type (0 when another type).</summary>
        public DevicesType DeviceType { get; set; }

        /// <summary>Time and attendance device type (0 when another type).</summary>
        public TimeTrackDevicesType TimeTrackDeviceType { get; set; }

        /// <summary>Text of the last error.</summary>
        public string LastErrorString
        {
            get { return _lastErrorString; }
        }

        /// <summary>Machine number of the device.</summary>
        public int MachineNumber { get; set; }

        /// <summary>Serial number of the device.</summary>
        public string SerialNumber { get; set; }

        /// <summary>Whether the device is a time and attendance device.</summary>
        public bool IsTimeDevice { get; set; }

        /// <summary>Whether the moviments are deleted from the device after import.</summary>
        public bool DeleteMovimentsAfterImport { get; set; }

        /// <summary>Suprema working mode.</summary>
        public int SupremaMode { get; set; }

        /// <summary>Digital inputs: input number (1..4) to value (0/1).</summary>
        public Hashtable DigitalInput { get; set; }

        /// <summary>How long (ms) to wait for an answer of the terminal.</summary>
        public int AnswerTimeout { get; set; }

        #endregion

        #region Connection

        /// <summary>
        /// Opens the TCP connection to the terminal.
        /// </summary>
        public bool ConnectEthernet()
        {
            lock (_connectLock)
            {
                if (_connected)
                {
                    return true;
                }

                TcpClient client = new TcpClient(AddressFamily.InterNetwork);
                try
                {
                    IPAddress address;
                    IAsyncResult result = IPAddress.TryParse(Ip, out address) ? client.BeginConnect(address, Port, null, null) : client.BeginConnect(Ip, Port, null, null);
                    if (!result.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
                    {
                        throw new TimeoutException("Connection to " + Ip + ":" + Port + " timed out");
                    }
                    client.EndConnect(result);
                }
                catch (Exception ex)
                {
                    client.Close();
                    _lastErrorString = ex.Message;
                    ConnectDeviceEventHandler onError = OnErrorConnectingDevice;
                    if (onError != null)
                    {
                        onError(this, new DeviceConnErrorEventArgs { IdDevice = IdDevice, Error = ex.Message });
                    }
                    return false;
                }

                lock (_stateLock)
                {
                    _client = client;
                    _stream = client.GetStream();
                    _connected = true;
                    _scheduleTimer = new Timer(ScheduleTick, null, SchedulePeriodMs, SchedulePeriodMs);
                    if (_supremaServer != null)
                    {
                        _supremaServer.AddDevice(this);
                    }
                }

                Thread reader = new Thread(() => ReadLoop(client));
                reader.IsBackground = true;
                reader.Name = "DeviceConnection " + IdDevice;
                reader.Start();

                ConnectDevice onConnect = OnConnect;
                if (onConnect != null)
                {
                    onConnect(this, IdDevice);
                }
                return true;
            }
        }

        /// <summary>
        /// Opens the connection to the terminal (the same as ConnectEthernet).
        /// </summary>
        public bool ConnectCOM()
        {
            return ConnectEthernet();
        }

        /// <summary>
        /// Closes the connection to the terminal.
        /// </summary>
        public void Disconnect()
        {
            lock (_stateLock)
            {
                if (!_connected)
                {
                    return;
                }
                CloseConnection();
            }

            DisconnectDevice onDisconnect = OnDisconnect;
            if (onDisconnect != null)
            {
                onDisconnect(this, IdDevice);
            }
        }

        /// <summary>
        /// Initialises the vendor SDK (nothing to do).
        /// </summary>
        public bool InitSDK()
        {
            return true;
        }

        private static T ParseType<T>(string type) where T : struct
        {
            T value;
            if (!string.IsNullOrEmpty(type) && Enum.IsDefined(typeof(T), type) && Enum.TryParse(type, false, out value))
            {
                return value;
            }
            return default(T);
        }

        private void CloseConnection()
        {
            _connected = false;
            if (_scheduleTimer != null)
            {
                _scheduleTimer.Dispose();
                _scheduleTimer = null;
            }
            if (_client != null)
            {
                _client.Close();
            }
            _client = null;
            _stream = null;
            if (_supremaServer != null)
            {
                _supremaServer.RemoveDevice(this);
            }
            lock (_answerLock)
            {
                Monitor.PulseAll(_answerLock);
            }
        }

        private void ConnectionLost(TcpClient client)
        {
            lock (_stateLock)
            {
                if (!_connected || _client != client)
                {
                    return;
                }
                CloseConnection();
            }
            Raise(() => OnDisconnect?.Invoke(this, IdDevice));
        }

        private void ScheduleTick(object state)
        {
            if (_connected)
            {
                Raise(() => OnUHFReaderSchedule?.Invoke(this, new UHFReaderSchedule { IdDevice = IdDevice }));
            }
        }

        /// <summary>
        /// Raises an event, swallowing what the handlers throw so that the reader keeps going.
        /// </summary>
        private static void Raise(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Lines from the terminal

        private void ReadLoop(TcpClient client)
        {
            List<byte> line = new List<byte>();
            byte[] buffer = new byte[4096];
            try
            {
                NetworkStream stream = client.GetStream();
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        if (buffer[i] != (byte)'\n')
                        {
                            line.Add(buffer[i]);
                            continue;
                        }
                        string text = Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
                        line.Clear();
                        try
                        {
                            HandleLine(text);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            ConnectionLost(client);
        }

        private void HandleLine(string text)
        {
            string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return;
            }

            switch (parts[0])
            {
                case "verify":
                    HandleVerify(parts);
                    break;
                case "card":
                    HandleCard(parts);
                    break;
                case "key":
                    HandleKey(parts);
                    break;
                case "button":
                    if (parts.Length > 1)
                    {
                        Raise(() => OnKimaldiButtonClick?.Invoke(this,
                            new CardVerifyKimaldiButtonClickEventArgs { IdDevice = IdDevice, ButtonClicked = parts[1] }));
                    }
                    break;
                case "inputs":
                    HandleInputs(parts);
                    break;
                case "door":
                    HandleDoor(parts);
                    break;
                case "tag":
                    if (parts.Length > 1)
                    {
                        HandleTag(parts[1]);
                    }
                    break;
                case "schedule":
                    Raise(() => OnUHFReaderSchedule?.Invoke(this, new UHFReaderSchedule { IdDevice = IdDevice }));
                    break;
                case "log":
                    HandleLog(parts);
                    break;
                case "template":
                    byte[] template = parts.Length > 1 ? ParseHex(parts[1]) : null;
                    if (template != null)
                    {
                        Answer("template", template);
                    }
                    break;
            }
        }

        private void HandleVerify(string[] parts)
        {
            int enrollNumber;
            int verifyMethod;
            if (parts.Length < 3 || !int.TryParse(parts[1], out enrollNumber) || !int.TryParse(parts[2], out verifyMethod))
            {
                return;
            }
            string doorId = parts.Length > 3 ? parts[3] : "-1";
            DateTime now = NowWholeSeconds();
            AddLogRow(enrollNumber, verifyMethod, doorId, now);

            Raise(() => OnVerifyUser?.Invoke(this, CreateVerifyArgs(IdDevice, enrollNumber, verifyMethod, doorId, now)));
            Raise(() => OnVerifyUserAnviz?.Invoke(this,
                CreateVerifyArgs(MachineNumber.ToString(CultureInfo.InvariantCulture), enrollNumber, verifyMethod, doorId, now)));
        }

        private DeviceConnVerifyEventArgs CreateVerifyArgs(string idDevice, int enrollNumber, int verifyMethod, string doorId, DateTime date)
        {
            return new DeviceConnVerifyEventArgs
            {
                IdDevice = idDevice,
                NameDevice = Name,
                IpAddressDevice = Ip,
                EnrollNumber = enrollNumber,
                VerifyMethod = verifyMethod,
                DoorID = doorId,
                MovementDate = date,
                AttState = 0,
                TnaEvent = -1,
                EventType = -1,
                WorkCode = "0"
            };
        }

        private void HandleCard(string[] parts)
        {
            long cardNumber;
            if (parts.Length < 2 || !long.TryParse(parts[1], out cardNumber))
            {
                return;
            }
            int doorType = 0;
            if (parts.Length > 2 && !int.TryParse(parts[2], out doorType))
            {
                doorType = 0;
            }

            Answer("card", parts[1]);
            Raise(() => OnVerifyCardKimaldi?.Invoke(this, new CardVerifyKimaldiEventArgs
            {
                IdDevice = IdDevice,
                CommonIdDevice = IdDevice,
                IpAddressDevice = Ip,
                AllCardInfo = parts[1],
                CardNumber = cardNumber,
                DoorType = doorType
            }));
        }

        private void HandleKey(string[] parts)
        {
            if (parts.Length < 2)
            {
                return;
            }
            string name = parts[1];
            KimaldiKey key;
            if (name.Length == 1 && name[0] >= '0' && name[0] <= '9')
            {
                key = (KimaldiKey)(KimaldiKey.D0 + (name[0] - '0'));
            }
            else if (Enum.IsDefined(typeof(KimaldiKey), name))
            {
                key = (KimaldiKey)Enum.Parse(typeof(KimaldiKey), name);
            }
            else
            {
                return;
            }
            Raise(() => OnKimaldiKey?.Invoke(this, new KimaldiOnKeyEventArgs { IdDevice = IdDevice, Key = key }));
        }

        private void HandleInputs(string[] parts)
        {
            if (parts.Length < 5)
            {
                return;
            }
            int[] values = new int[4];
            for (int i = 0; i < 4; i++)
            {
                if (!int.TryParse(parts[i + 1], out values[i]))
                {
                    return;
                }
            }

            Hashtable copy = new Hashtable();
            for (int i = 1; i <= 4; i++)
            {
                DigitalInput[i] = values[i - 1];
                copy[i] = values[i - 1];
            }
            Raise(() => OnKimaldiDigitalInput?.Invoke(this,
                new KimaldiOnDigitalInputEventArgs { IdDevice = IdDevice, CommonIdDevice = IdDevice, DigitalInputs = copy }));
        }

        private void HandleDoor(string[] parts)
        {
            if (parts.Length < 3)
            {
                return;
            }
            DoorStatusType status;
            if (string.Equals(parts[1], "opened", StringComparison.OrdinalIgnoreCase))
            {
                status = DoorStatusType.Opened;
            }
            else if (string.Equals(parts[1], "closed", StringComparison.OrdinalIgnoreCase))
            {
                status = DoorStatusType.Closed;
            }
            else
            {
                return;
            }
            Raise(() => OnDoorStatusChanged?.Invoke(this,
                new DoorStatusEventArgs { IdDevice = IdDevice, IdDoor = parts[2], DoorStatus = status }));
        }

        private void HandleTag(string tag)
        {
            DateTime now = DateTime.Now;
            bool isNew;
            Hashtable present = null;
            lock (_activeTags)
            {
                isNew = !_activeTags.ContainsKey(tag);
                _activeTags[tag] = now;
                if (isNew)
                {
                    present = (Hashtable)_activeTags.Clone();
                }
            }

            Hashtable single = new Hashtable { { tag, now } };
            if (isNew)
            {
                Raise(() => onReceiveNewActiveTag?.Invoke(this, new ActiveTagReceivedEventArgs { Number = tag }));
                Raise(() => onReceiveNewCumulativeListActiveTag?.Invoke(this, new ActiveCumulativeListEventArgs { CumulativeList = present }));
                Raise(() => onReceiveNewMembersCumulativeListActiveTag?.Invoke(this, new ActiveCumulativeListNewRecievedEventArgs
                {
                    IdDevice = IdDevice,
                    NameDevice = Name,
                    NewMembersCumulativeList = single
                }));
            }
            else
            {
                Raise(() => onReceiveUpdatesMembersCumulativeListActiveTag?.Invoke(this,
                    new ActiveCumulativeListUpdatedEventArgs { UpdateMemberscumulativeList = single }));
            }
            Raise(() => OnTagUHFReceived?.Invoke(this, new TagUHFReceived { IdDevice = IdDevice, DeviceName = Name, TagNumber = tag }));
        }

        /// <summary>
        /// Removes a tag from the present tags, so that its next read is new again.
        /// </summary>
        public void RemoveIDFromHashTable(string id)
        {
            if (id == null)
            {
                return;
            }
            lock (_activeTags)
            {
                _activeTags.Remove(id);
            }
        }

        private void HandleLog(string[] parts)
        {
            int enrollNumber;
            int tnaEvent;
            int verifyMethod;
            if (parts.Length < 4 || !int.TryParse(parts[1], out enrollNumber) || !int.TryParse(parts[2], out tnaEvent)
                || !int.TryParse(parts[3], out verifyMethod))
            {
                return;
            }
            DateTime now = NowWholeSeconds();

            SupremaServer.SupremaLogServer suprema = _supremaServer;
            if (suprema != null)
            {
                int serial;
                if (!int.TryParse(SerialNumber, out serial))
                {
                    serial = 0;
                }
                Raise(() => suprema.RaiseLogEvent(new SupremaServer.LogEventArgs
                {
                    IP = Ip,
                    SerialNumber = serial,
                    EnrollNumber = enrollNumber,
                    TnaEvent = tnaEvent,
                    VerifyMethod = verifyMethod,
                    MovementDate = now
                }));
            }

            VirdiServer.VirdiLogServer virdi = _virdiServer;
            if (virdi != null)
            {
                Raise(() => virdi.RaiseLogEvent(new VirdiServer.LogEventArgs
                {
                    UserID = enrollNumber,
                    TerminalID = MachineNumber,
                    MovementDate = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                }));
            }
        }

        private static byte[] ParseHex(string hex)
        {
            if (hex.Length % 2 != 0)
            {
                return null;
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return null;
                }
            }
            return bytes;
        }

        private static DateTime NowWholeSeconds()
        {
            DateTime now = DateTime.Now;
            return new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, now.Kind);
        }

        #endregion

        #region Lines to the terminal

        /// <summary>
        /// Opens the door: the relay is switched on for the given seconds.
        /// </summary>
        public bool UnlockDoor(string idDevice, int seconds, int relay, bool manualClosing)
        {
            WriteLine("relay " + relay + " open " + seconds);
            return _connected;
        }

        /// <summary>
        /// Switches a relay on or off.
        /// </summary>
        public bool SwitchRelay(string idDevice, int relay, bool on)
        {
            WriteLine("relay " + relay + (on ? " on" : " off"));
            return _connected;
        }

        /// <summary>
        /// Shows a text on the display of the terminal.
        /// </summary>
        public void WriteToLCD(int row, int column, string text)
        {
            WriteLine("lcd " + text);
        }

        /// <summary>
        /// Asks the terminal to enroll a finger; returns the template, or null when none came in time.
        /// </summary>
        public byte[] StartEnrollWithReturn(int a, int b)
        {
            return Ask("enroll", "template") as byte[];
        }

        /// <summary>
        /// Asks the terminal to read a card; returns its number, or "" when none came in time.
        /// </summary>
        public string ReadCardWithReturn()
        {
            return (Ask("readcard", "card") as string) ?? string.Empty;
        }

        private bool WriteLine(string line)
        {
            lock (_writeLock)
            {
                NetworkStream stream = _stream;
                if (!_connected || stream == null)
                {
                    return false;
                }
                try
                {
                    byte[] data = Encoding.UTF8.GetBytes(line + "\n");
                    stream.Write(data, 0, data.Length);
                    return true;
                }
                catch (Exception ex)
                {
                    _lastErrorString = ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes a command, then waits up to AnswerTimeout for the answer of the given kind.
        /// </summary>
        private object Ask(string command, string answerKind)
        {
            if (!_connected)
            {
                return null;
            }
            lock (_answerLock)
            {
                _answers[answerKind] = null;
            }
            try
            {
                WriteLine(command);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(AnswerTimeout);
                lock (_answerLock)
                {
                    while (_answers[answerKind] == null && _connected)
                    {
                        int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (remaining <= 0)
                        {
                            break;
                        }
                        Monitor.Wait(_answerLock, remaining);
                    }
                    return _answers[answerKind];
                }
            }
            finally
            {
                lock (_answerLock)
                {
                    _answers.Remove(answerKind);
                }
            }
        }

        private void Answer(string answerKind, object value)
        {
            lock (_answerLock)
            {
                if (_answers.ContainsKey(answerKind) && _answers[answerKind] == null)
                {
                    _answers[answerKind] = value;
                    Monitor.PulseAll(_answerLock);
                }
            }
        }

        #endregion
    }
}
