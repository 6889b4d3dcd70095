/*
 * Decides whether a visitor, identified by the number read on a device, may pass, and records
 * visitor data, readings, moviments and printed tickets in the database. HasVisitorAccess drives
 * the access path: it loads the door if needed, then the visitor through LoadVisitorData, and runs
 * the checks in a fixed order. A granted access can also take one entry from the card balance. It
 * then logs the reading and saves a new moviment, which it leaves in VisitorMovs for the caller.
 * The fields set by LoadVisitorData are the state that the later checks and the private
 * IsInSchedule read.
 */
using System;
using System.Data;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The visitors, the rules of their access and their printed tickets.
    /// </summary>
    public class Visitors
    {
        #region Fields

        /// <summary>
        /// Only a successful LoadVisitorData sets this field. It is the key for the schedule,
        /// group, anti-passback and moviment lookups in HasVisitorAccess.
        /// </summary>
        private string _idVisitors = string.Empty;

        private string _name = string.Empty;

        /// <summary>
        /// A visitor passes only when both this flag and _enable are true. _enable is checked
        /// first, so a visitor who is both disabled and not allowed is denied as inactive.
        /// </summary>
        private bool _allowAcess;

        private bool _enable;

        /// <summary>
        /// HasVisitorAccess replaces this with the moviment it has just saved, so after a call
        /// VisitorMovs holds the latest decision.
        /// </summary>
        private VisitorMoviments _visitorMovs = new VisitorMoviments();

        private CardRequisition _cardReq = new CardRequisition();

        #endregion

        #region Properties

        /// <summary>Gets the loaded visitor's id.</summary>
        public string IdVisitors { get { return _idVisitors; } }

        /// <summary>Gets the loaded visitor's name.</summary>
        public string Name { get { return _name; } }

        /// <summary>Gets whether the loaded visitor may have access.</summary>
        public bool AllowAcess { get { return _allowAcess; } }

        /// <summary>Gets or sets the visitor's last moviment.</summary>
        public VisitorMoviments VisitorMovs
        {
            get { return _visitorMovs; }
            set { _visitorMovs = value; }
        }

        /// <summary>Gets or sets the card the visitor used.</summary>
        public CardRequisition CardReq
        {
            get { return _cardReq; }
            set { _cardReq = value; }
        }

        #endregion

        #region Access

        /// <summary>Gets whether the number is a visitor's.</summary>
        public bool IsVisitor(int enrollNumber)
        {
            // Any row with the number counts, whatever its enable or allowAccess flags.
            return DataBase.Query("SELECT 1 FROM Visitors WHERE number = @p0", enrollNumber).Rows.Count > 0;
        }

        /// <summary>Loads the visitor with the number.</summary>
        public bool LoadVisitorData(int enrollNumber)
        {
            DataTable dt = GetVisitorFromNumber(enrollNumber);
            // When no row matches, the method returns false and leaves every field as it was.
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            _idVisitors = dt.Rows[0]["idVisitors"].ToString();
            _name = dt.Rows[0]["name"].ToString();
            // A NULL in allowAccess or enable makes Convert.ToBoolean throw, so both columns must
            // hold a value.
            _allowAcess = Convert.ToBoolean(dt.Rows[0]["allowAccess"]);
            _enable = Convert.ToBoolean(dt.Rows[0]["enable"]);
            return true;
        }

        /// <summary>
        /// Decides the access of the visitor with the number on the device, records the reading and the moviment
        /// (in <see cref="VisitorMovs"/>) and returns whether it is granted. With card balance control, a granted
        /// access takes one entry from the balance of the card used.
        /// </summary>
        public bool HasVisitorAccess(int enrollNumber, string idDevice, DateTime date, int verifyMethod, Doors door,
            bool allowAccessOnHolidays, bool accessDoneByDoor, bool cardBalanceControl, int toleranceEntry, int toleranceOut,
            bool mustCheckSchedules, string cardNumber, bool isAntiPassback)
        {
            // An empty IdDoor means the caller passed a door that was never loaded, so it is
            // loaded from the device first.
            if (door.IdDoor.Length == 0)
            {
                door.LoadDoor(idDevice, -1);
            }
            // The condition groups as (accessDoneByDoor || type set) ? IsExit : false. For
            // example, accessDoneByDoor false with an empty DoorMovimentType counts as an entry
            // even when door.IsExit is true.
            bool isExit = accessDoneByDoor || door.DoorMovimentType.Length > 0 ? door.IsExit : false;
            string direction = isExit ? Parameters.oidMovimentsDirectionExit : Parameters.oidMovimentsDirectionEntry;

            // An unknown number is logged and saved as a denied moviment with a null visitor id
            // and the Unknown info text. None of the checks below run for it.
            if (!LoadVisitorData(enrollNumber))
            {
                _name = "Anónimo";
                _visitorMovs = new VisitorMoviments(null, date.Day, date.Month, date.Year, date, Parameters.oidMovimentsTypeAccessDenied, idDevice,
                    string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.Unknown), door, direction, cardNumber);
                _visitorMovs.AddMovimentsVisitorLogs(null, date, date.Day, date.Month, date.Year, verifyMethod, idDevice, door.IdDoor, door.DoorMovimentType, cardNumber);
                _visitorMovs.AddMoveDB(false);
                return false;
            }

            // Each check below runs only while the earlier ones have passed, so the first failure
            // decides the reason. For example, a disabled visitor on a holiday is denied as
            // inactive, not for the holiday.
            Moviments.MovInfoString reason = Moviments.MovInfoString.AccessGranted;
            Holidays holidays = new Holidays();
            holidays.LoadAllHolidays();
            // A null card number becomes an empty string for the query. hasBalance is false when
            // there is no active requisition or its balance is NULL; then both the balance check
            // and the decrement are skipped.
            DataTable card = DataBase.Query("SELECT balance FROM CardRequisition WHERE cardNumber = @p0 AND active = 1", cardNumber ?? string.Empty);
            bool hasBalance = card.Rows.Count > 0 && card.Rows[0]["balance"] != DBNull.Value;
            if (!_enable)
            {
                reason = Moviments.MovInfoString.AccessDeniedInactive;
            }
            else if (!_allowAcess)
            {
                reason = Moviments.MovInfoString.AccessDeniedNotAlloewdAccess;
            }
            else if (!allowAccessOnHolidays && holidays.AllHolidays.ContainsKey(date.Date))
            {
                reason = Moviments.MovInfoString.AccessDeniedHoliday;
            }
            else if (cardBalanceControl && hasBalance && Convert.ToInt32(card.Rows[0]["balance"]) <= 0)
            {
                reason = Moviments.MovInfoString.AccessDeniedCardBalance;
            }
            else if (mustCheckSchedules && !IsInSchedule(idDevice, date, isExit, toleranceEntry, toleranceOut))
            {
                reason = Moviments.MovInfoString.AccessDeniedOutSchedule;
            }
            else if (isAntiPassback && Moviments.IsSameDirectionAsLast("idVisitors", _idVisitors, date, direction))
            {
                reason = Moviments.MovInfoString.AccessDeniedAntiPassback;
            }

            bool granted = reason == Moviments.MovInfoString.AccessGranted;
            // The balance drops only on a granted access. The SQL subtracts 1 in place on each
            // active requisition row with this card number.
            if (granted && cardBalanceControl && hasBalance)
            {
                DataBase.Execute("UPDATE CardRequisition SET balance = balance - 1 WHERE cardNumber = @p0 AND active = 1", cardNumber);
            }
            // The reading is logged through the previous moviment object before it is replaced.
            // The new moviment then carries the granted or denied type and the reason text.
            _visitorMovs.AddMovimentsVisitorLogs(_idVisitors, date, date.Day, date.Month, date.Year, verifyMethod, idDevice, door.IdDoor, door.DoorMovimentType, cardNumber);
            _visitorMovs = new VisitorMoviments(_idVisitors, date.Day, date.Month, date.Year, date,
                granted ? Parameters.oidMovimentsTypeAccessGranted : Parameters.oidMovimentsTypeAccessDenied, idDevice, string.Empty, false,
                Moviments.GetMovInfoString(reason), door, direction, cardNumber);
            _visitorMovs.AddMoveDB(false);
            return granted;
        }

        #endregion

        #region Queries

        /// <summary>Gets the visitor with the number.</summary>
        public DataTable GetVisitorFromNumber(int enrollNumber)
        {
            return DataBase.Query("SELECT * FROM Visitors WHERE number = @p0", enrollNumber);
        }

        /// <summary>Gets whether the visitor with the number has the password.</summary>
        public bool ConfirmVisitorPassword(int enrollNumber, string password)
        {
            return DataBase.Query("SELECT 1 FROM Visitors WHERE number = @p0 AND password = @p1", enrollNumber, password).Rows.Count > 0;
        }

        /// <summary>Gets the next free visitor number.</summary>
        public int GetNextVisitorNumber()
        {
            // COALESCE makes an empty table give 1; with a highest number of 41 the result is 42.
            return Convert.ToInt32(DataBase.Query("SELECT COALESCE(MAX(number), 0) + 1 AS next FROM Visitors").Rows[0]["next"]);
        }

        /// <summary>
        /// Records the visitor with the number (or updates the one that has it) and returns its id.
        /// </summary>
        public string AddOrUpdateVisitor(int number, string name, string company, string idState, string idDocuments, string documentNumber,
            string phone, string email, bool allowAccess, bool enable, string idUsers, bool isTicket, int badgeNumber, string idGroups,
            string idCardProfile, int printCount, DateTime birthDate, string address, string zipCode, string city, string country,
            string vehicle, string licensePlate, string host, string department, string reason, string observations, DateTime visitDate,
            string extra1, string extra2, string extra3, string extra4, string extra5, string extra6, string extra7, string extra8,
            DateTime startDate, DateTime endDate, DateTime createdAt, string photo, bool blacklisted)
        {
            // The id of an existing visitor with the number is reused, otherwise a new GUID is
            // made. INSERT OR IGNORE creates the row only when the id is absent, and the UPDATE in
            // the same command then writes every column. After idVisitor, parameters @p1 to @p41
            // follow the order of the argument list.
            DataTable dt = GetVisitorFromNumber(number);
            string idVisitor = dt.Rows.Count > 0 ? dt.Rows[0]["idVisitors"].ToString() : Guid.NewGuid().ToString();
            DataBase.Execute("INSERT OR IGNORE INTO Visitors (idVisitors) VALUES (@p0);"
                + " UPDATE Visitors SET number = @p1, name = @p2, allowAccess = @p3, enable = @p4, idState = @p5, idDocuments = @p6, idUsers = @p7,"
                + " idGroups = @p8, idCardProfile = @p9, createdAt = @p10, company = @p11, documentNumber = @p12, phone = @p13, email = @p14,"
                + " isTicket = @p15, badgeNumber = @p16, printCount = @p17, birthDate = @p18, address = @p19, zipCode = @p20, city = @p21,"
                + " country = @p22, vehicle = @p23, licensePlate = @p24, host = @p25, department = @p26, reason = @p27, observations = @p28,"
                + " visitDate = @p29, extra1 = @p30, extra2 = @p31, extra3 = @p32, extra4 = @p33, extra5 = @p34, extra6 = @p35, extra7 = @p36,"
                + " extra8 = @p37, startDate = @p38, endDate = @p39, photo = @p40, blacklisted = @p41 WHERE idVisitors = @p0",
                idVisitor, number, name, allowAccess, enable, idState, idDocuments, idUsers, idGroups, idCardProfile, createdAt,
                company, documentNumber, phone, email, isTicket, badgeNumber, printCount, birthDate, address, zipCode, city,
                country, vehicle, licensePlate, host, department, reason, observations, visitDate, extra1, extra2, extra3, extra4,
                extra5, extra6, extra7, extra8, startDate, endDate, photo, blacklisted);
            return idVisitor;
        }

        /// <summary>Gets the printed ticket with the number.</summary>
        public DataTable GetVisitorsTickets(string ticketNumber)
        {
            return DataBase.Query("SELECT * FROM VisitorsPrintTickets WHERE ticketNumber = @p0", ticketNumber);
        }

        /// <summary>Records a printed ticket.</summary>
        public void AddVisitorsPrintTickets(string ticketNumber, string idDevice, string idVisitor, DateTime datePrint)
        {
            // Each ticket row gets a new GUID. The ticket number is not checked against existing
            // rows, so GetVisitorsTickets can return more than one row.
            DataBase.Execute("INSERT INTO VisitorsPrintTickets (idVisitorsPrintTickets, ticketNumber, idDevices, idVisitors, datePrint) VALUES (@p0, @p1, @p2, @p3, @p4)",
                Guid.NewGuid().ToString(), ticketNumber, idDevice, idVisitor, datePrint);
        }

        /// <summary>Records that the ticket was used to enter.</summary>
        public void UpdateVisitorsPrintTicketsAlreadyEnter(string idVisitorsPrintTickets)
        {
            DataBase.Execute("UPDATE VisitorsPrintTickets SET alreadyEnter = 1 WHERE idVisitorsPrintTickets = @p0", idVisitorsPrintTickets);
        }

        /// <summary>Records that the ticket was used to leave.</summary>
        public void UpdateVisitorsPrintTicketsAlreadyExit(string idVisitorsPrintTickets)
        {
            DataBase.Execute("UPDATE VisitorsPrintTickets SET alreadyExit = 1 WHERE idVisitorsPrintTickets = @p0", idVisitorsPrintTickets);
        }

        /// <summary>Empties the day's printed tickets.</summary>
        public void DeleteVisitorsPrintTickets()
        {
            // There is no WHERE clause, so every ticket row is removed, whatever its print date.
            DataBase.Execute("DELETE FROM VisitorsPrintTickets");
        }

        /// <summary>Gets the number of the last printed ticket.</summary>
        public DataTable GetVisitorsPrintTicketsLastNumber()
        {
            return DataBase.Query("SELECT ticketNumber FROM VisitorsPrintTicketsLastNumber");
        }

        /// <summary>Records the first printed ticket number.</summary>
        public void AddVisitorsPrintTicketsLastNumber(string ticketNumber)
        {
            // UPDATE changes nothing on an empty table, so the first number needs this insert
            // before UpdateVisitorsPrintTicketsLastNumber has a row to change.
            DataBase.Execute("INSERT INTO VisitorsPrintTicketsLastNumber (ticketNumber) VALUES (@p0)", ticketNumber);
        }

        /// <summary>Records the last printed ticket number.</summary>
        public void UpdateVisitorsPrintTicketsLastNumber(string ticketNumber)
        {
            // Without a WHERE clause this sets every row of the table to the number.
            DataBase.Execute("UPDATE VisitorsPrintTicketsLastNumber SET ticketNumber = @p0", ticketNumber);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Gathers the visitor's own timezones and those of each of its groups into one table.
        /// Access is granted when any of them holds the date.
        /// </summary>
        private bool IsInSchedule(string idDevice, DateTime date, bool isExit, int toleranceEntry, int toleranceOut)
        {
            Schedules schedules = new Schedules();
            DataTable timeZones = schedules.GetTimeZonesVisitorsSchedulesDate(_idVisitors, idDevice, date);
            foreach (DataRow group in new Groups().GetAllGroupsFromOneVisitor(_idVisitors).Rows)
            {
                // Merge into a table with no primary key appends the rows, so a timezone shared by
                // several sources is only checked more than once.
                timeZones.Merge(schedules.GetTimeZonesGroupsSchedulesDate(group["idGroups"].ToString(), idDevice, date));
            }
            return schedules.IsInSchedule(timeZones, date, isExit, toleranceEntry, toleranceOut);
        }

        #endregion
    }
}
