using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic
{
    /// <summary>
    /// The oids of the fixed records the program names, and the server parameters read from the Parameters table.
    /// </summary>
    public class Parameters
    {
        #region Oids

        public const string oidMovimentsTypeAccessGranted = "MovimentsType.AccessGranted";
        public const string oidMovimentsTypeAccessDenied = "MovimentsType.AccessDenied";
        public const string oidMovimentsTypeEntryWork = "MovimentsType.EntryWork";
        public const string oidMovimentsTypeExitWork = "MovimentsType.ExitWork";
        public const string oidMovimentsTypeEntryAfterBreak = "MovimentsType.EntryAfterBreak";
        public const string oidMovimentsTypeExitForBreak = "MovimentsType.ExitForBreak";
        public const string oidMovimentsTypeEntryExtraHours = "MovimentsType.EntryExtraHours";
        public const string oidMovimentsTypeExitExtraHours = "MovimentsType.ExitExtraHours";
        public const string oidMovimentsDirectionEntry = "MovimentsDirection.Entry";
        public const string oidMovimentsDirectionExit = "MovimentsDirection.Exit";
        public const string oidDoorMovimentTypeEntry = "DoorMovimentType.Entry";
        public const string oidDoorMovimentTypeExit = "DoorMovimentType.Exit";
        public const string oidDoors = "Doors.Default";
        public const string oidRelay1 = "Relay.1";
        public const string oidRelay2 = "Relay.2";
        public const string oidRelay3 = "Relay.3";
        public const string oidRelay4 = "Relay.4";
        public const string oidDocuments = "Documents.Ticket";
        public const string oidUsers = "Users.System";
        public const string oidVisitors = "Groups.Visitors";
        public const string oidCardProfile = "CardProfile.Ticket";

        #endregion

        #region Fields

        private DataTable _values;

        #endregion

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="Parameters"/> class with the values of the Parameters table.
        /// </summary>
        public Parameters()
        {
            _values = DataBase.Query("SELECT name, value FROM Parameters");
        }

        #endregion

        #region Properties

        /// <summary>Gets whether employees may enter on holidays.</summary>
        public bool AllowAccessOnHolidays { get { return GetBool("AllowAccessOnHolidays"); } }

        /// <summary>Gets whether employees may enter during their vacations.</summary>
        public bool AllowAccessOnVacations { get { return GetBool("AllowAccessOnVacations"); } }

        /// <summary>Gets whether employees may enter on the days of an absence.</summary>
        public bool AllowAccessOnAbsences { get { return GetBool("AllowAccessOnAbsences"); } }

        /// <summary>Gets whether the anti-passback rule applies to visitors.</summary>
        public bool IsAntiPassback { get { return GetBool("IsAntiPassback"); } }

        /// <summary>Gets whether the anti-passback is reset every day at <see cref="AntiPassbackTime"/>.</summary>
        public bool IsAntiPassbackReset { get { return GetBool("IsAntiPassbackReset"); } }

        /// <summary>Gets the time of day (HH:mm) of the anti-passback reset.</summary>
        public string AntiPassbackTime { get { return GetString("AntiPassbackTime", "00:00"); } }

        /// <summary>Gets whether the visitors' cards have a balance of entries.</summary>
        public bool CardBalanceControl { get { return GetBool("CardBalanceControl"); } }

        /// <summary>Gets whether device numbers are converted from INEM numbers.</summary>
        public bool InemConverter { get { return GetBool("InemConverter"); } }

        /// <summary>Gets whether device numbers are converted to Lanvotix numbers.</summary>
        public bool LanvotixConverter { get { return GetBool("LanvotixConverter"); } }

        /// <summary>Gets whether the parking lots are managed.</summary>
        public bool ParkingLotManager { get { return GetBool("ParkingLotManager"); } }

        /// <summary>Gets the minutes an entry is accepted before the schedule starts.</summary>
        public int ToleranceEntry { get { return Convert.ToInt32(GetString("ToleranceEntry", "0")); } }

        /// <summary>Gets the minutes an exit is accepted after the schedule ends.</summary>
        public int ToleranceOut { get { return Convert.ToInt32(GetString("ToleranceOut", "0")); } }

        /// <summary>Gets the seconds within which a second moviment of the same person is a duplicate.</summary>
        public int timeBetweenMovs { get { return Convert.ToInt32(GetString("timeBetweenMovs", "60")); } }

        #endregion

        #region Private Methods

        private string GetString(string name, string defaultValue)
        {
            foreach (DataRow row in _values.Rows)
            {
                if (row["name"].ToString() == name && row["value"] != DBNull.Value)
                {
                    return row["value"].ToString();
                }
            }
            return defaultValue;
        }

        private bool GetBool(string name)
        {
            string value = GetString(name, "false");
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
