using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The access schedules: which timezone an employee, visitor or group has on a device over a period.
    /// </summary>
    public class Schedules
    {
        private const string Period = " AND (idDevices IS NULL OR idDevices = '' OR idDevices = @p1)"
            + " AND (startDate IS NULL OR date(startDate) <= date(@p2)) AND (endDate IS NULL OR date(endDate) >= date(@p2))";

        /// <summary>
        /// Gets the employee's schedules that overlap the period.
        /// </summary>
        public DataTable GetAllEmployeeAccessSchedulesFromEmployeePeriode(string idEmployee, DateTime start, DateTime end)
        {
            return DataBase.Query("SELECT * FROM Schedules WHERE idEmployees = @p0"
                + " AND (startDate IS NULL OR date(startDate) <= date(@p2)) AND (endDate IS NULL OR date(endDate) >= date(@p1))", idEmployee, start, end);
        }

        /// <summary>
        /// Gets the timezones of the employee on the device at the date.
        /// </summary>
        public DataTable GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(string idEmployee, DateTime date, string idDevice)
        {
            return DataBase.Query("SELECT idTimeZones FROM Schedules WHERE idEmployees = @p0" + Period, idEmployee, idDevice, date);
        }

        /// <summary>
        /// Gets the timezones of the visitor on the device at the date.
        /// </summary>
        public DataTable GetTimeZonesVisitorsSchedulesDate(string idVisitor, string idDevice, DateTime date)
        {
            return DataBase.Query("SELECT idTimeZones FROM Schedules WHERE idVisitors = @p0" + Period, idVisitor, idDevice, date);
        }

        /// <summary>
        /// Gets the timezones of the group on the device at the date.
        /// </summary>
        public DataTable GetTimeZonesGroupsSchedulesDate(string idGroup, string idDevice, DateTime date)
        {
            return DataBase.Query("SELECT idTimeZones FROM Schedules WHERE idGroups = @p0" + Period, idGroup, idDevice, date);
        }

        /// <summary>
        /// Gets whether one of the timezones holds the date (the tolerance minutes accepted before the start of an
        /// entry and after the stop of an exit).
        /// </summary>
        public bool IsInSchedule(DataTable timeZones, DateTime date, bool isExit, int toleranceEntry, int toleranceOut)
        {
            foreach (DataRow row in timeZones.Rows)
            {
                AccessTimeZone timeZone = new AccessTimeZone();
                timeZone.LoadAccessTimeZone(row["idTimeZones"].ToString());
                if (timeZone.FindBlock(date, isExit ? 0 : toleranceEntry, isExit ? toleranceOut : 0) != null)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
