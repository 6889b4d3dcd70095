using System;
using System.Data;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The employees and the rules of their access.
    /// </summary>
    public class Employees
    {
        #region Fields

        private string _idEmployees = string.Empty;

        private string _name = string.Empty;

        private bool _hasAccess;

        private bool _enable;

        private bool _antiPassback;

        private string _idGroups = string.Empty;

        private EmployeeMoviments _empMoviments = new EmployeeMoviments();

        #endregion

        #region Properties

        /// <summary>Gets the loaded employee's id.</summary>
        public string IdEmployees { get { return _idEmployees; } }

        /// <summary>Gets the loaded employee's name.</summary>
        public string Name { get { return _name; } }

        /// <summary>Gets whether the loaded employee may have access.</summary>
        public bool HasAccess { get { return _hasAccess; } }

        /// <summary>Gets or sets the employee's last moviment.</summary>
        public EmployeeMoviments EmpMoviments
        {
            get { return _empMoviments; }
            set { _empMoviments = value; }
        }

        #endregion

        #region Access

        /// <summary>
        /// Loads the employee with the number (active or not).
        /// </summary>
        public bool LoadEmployeeData(int enrollNumber)
        {
            // Inactive rows are loaded too, so a disabled employee gets a recorded
            // AccessDeniedInactive instead of being handled as unknown.
            DataTable dt = GetEmployeeFromNumber(enrollNumber, true);
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            DataRow row = dt.Rows[0];
            _idEmployees = row["idEmployees"].ToString();
            _name = row["name"].ToString();
            _hasAccess = Convert.ToBoolean(row["hasAccess"]);
            _enable = Convert.ToBoolean(row["enable"]);
            // A NULL antiPassback reads as off, while a NULL hasAccess or enable makes
            // Convert.ToBoolean throw.
            _antiPassback = row["antiPassback"] != DBNull.Value && Convert.ToBoolean(row["antiPassback"]);
            _idGroups = row["idGroups"].ToString();
            return true;
        }

        /// <summary>
        /// Decides the access of the employee with the number on the device, records the reading and the moviment
        /// (in <see cref="EmpMoviments"/>) and returns whether it is granted. The door is loaded from the device's
        /// doors by doorID when it is not given; the direction is the door's, or the device's attendance state
        /// (attState / tnaEvent 1 = exit) when the access is not done by a door of known type.
        /// </summary>
        public bool HasEmployeeAccess(int enrollNumber, string idDevice, DateTime date, int verifyMethod, Doors door,
            bool allowAccessOnHolidays, bool allowAccessOnVacations, bool allowAccessOnAbsences, bool accessDoneByDoor,
            int toleranceEntry, int toleranceOut, bool mustCheckSchedules, bool parkingLotOK,
            int doorID, int tnaEvent, int eventType, int attState, string workCode)
        {
            // The door object is the caller's and is filled in place; it is loaded only when it
            // has no id yet.
            if (door.IdDoor.Length == 0)
            {
                door.LoadDoor(idDevice, doorID);
            }
            // The conditional binds looser than ||, so the door decides whenever the access is by
            // door or the door has a moviment type. Otherwise attState 1 or tnaEvent 1 means exit.
            bool isExit = accessDoneByDoor || door.DoorMovimentType.Length > 0 ? door.IsExit : attState == 1 || tnaEvent == 1;
            string direction = isExit ? Parameters.oidMovimentsDirectionExit : Parameters.oidMovimentsDirectionEntry;

            // The direction is worked out before the employee lookup, so an unknown number is
            // still recorded with one.
            if (!LoadEmployeeData(enrollNumber))
            {
                // An unknown number is recorded as denied, with no employee id and the Unknown
                // reason, and none of the checks below run.
                _name = "Anónimo";
                _empMoviments = new EmployeeMoviments(null, date.Day, date.Month, date.Year, date, Parameters.oidMovimentsTypeAccessDenied, idDevice,
                    string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.Unknown), door, direction, doorID, false, true, eventType, workCode);
                _empMoviments.AddMovimentsLogs(null, date, date.Day, date.Month, date.Year, verifyMethod, idDevice, door.IdDoor, door.DoorMovimentType);
                _empMoviments.AddMoveDB();
                return false;
            }

            // The checks run in this order, and the first one that fails gives the only reason
            // recorded. For example, an inactive employee on a holiday is recorded as inactive.
            Moviments.MovInfoString reason = Moviments.MovInfoString.AccessGranted;
            Holidays holidays = new Holidays();
            // Holidays are read again on every call and matched on the date part only.
            holidays.LoadAllHolidays();
            if (!_enable)
            {
                reason = Moviments.MovInfoString.AccessDeniedInactive;
            }
            else if (!_hasAccess)
            {
                reason = Moviments.MovInfoString.AccessDeniedNotPrivilegesAccess;
            }
            else if (!allowAccessOnHolidays && holidays.AllHolidays.ContainsKey(date.Date))
            {
                reason = Moviments.MovInfoString.AccessDeniedHoliday;
            }
            else if (!allowAccessOnVacations && IsAbsent(date, true))
            {
                reason = Moviments.MovInfoString.AccessDeniedVacation;
            }
            else if (!allowAccessOnAbsences && IsAbsent(date, false))
            {
                reason = Moviments.MovInfoString.AccessDeniedAbsence;
            }
            else if (mustCheckSchedules && !IsInSchedule(idDevice, date, isExit, toleranceEntry, toleranceOut))
            {
                reason = Moviments.MovInfoString.AccessDeniedOutSchedule;
            }
            else if (!parkingLotOK)
            {
                reason = Moviments.MovInfoString.AccessDeniedParkingFull;
            }
            else if (_antiPassback && Moviments.IsSameDirectionAsLast("idEmployees", _idEmployees, date, direction))
            {
                // Anti-passback is checked last, against moviments recorded before this one, since
                // the new moviment is only stored at the end.
                reason = Moviments.MovInfoString.AccessDeniedAntiPassback;
            }

            bool granted = reason == Moviments.MovInfoString.AccessGranted;
            // The reading is logged through the instance held before this call, and that instance
            // is then replaced by the new moviment.
            _empMoviments.AddMovimentsLogs(_idEmployees, date, date.Day, date.Month, date.Year, verifyMethod, idDevice, door.IdDoor, door.DoorMovimentType);
            // A denied access is stored as well as a granted one; only the type and the reason
            // differ.
            _empMoviments = new EmployeeMoviments(_idEmployees, date.Day, date.Month, date.Year, date,
                granted ? Parameters.oidMovimentsTypeAccessGranted : Parameters.oidMovimentsTypeAccessDenied, idDevice, string.Empty, false,
                Moviments.GetMovInfoString(reason), door, direction, doorID, false, true, eventType, workCode);
            _empMoviments.AddMoveDB();
            return granted;
        }

        #endregion

        #region Queries

        /// <summary>Gets the employee with the number; only an active one unless includeInactive.</summary>
        public DataTable GetEmployeeFromNumber(int enrollNumber, bool includeInactive)
        {
            return DataBase.Query("SELECT * FROM Employees WHERE number = @p0 AND (enable = 1 OR @p1 = 1)", enrollNumber, includeInactive);
        }

        /// <summary>Gets the employee; only an active one unless includeInactive.</summary>
        public DataTable GetEmployee(string idEmployee, bool includeInactive)
        {
            return DataBase.Query("SELECT * FROM Employees WHERE idEmployees = @p0 AND (enable = 1 OR @p1 = 1)", idEmployee, includeInactive);
        }

        /// <summary>Gets the active employees of the group (all active employees when the group is empty), the id as "id".</summary>
        public DataTable GetAllEmployees(string idGroup)
        {
            // A null group is passed as an empty string, which matches every active employee.
            return DataBase.Query("SELECT idEmployees AS id, number, name FROM Employees WHERE enable = 1 AND (@p0 = '' OR idGroups = @p0)", idGroup ?? string.Empty);
        }

        /// <summary>Gets the active employees with what they can identify with (password, card, fingerprint).</summary>
        public DataTable GetEmployeesDetailAccess(string idEmployee)
        {
            // The password column only says whether a non-empty password exists, and a NULL
            // password counts as none. Only active cards count, while any fingerprint row does.
            return DataBase.Query("SELECT e.idEmployees, e.number, e.privilege, COALESCE(e.password, '') <> '' AS password,"
                + " EXISTS (SELECT 1 FROM Cards c WHERE c.idEmployees = e.idEmployees AND c.active = 1) AS card,"
                + " EXISTS (SELECT 1 FROM FingerPrints f WHERE f.idEmployees = e.idEmployees) AS fingerPrint"
                + " FROM Employees e WHERE e.enable = 1 AND (@p0 = '' OR e.idEmployees = @p0)", idEmployee ?? string.Empty);
        }

        /// <summary>Gets the number of the active employee with the active card and the password, or -1.</summary>
        public int GetIdEmployee(string cardNumber, string password)
        {
            DataTable dt = DataBase.Query("SELECT e.number FROM Employees e JOIN Cards c ON c.idEmployees = e.idEmployees"
                + " WHERE c.number = @p0 AND c.active = 1 AND e.enable = 1 AND e.password = @p1", cardNumber, password);
            // With several matches the first row returned is used, and -1 means no match.
            return dt.Rows.Count > 0 ? Convert.ToInt32(dt.Rows[0]["number"]) : -1;
        }

        /// <summary>Gets whether an active employee has the number and the password.</summary>
        public bool EmployeeExists(int enrollNumber, string password)
        {
            return DataBase.Query("SELECT 1 FROM Employees WHERE number = @p0 AND password = @p1 AND enable = 1", enrollNumber, password).Rows.Count > 0;
        }

        /// <summary>Gets the number of the active employee with the active RFID card, or -1.</summary>
        public int GetEmployeeEnrollEmployeeByRfidCard(string cardNumber)
        {
            DataTable dt = DataBase.Query("SELECT e.number FROM Employees e JOIN Cards c ON c.idEmployees = e.idEmployees"
                + " WHERE c.number = @p0 AND c.active = 1 AND e.enable = 1", cardNumber);
            return dt.Rows.Count > 0 ? Convert.ToInt32(dt.Rows[0]["number"]) : -1;
        }

        /// <summary>Gets the group of the employee with the number.</summary>
        public string GetEmployeeGroupFromNumber(int enrollNumber)
        {
            DataTable dt = DataBase.Query("SELECT idGroups FROM Employees WHERE number = @p0", enrollNumber);
            return dt.Rows.Count > 0 ? dt.Rows[0]["idGroups"].ToString() : string.Empty;
        }

        /// <summary>Gets the employee of the UHF tag.</summary>
        public DataTable GetEmployeeTag(string tag)
        {
            return DataBase.Query("SELECT idEmployees FROM Tags WHERE number = @p0", tag);
        }

        /// <summary>Gets the UHF tags of the employee.</summary>
        public DataTable GetTagOfEmployee(string idEmployee)
        {
            return DataBase.Query("SELECT number FROM Tags WHERE idEmployees = @p0", idEmployee);
        }

        /// <summary>Gets the employee's dependants.</summary>
        public DataTable GetEmployeesDependencies(string idEmployee)
        {
            return DataBase.Query("SELECT indexNumber, number FROM EmployeesDependencies WHERE idEmployees = @p0", idEmployee);
        }

        /// <summary>Gets the employee's current timezone.</summary>
        public DataTable DB_GetEmployeeTimeZone(string idEmployee)
        {
            // The alias keeps the column name callers read (idTimezones). A NULL endDate means
            // open-ended, and an end date of today still counts because only the local date is
            // compared. The latest startDate comes first.
            return DataBase.Query("SELECT idTimeZones AS idTimezones FROM Schedules WHERE idEmployees = @p0"
                + " AND (endDate IS NULL OR date(endDate) >= date('now', 'localtime')) ORDER BY startDate DESC", idEmployee);
        }

        /// <summary>Records whether the employee, now on the devices, has access.</summary>
        public void UpdateEmployee(string idEmployee, bool hasAccess)
        {
            DataBase.Execute("UPDATE Employees SET hasAccess = @p1 WHERE idEmployees = @p0", idEmployee, hasAccess);
        }

        /// <summary>Queues the number for deletion from the devices.</summary>
        public void AddEmployeesToDelete(int enrollNumber)
        {
            // NOT EXISTS keeps each number queued once, so queuing it again adds nothing.
            DataBase.Execute("INSERT INTO EmployeesToDelete (number) SELECT @p0 WHERE NOT EXISTS (SELECT 1 FROM EmployeesToDelete WHERE number = @p0)", enrollNumber);
        }

        /// <summary>Gets the numbers queued for deletion from the devices.</summary>
        public DataTable GetEmployeesToDelete()
        {
            return DataBase.Query("SELECT number FROM EmployeesToDelete");
        }

        /// <summary>Takes the number off the deletion queue.</summary>
        public void DeleteEmployeesToDelete(string enrollNumber)
        {
            // The number arrives as text and is parsed, so a non-numeric value throws
            // FormatException before the delete.
            DataBase.Execute("DELETE FROM EmployeesToDelete WHERE number = @p0", Convert.ToInt32(enrollNumber));
        }

        /// <summary>Gets the numbers queued to be written again on the devices.</summary>
        public DataTable GetEmployeesToReactivate()
        {
            return DataBase.Query("SELECT number FROM EmployeesToReactivate");
        }

        /// <summary>Takes the number off the re-activation queue.</summary>
        public void DeleteEmployeesToReactivate(string enrollNumber)
        {
            DataBase.Execute("DELETE FROM EmployeesToReactivate WHERE number = @p0", Convert.ToInt32(enrollNumber));
        }

        #endregion

        #region Private Methods

        private bool IsAbsent(DateTime date, bool vacation)
        {
            // The flag selects either vacations or other absences. Both ends are compared on the
            // date only and are inclusive, so an absence ending on a day still covers a reading
            // late that evening.
            return DataBase.Query("SELECT 1 FROM EmployeesAbsences WHERE idEmployees = @p0 AND vacation = @p1 AND date(startDate) <= date(@p2) AND date(endDate) >= date(@p2)",
                _idEmployees, vacation, date).Rows.Count > 0;
        }

        private bool IsInSchedule(string idDevice, DateTime date, bool isExit, int toleranceEntry, int toleranceOut)
        {
            Schedules schedules = new Schedules();
            // The employee's own timezones for the device and date and those of the employee's
            // group are merged into one table before the schedule check. Either one may be empty.
            DataTable timeZones = schedules.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(_idEmployees, date, idDevice);
            timeZones.Merge(schedules.GetTimeZonesGroupsSchedulesDate(_idGroups, idDevice, date));
            return schedules.IsInSchedule(timeZones, date, isExit, toleranceEntry, toleranceOut);
        }

        #endregion
    }
}
