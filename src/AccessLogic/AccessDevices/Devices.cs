using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessCore;
using DeviceConnections;
using KimaldiKeyboardManager;

namespace AccessLogic.AccessDevices
{
    /// <summary>
    /// The devices of the Devices table: their connections and the data the access control reads about them.
    /// </summary>
    public class Devices
    {
        #region Enums

        /// <summary>
        /// Kind of device, which decides the events the server listens to.
        /// </summary>
        public enum DeviceType
        {
            READER_DESKTOP = 1, READER_ENTRY, KIMALDI_CONTROLLER_CARD, ControlCardKimaldiKeyboard, E_LOCK3_CW, E_LOCK3_E,
            KIMALDI_4_ETH, KIMALDI_4_WIDE, FINGERPRINT_READER, FINGERPRINT_READER_ETH, INBIO_READER, FINGER_READER_UHF,
            XPY520, BIO_VIRDI, BIOSTATION_2, BIO_STATION_2, XPD_T_DS_160, BIO_STATION, BIO_ENTRY_PASS, BIOSTATION_T2,
            FaceStation, BIO_VIRDI_BottomLeft, VEHICLE_LPR, DESKTOP_ANVIZ, VirdiServer, Virdi_Face, VisitDarius
        }

        #endregion

        #region Fields

        private Hashtable _allDevices = new Hashtable();

        private DataTable _dtDevices = new DataTable();

        #endregion

        #region Properties

        /// <summary>Gets the connections of all devices by id.</summary>
        public Hashtable AllDevices
        {
            get { return _allDevices; }
        }

        /// <summary>Gets the rows of the Devices table.</summary>
        public DataTable DtDevices
        {
            get { return _dtDevices; }
        }

        #endregion

        #region Device list

        /// <summary>
        /// Loads the devices table and builds a connection for every device.
        /// </summary>
        public void LoadDevices()
        {
            _dtDevices = GetAllDevices();
            _allDevices = new Hashtable();
            foreach (DataRow row in _dtDevices.Rows)
            {
                DeviceConnection device = new DeviceConnection(row["idDevices"].ToString(), row["name"].ToString(),
                    row["ipAddress"].ToString(), CommonMethods.ConvertToInt32(row["port"], 0), row["type"].ToString(), Flag(row, "enable"));
                device.MachineNumber = CommonMethods.ConvertToInt32(row["number"], 1);
                device.SerialNumber = row["serialNumber"].ToString();
                device.IsTimeDevice = Flag(row, "isTimeDevice");
                device.DeleteMovimentsAfterImport = Flag(row, "deleteMovimentsAfterImport");
                device.SupremaMode = CommonMethods.ConvertToInt32(row["supremaMode"], 0);
                _allDevices[device.IdDevice] = device;
            }
        }

        /// <summary>
        /// Opens the door: the relay is switched on for manual-closing doors, else opened for the given seconds
        /// (the device's open time when -1).
        /// </summary>
        public bool GrantAccess(string idDevice, DeviceConnection device, int relayNumber, bool manualClosing, int openTime)
        {
            if (device == null)
            {
                return false;
            }
            if (manualClosing)
            {
                return device.SwitchRelay(idDevice, relayNumber, true);
            }
            if (openTime < 0)
            {
                DataRow row = FindDevice(_dtDevices, idDevice);
                openTime = row == null ? 5 : CommonMethods.ConvertToInt32(row["openTime"], 5);
            }
            return device.UnlockDoor(idDevice, openTime, relayNumber, false);
        }

        /// <summary>
        /// Refuses the access: shows it on the device and fires the door's deny relay when it has one.
        /// </summary>
        public bool DenyAccess(string idDevice, DeviceConnection device, int relayDenyNumber)
        {
            if (device == null)
            {
                return false;
            }
            device.WriteToLCD(0, 0, "Acesso Negado");
            return relayDenyNumber <= 0 || device.UnlockDoor(idDevice, 1, relayDenyNumber, false);
        }

        /// <summary>
        /// Gets whether the device keeps timezones.
        /// </summary>
        public bool IsTimeZoneDevice(DeviceConnection device)
        {
            DataRow row = device == null ? null : FindDevice(_dtDevices, device.IdDevice);
            return row != null && Flag(row, "isTimeZoneDevice");
        }

        #endregion

        #region Static queries on the devices table

        /// <summary>Gets the kind of the device.</summary>
        public static DeviceType GetDeviceType(DataTable dtDevices, string idDevice)
        {
            DataRow row = FindDevice(dtDevices, idDevice);
            DeviceType type;
            return row != null && Enum.TryParse(row["deviceType"].ToString(), out type) ? type : 0;
        }

        /// <summary>Gets the name of the device.</summary>
        public static string GetDeviceName(DataTable dtDevices, string idDevice)
        {
            DataRow row = FindDevice(dtDevices, idDevice);
            return row == null ? string.Empty : row["name"].ToString();
        }

        /// <summary>Gets whether the door of the device is closed by hand.</summary>
        public static bool IsManualClosing(DataTable dtDevices, string idDevice)
        {
            DataRow row = FindDevice(dtDevices, idDevice);
            return row != null && Flag(row, "manualClosing");
        }

        /// <summary>Gets whether the server decides the access of the device's moviments.</summary>
        public static bool MustDeviceProcessMoviments(DataTable dtDevices, string idDevice)
        {
            DataRow row = FindDevice(dtDevices, idDevice);
            return row != null && Flag(row, "processMoviments");
        }

        /// <summary>Gets whether the device controls a parking lot.</summary>
        public static bool IsParkingLotControler(DataTable dtDevices, string idDevice)
        {
            DataRow row = FindDevice(dtDevices, idDevice);
            return row != null && Flag(row, "isParkingLotControler");
        }

        #endregion

        #region Queries

        /// <summary>Gets all devices.</summary>
        public DataTable GetAllDevices()
        {
            return DataBase.Query("SELECT * FROM Devices ORDER BY name");
        }

        /// <summary>Gets the enabled devices.</summary>
        public DataTable GetAllEnableDevices()
        {
            return DataBase.Query("SELECT * FROM Devices WHERE enable = 1");
        }

        /// <summary>Gets whether the fingerprints are read from the device.</summary>
        public bool IsGetFingerPrintsSet(DataTable dtDevices, string idDevice)
        {
            DataRow row = FindDevice(dtDevices, idDevice);
            return row != null && Flag(row, "getFingerPrints");
        }

        /// <summary>Gets whether the faces are read from the device.</summary>
        public bool IsGetFacesSet(DataTable dtDevices, string idDevice)
        {
            DataRow row = FindDevice(dtDevices, idDevice);
            return row != null && Flag(row, "getFaces");
        }

        /// <summary>Gets whether the palms are read from the device.</summary>
        public bool IsGetPalmSet(DataTable dtDevices, string idDevice)
        {
            DataRow row = FindDevice(dtDevices, idDevice);
            return row != null && Flag(row, "getPalm");
        }

        /// <summary>Gets how users authenticate on the Kimaldi reader.</summary>
        public KeyboardManager.AutenticationType GetAutenticationType(string idDevice)
        {
            DataTable dt = DataBase.Query("SELECT autenticationType FROM Devices WHERE idDevices = @p0", idDevice);
            KeyboardManager.AutenticationType type;
            if (dt.Rows.Count > 0 && Enum.TryParse(dt.Rows[0]["autenticationType"].ToString(), out type))
            {
                return type;
            }
            return KeyboardManager.AutenticationType.Card;
        }

        /// <summary>Gets the device's name.</summary>
        public string getDeviceName(string idDevice)
        {
            DataTable dt = DataBase.Query("SELECT name FROM Devices WHERE idDevices = @p0", idDevice);
            return dt.Rows.Count > 0 ? dt.Rows[0]["name"].ToString() : string.Empty;
        }

        /// <summary>Gets the ticket printers of the device's buttons.</summary>
        public DataTable getDevicesTickets(string idDevice)
        {
            return DataBase.Query("SELECT * FROM DevicesTickets WHERE idDevices = @p0", idDevice);
        }

        /// <summary>Records an alert raised on the device.</summary>
        public void InsertDeviceAlert(string idDevice, string message, DateTime date)
        {
            DataBase.Execute("INSERT INTO DevicesAlerts (idDevices, message, date) VALUES (@p0, @p1, @p2)", idDevice, message, date);
        }

        /// <summary>Gets the device with the IP address.</summary>
        public DataTable GetDevicesByIp(string ip)
        {
            return DataBase.Query("SELECT * FROM Devices WHERE ipAddress = @p0", ip);
        }

        /// <summary>Gets the device with the serial number.</summary>
        public DataTable GetDevicesBySerialNumber(string serialNumber)
        {
            return DataBase.Query("SELECT * FROM Devices WHERE serialNumber = @p0", serialNumber);
        }

        /// <summary>Gets the device with the Anviz device id (its machine number).</summary>
        public DataTable GetDevicesByIdAnviz(string idAnviz)
        {
            return GetDevicesByNumber(idAnviz);
        }

        /// <summary>Gets the device with the machine number.</summary>
        public DataTable GetDevicesByNumber(string number)
        {
            return DataBase.Query("SELECT * FROM Devices WHERE number = @p0", CommonMethods.ConvertToInt32(number, -1));
        }

        /// <summary>Gets whether the employee is recorded on the device.</summary>
        public bool IsUserAlreadyInDevice(string idDevice, string idEmployee)
        {
            return DataBase.Query("SELECT 1 FROM UsersDevices WHERE idDevices = @p0 AND idEmployees = @p1", idDevice, idEmployee).Rows.Count > 0;
        }

        /// <summary>Records that the employee is on the device.</summary>
        public void AddUserToDevice(string idDevice, string idEmployee)
        {
            DataBase.Execute("INSERT INTO UsersDevices (idDevices, idEmployees) VALUES (@p0, @p1)", idDevice, idEmployee);
        }

        /// <summary>Gets whether the visitor is recorded on the device.</summary>
        public bool IsVisitorAlreadyInDevice(string idDevice, string idVisitor)
        {
            return DataBase.Query("SELECT 1 FROM VisitorsDevices WHERE idDevices = @p0 AND idVisitors = @p1", idDevice, idVisitor).Rows.Count > 0;
        }

        /// <summary>Records that the visitor is on the device.</summary>
        public void AddVisitorToDevice(string idVisitor, string idDevice)
        {
            DataBase.Execute("INSERT INTO VisitorsDevices (idDevices, idVisitors) VALUES (@p0, @p1)", idDevice, idVisitor);
        }

        /// <summary>Gets the employees recorded on the device.</summary>
        public DataTable GetUsersInDevice(string idDevice)
        {
            return DataBase.Query("SELECT e.* FROM UsersDevices u JOIN Employees e ON e.idEmployees = u.idEmployees WHERE u.idDevices = @p0", idDevice);
        }

        /// <summary>Gets the visitors recorded on the device.</summary>
        public DataTable GetVisitorsInDevice(string idDevice)
        {
            return DataBase.Query("SELECT v.* FROM VisitorsDevices d JOIN Visitors v ON v.idVisitors = d.idVisitors WHERE d.idDevices = @p0", idDevice);
        }

        /// <summary>Links the timezone written on the device to it.</summary>
        public void AssociateDeviceTimeZone(string idDevice, string idTimeZone)
        {
            DataBase.Execute("INSERT OR REPLACE INTO DevicesTimeZones (idDevices, idTimeZones) VALUES (@p0, @p1)", idDevice, idTimeZone);
        }

        #endregion

        #region Private Methods

        private static DataRow FindDevice(DataTable dtDevices, string idDevice)
        {
            foreach (DataRow row in dtDevices.Rows)
            {
                if (row["idDevices"].ToString() == idDevice)
                {
                    return row;
                }
            }
            return null;
        }

        private static bool Flag(DataRow row, string column)
        {
            return row[column] != DBNull.Value && Convert.ToBoolean(row[column]);
        }

        #endregion
    }
}
