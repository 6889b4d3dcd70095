using System;
using System.Data;
using AccessLogic.AccessCore;
using AccessLogic.AccessEntities;

namespace AccessLogic.AccessDevices
{
    /// <summary>
    /// The weekly hours of a device (the timezone linked to it) and the access periods sent to devices.
    /// </summary>
    public class DevicesSchedules
    {
        #region Fields

        private DayScheduleBlock _block;

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads up to three access periods written "HH:mm-HH:mm;HH:mm-HH:mm;HH:mm-HH:mm"; a period that is
        /// missing keeps DateTime.MinValue.
        /// </summary>
        public static void GetTimePeriods(string periods, ref DateTime firstPeriodStart, ref DateTime firstPeriodEnd,
            ref DateTime secondPeriodStart, ref DateTime secondPeriodEnd, ref DateTime thirdPeriodStart, ref DateTime thirdPeriodEnd)
        {
            // The six current values are copied first, so a period that is missing, or not written
            // as two parts, keeps what the caller passed in. If a parse throws part-way, no ref
            // argument changes.
            DateTime[] values = new DateTime[] { firstPeriodStart, firstPeriodEnd, secondPeriodStart, secondPeriodEnd, thirdPeriodStart, thirdPeriodEnd };
            string[] items = periods.Split(';');
            // Only the first three ';' items are read, so a fourth is ignored.
            for (int i = 0; i < items.Length && i < 3; i++)
            {
                string[] hours = items[i].Split('-');
                if (hours.Length == 2)
                {
                    // A time-only text such as "08:00" parses to that time on today's date.
                    values[i * 2] = Convert.ToDateTime(hours[0].Trim());
                    values[i * 2 + 1] = Convert.ToDateTime(hours[1].Trim());
                }
            }
            firstPeriodStart = values[0];
            firstPeriodEnd = values[1];
            secondPeriodStart = values[2];
            secondPeriodEnd = values[3];
            thirdPeriodStart = values[4];
            thirdPeriodEnd = values[5];
        }

        /// <summary>
        /// Gets whether the moviment falls in the device's weekly hours; a device without a timezone has no
        /// restriction. The schedule keeps the hour block found.
        /// </summary>
        public bool IsMovementInSchedule(string idDevice, DateTime date, ref DevicesSchedules schedule)
        {
            // Only the first timezone linked to the device is used.
            DataTable dt = DataBase.Query("SELECT idTimeZones FROM DevicesTimeZones WHERE idDevices = @p0", idDevice);
            if (dt.Rows.Count == 0)
            {
                // The block is set on the schedule passed in, not on this instance, and a null
                // schedule throws here.
                schedule._block = null;
                return true;
            }
            AccessTimeZone timeZone = new AccessTimeZone();
            timeZone.LoadAccessTimeZone(dt.Rows[0]["idTimeZones"].ToString());
            schedule._block = timeZone.FindBlock(date, 0, 0);
            return schedule._block != null;
        }

        /// <summary>
        /// Gets the hours of the block found, as " (HH:mm-HH:mm)".
        /// </summary>
        public string GetStringHourInterval()
        {
            // Empty when no block was found, so it can be appended to a message as is, e.g. "
            // (08:00-12:00)".
            return _block == null ? string.Empty : " (" + _block.StartHour.ToString("HH:mm") + "-" + _block.StopHour.ToString("HH:mm") + ")";
        }

        #endregion
    }
}
