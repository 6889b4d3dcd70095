using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A block of hours of one day of a timezone.
    /// </summary>
    public class DayScheduleBlock
    {
        /// <summary>Gets or sets the hour the block starts (today's date).</summary>
        public DateTime StartHour { get; set; }

        /// <summary>Gets or sets the hour the block stops (today's date).</summary>
        public DateTime StopHour { get; set; }
    }

    /// <summary>
    /// The blocks of hours of one day.
    /// </summary>
    public class DayScheduleBlockCollection : List<DayScheduleBlock>
    {
    }

    /// <summary>
    /// An access timezone: its number on the devices and its weekly blocks of hours.
    /// </summary>
    public class AccessTimeZone
    {
        #region Fields

        private string _idTimeZones = string.Empty;

        private int _numberTimeZones;

        private DataTable _blocks = new DataTable();

        #endregion

        #region Properties

        /// <summary>Gets the timezone id.</summary>
        public string IdTimeZones { get { return _idTimeZones; } }

        /// <summary>Gets the timezone number on the devices (0 when not loaded).</summary>
        public int NumberTimeZones { get { return _numberTimeZones; } }

        #endregion

        #region Public Methods

        /// <summary>
        /// Loads the timezone and its blocks of hours.
        /// </summary>
        public bool LoadAccessTimeZone(string idTimeZone)
        {
            DataTable dt = DataBase.Query("SELECT idTimeZones, number FROM TimeZones WHERE idTimeZones = @p0", idTimeZone);
            if (dt.Rows.Count == 0)
            {
                _idTimeZones = string.Empty;
                _numberTimeZones = 0;
                _blocks = new DataTable();
                return false;
            }
            _idTimeZones = dt.Rows[0]["idTimeZones"].ToString();
            _numberTimeZones = CommonMethods.ConvertToInt32(dt.Rows[0]["number"], 0);
            _blocks = DataBase.Query("SELECT dayOfWeek, startHour, stopHour FROM TimeZonesBlocks WHERE idTimeZones = @p0 ORDER BY dayOfWeek, startHour", idTimeZone);
            return true;
        }

        /// <summary>
        /// Gives the blocks of hours of each day of the week (DayOfWeek -> DayScheduleBlockCollection).
        /// </summary>
        public Hashtable ConvertSchedulesCollection()
        {
            Hashtable schedules = new Hashtable();
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                schedules[day] = new DayScheduleBlockCollection();
            }
            foreach (DataRow row in _blocks.Rows)
            {
                DayScheduleBlock block = new DayScheduleBlock();
                block.StartHour = Convert.ToDateTime(row["startHour"].ToString());
                block.StopHour = Convert.ToDateTime(row["stopHour"].ToString());
                ((DayScheduleBlockCollection)schedules[(DayOfWeek)Convert.ToInt32(row["dayOfWeek"])]).Add(block);
            }
            return schedules;
        }

        /// <summary>
        /// Finds the block of the date's day that holds its time, accepting the minutes before the start and
        /// after the stop given; null when there is none.
        /// </summary>
        public DayScheduleBlock FindBlock(DateTime date, int minutesBefore, int minutesAfter)
        {
            TimeSpan time = date.TimeOfDay;
            foreach (DayScheduleBlock block in (DayScheduleBlockCollection)ConvertSchedulesCollection()[date.DayOfWeek])
            {
                if (time >= block.StartHour.TimeOfDay.Subtract(TimeSpan.FromMinutes(minutesBefore))
                    && time <= block.StopHour.TimeOfDay.Add(TimeSpan.FromMinutes(minutesAfter)))
                {
                    return block;
                }
            }
            return null;
        }

        #endregion
    }
}
