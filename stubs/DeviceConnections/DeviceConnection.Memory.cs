// Stand-in for the vendor library DeviceConnections: what the program tells the simulated terminal
// (users, fingerprints, faces, clock, attendance log, configuration, InBio data, timezones) is kept
// in memory here, readable through public read-only properties.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace DeviceConnections
{
    public partial class DeviceConnection
    {
        #region Device memory

        /// <summary>
        /// A user kept on the device.
        /// </summary>
        public class DeviceUser
        {
            /// <summary>Number of the user.</summary>
            public int EnrollNumber { get; set; }

            /// <summary>Name of the user.</summary>
            public string Name { get; set; } = string.Empty;

            /// <summary>Password of the user.</summary>
            public string Password { get; set; } = string.Empty;

            /// <summary>Privilege (0 = user, above 0 = administrator).</summary>
            public int Privilege { get; set; }

            /// <summary>Whether the user is enabled.</summary>
            public bool Enabled { get; set; }

            /// <summary>Card number of the user.</summary>
            public string Card { get; set; } = string.Empty;

            /// <summary>Whether the user has access.</summary>
            public bool HasAccess { get; set; }

            /// <summary>Custom card of the user.</summary>
            public string CustomCard { get; set; } = string.Empty;

            /// <summary>Custom id of the user.</summary>
            public int CustomID { get; set; }

            /// <summary>Finger index to template text.</summary>
            public SortedDictionary<int, string> Fingers { get; } = new SortedDictionary<int, string>();

            /// <summary>Face template (null when none).</summary>
            public string Face { get; set; }

            /// <summary>Timezone numbers (ints).</summary>
            public ArrayList TimeZones { get; set; } = new ArrayList();

            /// <summary>Doors of the user (bit mask).</summary>
            public int Doors { get; set; }
        }

        private readonly object _logLock = new object();
        private readonly DataTable _attendanceLog = CreateLogTable();
        private readonly Dictionary<int, DeviceUser> _users = new Dictionary<int, DeviceUser>();

        /// <summary>Users on the device by number.</summary>
        public Dictionary<int, DeviceUser> Users
        {
            get { return _users; }
        }

        /// <summary>A copy of the attendance log.</summary>
        public DataTable AttendanceLog
        {
            get
            {
                lock (_logLock)
                {
                    return _attendanceLog.Copy();
                }
            }
        }

        /// <summary>The device time last set (DateTime.MinValue before).</summary>
        public DateTime Clock { get; private set; } = DateTime.MinValue;

        /// <summary>The three access periods: start1, end1, start2, end2, start3, end3.</summary>
        public DateTime[] AccessPeriods { get; } = new DateTime[6];

        /// <summary>Display, date display, voice, door1..door4, depth sensitivity.</summary>
        public string[] Configuration { get; } = { "True", "True", "True", "0", "0", "0", "0", "0" };

        /// <summary>InBio parameters by key.</summary>
        public Dictionary<string, string> InbioParameters { get; } = new Dictionary<string, string>();

        /// <summary>InBio events.</summary>
        public List<string> InbioEvents { get; } = new List<string>();

        /// <summary>InBio multi-cards by index: door, g1..g5.</summary>
        public Dictionary<string, string[]> InbioMultiCards { get; } = new Dictionary<string, string[]>();

        /// <summary>Timezone schedules by timezone number.</summary>
        public Dictionary<int, Hashtable> TimeZones { get; } = new Dictionary<int, Hashtable>();

        /// <summary>Whether real time reads are on.</summary>
        public bool RealTimeReads { get; private set; }

        /// <summary>Whether the device is enabled (EnableDevice).</summary>
        public bool DeviceEnabled { get; private set; } = true;

        #endregion

        #region Clock, log and configuration

        /// <summary>
        /// Sets the device time to now.
        /// </summary>
        public bool SetDeviceTime(int machineNumber)
        {
            if (!_connected)
            {
                return false;
            }
            Clock = DateTime.Now;
            return true;
        }

        /// <summary>
        /// Empties the attendance log.
        /// </summary>
        public bool ClearLog(bool a, DateTime from, DateTime to)
        {
            if (!_connected)
            {
                return false;
            }
            lock (_logLock)
            {
                _attendanceLog.Rows.Clear();
            }
            return true;
        }

        /// <summary>
        /// Returns a copy of the attendance log (empty when not connected).
        /// </summary>
        public DataTable GetGeneralLogData(bool a, DateTime from, DateTime to)
        {
            if (!_connected)
            {
                return CreateLogTable();
            }
            return AttendanceLog;
        }

        /// <summary>
        /// Starts the real time reads.
        /// </summary>
        public void StartRealTimeReads()
        {
            RealTimeReads = true;
        }

        /// <summary>
        /// Stops the real time reads.
        /// </summary>
        public void StopRealTimeReads()
        {
            RealTimeReads = false;
        }

        /// <summary>
        /// Enables or disables the device.
        /// </summary>
        public bool EnableDevice(bool enable)
        {
            DeviceEnabled = enable;
            return _connected;
        }

        /// <summary>
        /// Makes the device use the data it was given.
        /// </summary>
        public bool RefreshData()
        {
            return _connected;
        }

        /// <summary>
        /// Stores the three access periods.
        /// </summary>
        public bool SetAccessPeriodOfTime(DateTime s1, DateTime e1, DateTime s2, DateTime e2, DateTime s3, DateTime e3)
        {
            if (!_connected)
            {
                return false;
            }
            DateTime[] values = { s1, e1, s2, e2, s3, e3 };
            Array.Copy(values, AccessPeriods, values.Length);
            return true;
        }

        /// <summary>
        /// Returns Name, Users, Admins, Logs and Clock as "key=value" items separated by ';'.
        /// </summary>
        public string ReadSystemInfo()
        {
            if (!_connected)
            {
                return string.Empty;
            }
            int users;
            int admins = 0;
            lock (_users)
            {
                users = _users.Count;
                foreach (DeviceUser user in _users.Values)
                {
                    if (user.Privilege > 0)
                    {
                        admins++;
                    }
                }
            }
            int logs;
            lock (_logLock)
            {
                logs = _attendanceLog.Rows.Count;
            }
            return "Name=" + Name + ";Users=" + users + ";Admins=" + admins + ";Logs=" + logs
                + ";Clock=" + Clock.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the configuration values separated by ';'.
        /// </summary>
        public string ReadConfig()
        {
            return _connected ? string.Join(";", Configuration) : string.Empty;
        }

        /// <summary>
        /// Stores the configuration.
        /// </summary>
        public bool SetConfigurations(bool display, bool dateDisplay, bool voice, string door1, string door2,
            string door3, string door4, string depthSens)
        {
            if (!_connected)
            {
                return false;
            }
            string[] values =
            {
                display.ToString(), dateDisplay.ToString(), voice.ToString(),
                door1 ?? string.Empty, door2 ?? string.Empty, door3 ?? string.Empty, door4 ?? string.Empty,
                depthSens ?? string.Empty
            };
            Array.Copy(values, Configuration, values.Length);
            return true;
        }

        /// <summary>
        /// Returns the name of the device.
        /// </summary>
        public string getDoorName()
        {
            return Name;
        }

        private static DataTable CreateLogTable()
        {
            DataTable table = new DataTable("AttendanceLog");
            table.Columns.Add("dwEnrollNumber", typeof(int));
            table.Columns.Add("dwVerifyMode", typeof(int));
            table.Columns.Add("dwInOUTMode", typeof(int));
            table.Columns.Add("dwWorkCode", typeof(string));
            table.Columns.Add("dwDate", typeof(DateTime));
            table.Columns.Add("doorID", typeof(string));
            table.Columns.Add("tnaEvent", typeof(string));
            table.Columns.Add("eventType", typeof(string));
            return table;
        }

        private void AddLogRow(int enrollNumber, int verifyMethod, string doorId, DateTime date)
        {
            lock (_logLock)
            {
                _attendanceLog.Rows.Add(enrollNumber, verifyMethod, 0, "0", date, doorId, "-1", "-1");
            }
        }

        #endregion

        #region InBio

        /// <summary>
        /// Stores each "key=value" item (items separated by ',' or tab).
        /// </summary>
        public bool setInbioParameters(string value)
        {
            if (!_connected)
            {
                return false;
            }
            foreach (string item in (value ?? string.Empty).Split(',', '\t'))
            {
                int equals = item.IndexOf('=');
                if (equals > 0)
                {
                    InbioParameters[item.Substring(0, equals).Trim()] = item.Substring(equals + 1).Trim();
                }
            }
            return true;
        }

        /// <summary>
        /// Adds an event.
        /// </summary>
        public bool setInbioEvents(string value)
        {
            if (!_connected)
            {
                return false;
            }
            if (!InbioEvents.Contains(value))
            {
                InbioEvents.Add(value);
            }
            return true;
        }

        /// <summary>
        /// Removes an event.
        /// </summary>
        public bool deleteInbioEvents(string value)
        {
            if (!_connected)
            {
                return false;
            }
            InbioEvents.Remove(value);
            return true;
        }

        /// <summary>
        /// Stores a multi-card entry by index.
        /// </summary>
        public bool setInbioMultiCard(string index, string doorId, string g1, string g2, string g3, string g4, string g5)
        {
            if (!_connected)
            {
                return false;
            }
            InbioMultiCards[index ?? string.Empty] = new[] { doorId, g1, g2, g3, g4, g5 };
            return true;
        }

        /// <summary>
        /// Removes the entry with the index, or when index is "" every entry whose first group is group.
        /// </summary>
        public bool deleteInbioMultiCard(string index, string group)
        {
            if (!_connected)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(index))
            {
                InbioMultiCards.Remove(index);
                return true;
            }
            List<string> remove = new List<string>();
            foreach (KeyValuePair<string, string[]> entry in InbioMultiCards)
            {
                if (entry.Value[1] == group)
                {
                    remove.Add(entry.Key);
                }
            }
            foreach (string key in remove)
            {
                InbioMultiCards.Remove(key);
            }
            return true;
        }

        #endregion

        #region Users and timezones

        /// <summary>
        /// Adds or replaces the user's data, keeping its fingers, face and timezones.
        /// </summary>
        public bool SetUserInfo(int enrollNumber, string name, string password, int privilege, bool enabled, string card,
            bool hasAccess, string customCard)
        {
            if (!_connected)
            {
                return false;
            }
            lock (_users)
            {
                DeviceUser user;
                if (!_users.TryGetValue(enrollNumber, out user))
                {
                    user = new DeviceUser { EnrollNumber = enrollNumber };
                    _users[enrollNumber] = user;
                }
                user.Name = name ?? string.Empty;
                user.Password = password ?? string.Empty;
                user.Privilege = privilege;
                user.Enabled = enabled;
                user.Card = card ?? string.Empty;
                user.HasAccess = hasAccess;
                user.CustomCard = customCard ?? string.Empty;
            }
            return true;
        }

        /// <summary>
        /// Adds or replaces the user; the fingers bytes hold fingerCount templates of equal length.
        /// </summary>
        public bool SetCompleteUserInfo(int enrollNumber, string name, int password, bool hasAccess, int privilege, uint card,
            int fingerCount, byte[] fingers, int customID, int timeZone, byte[] extra)
        {
            if (!_connected)
            {
                return false;
            }
            DeviceUser user = new DeviceUser
            {
                EnrollNumber = enrollNumber,
                Name = name ?? string.Empty,
                Password = password.ToString(CultureInfo.InvariantCulture),
                HasAccess = hasAccess,
                Privilege = privilege,
                Enabled = true,
                Card = card.ToString(CultureInfo.InvariantCulture),
                CustomID = customID,
                TimeZones = new ArrayList { timeZone }
            };
            if (fingerCount > 0 && fingers != null && fingers.Length >= fingerCount)
            {
                int size = fingers.Length / fingerCount;
                for (int i = 0; i < fingerCount; i++)
                {
                    user.Fingers[i] = Convert.ToBase64String(fingers, i * size, size);
                }
            }
            lock (_users)
            {
                _users[enrollNumber] = user;
            }
            return true;
        }

        /// <summary>
        /// Stores a finger template of a user on the device.
        /// </summary>
        public bool SetEnrollData(int enrollNumber, int fingerIndex, int flag, string template, int password)
        {
            return SetEnrollData(enrollNumber, fingerIndex, flag, template, password, null);
        }

        /// <summary>
        /// Stores a finger template of a user on the device (the text, or the bytes as base64 when there is no text).
        /// </summary>
        public bool SetEnrollData(int enrollNumber, int fingerIndex, int flag, string template, int password, byte[] templateBytes)
        {
            if (!_connected)
            {
                return false;
            }
            string text = template;
            if (string.IsNullOrEmpty(text) && templateBytes != null)
            {
                text = Convert.ToBase64String(templateBytes);
            }
            lock (_users)
            {
                DeviceUser user;
                if (!_users.TryGetValue(enrollNumber, out user))
                {
                    return false;
                }
                user.Fingers[fingerIndex] = text ?? string.Empty;
            }
            return true;
        }

        /// <summary>
        /// Stores the face of a user on the device.
        /// </summary>
        public bool SetFace(int machineNumber, int enrollNumber, int faceIndex, string template, int length)
        {
            if (!_connected)
            {
                return false;
            }
            lock (_users)
            {
                DeviceUser user;
                if (!_users.TryGetValue(enrollNumber, out user))
                {
                    return false;
                }
                user.Face = template;
            }
            return true;
        }

        /// <summary>
        /// Removes a user from the device.
        /// </summary>
        public bool DeleteEnrollData(int enrollNumber, int backupNumber)
        {
            if (!_connected)
            {
                return false;
            }
            lock (_users)
            {
                return _users.Remove(enrollNumber);
            }
        }

        /// <summary>
        /// Makes every user an ordinary user.
        /// </summary>
        public bool ClearAdministrators()
        {
            if (!_connected)
            {
                return false;
            }
            lock (_users)
            {
                foreach (DeviceUser user in _users.Values)
                {
                    user.Privilege = 0;
                }
            }
            return true;
        }

        /// <summary>
        /// Sets the timezones of a user on the device.
        /// </summary>
        public bool SetUserTZ(int enrollNumber, ArrayList timezones)
        {
            if (!_connected)
            {
                return false;
            }
            ArrayList values = new ArrayList();
            if (timezones != null)
            {
                foreach (object timezone in timezones)
                {
                    values.Add(Convert.ToInt32(timezone, CultureInfo.InvariantCulture));
                }
            }
            lock (_users)
            {
                DeviceUser user;
                if (!_users.TryGetValue(enrollNumber, out user))
                {
                    return false;
                }
                user.TimeZones = values;
            }
            return true;
        }

        /// <summary>
        /// Sets the doors and the timezone of a user on the device.
        /// </summary>
        public bool SetUserAuthorize(string enrollNumber, string timezone, int doors)
        {
            if (!_connected)
            {
                return false;
            }
            int number;
            int zone;
            if (!int.TryParse(enrollNumber, out number) || !int.TryParse(timezone, out zone))
            {
                return false;
            }
            lock (_users)
            {
                DeviceUser user;
                if (!_users.TryGetValue(number, out user))
                {
                    return false;
                }
                user.Doors = doors;
                user.TimeZones = new ArrayList { zone };
            }
            return true;
        }

        /// <summary>
        /// Stores the schedules of a timezone.
        /// </summary>
        public bool SetTZInfo(int number, Hashtable schedules)
        {
            if (!_connected)
            {
                return false;
            }
            TimeZones[number] = schedules == null ? new Hashtable() : (Hashtable)schedules.Clone();
            return true;
        }

        /// <summary>
        /// Returns an empty user table: dwEnrollNumber, name, password, privilege, enabled, card, fingers,
        /// hasAccess, customID, faces.
        /// </summary>
        public DataTable GenerateUserInformationTable()
        {
            DataTable table = new DataTable("Users");
            table.Columns.Add("dwEnrollNumber", typeof(int));
            table.Columns.Add("name", typeof(string));
            table.Columns.Add("password", typeof(string));
            table.Columns.Add("privilege", typeof(int));
            table.Columns.Add("enabled", typeof(bool));
            table.Columns.Add("card", typeof(string));
            table.Columns.Add("fingers", typeof(DataTable));
            table.Columns.Add("hasAccess", typeof(bool));
            table.Columns.Add("customID", typeof(int));
            table.Columns.Add("faces", typeof(DataTable));
            return table;
        }

        /// <summary>
        /// Returns one row per user ordered by number.
        /// </summary>
        public DataTable GetAllUserInfo(bool getFingerPrints, bool getFaces, bool getPalms)
        {
            return BuildUserTable(getFingerPrints, getFaces, 0);
        }

        /// <summary>
        /// Returns one row per user of the doors ordered by number (every user when doors is 0 or less).
        /// </summary>
        public DataTable GetAllUserInfoInbioDoors(bool getFingerPrints, int doors)
        {
            return BuildUserTable(getFingerPrints, false, doors);
        }

        private DataTable BuildUserTable(bool getFingerPrints, bool getFaces, int doors)
        {
            DataTable table = GenerateUserInformationTable();
            if (!_connected)
            {
                return table;
            }
            lock (_users)
            {
                List<int> numbers = new List<int>(_users.Keys);
                numbers.Sort();
                foreach (int number in numbers)
                {
                    DeviceUser user = _users[number];
                    if (doors > 0 && (user.Doors & doors) == 0)
                    {
                        continue;
                    }

                    DataTable fingers = new DataTable("fingers");
                    fingers.Columns.Add("index", typeof(int));
                    fingers.Columns.Add("template", typeof(string));
                    if (getFingerPrints)
                    {
                        foreach (KeyValuePair<int, string> finger in user.Fingers)
                        {
                            fingers.Rows.Add(finger.Key, finger.Value);
                        }
                    }

                    DataTable faces = new DataTable("faces");
                    faces.Columns.Add("template", typeof(string));
                    if (getFaces && !string.IsNullOrEmpty(user.Face))
                    {
                        faces.Rows.Add(user.Face);
                    }

                    table.Rows.Add(user.EnrollNumber, user.Name, user.Password, user.Privilege, user.Enabled, user.Card,
                        fingers, user.HasAccess, user.CustomID, faces);
                }
            }
            return table;
        }

        #endregion
    }
}
