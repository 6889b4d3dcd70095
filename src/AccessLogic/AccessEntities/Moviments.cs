/*
 * Records access and attendance moviments through DataBase and reads them back. The base class
 * Moviments holds the type, reason and direction; the subclass constructors set them, and Insert
 * writes them with each row. EmployeeMoviments and VisitorMoviments keep the other per-person
 * fields and hand them to Insert from AddMoveDB. The duplicate checks first find the person by
 * number, then look for a moviment within Parameters.timeBetweenMovs seconds of the date. The
 * anti-passback check compares a direction with that of the day's last moviment that was not
 * denied, and ExecuteQueries rewrites two T-SQL forms so a batch runs on SQLite.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A moviment (an access or an attendance record) and the queries on the moviments.
    /// </summary>
    public class Moviments
    {
        #region Enums

        /// <summary>Reason recorded with a moviment.</summary>
        public enum MovInfoString
        {
            /// <summary>
            /// GetMovInfoString maps each member to its text; MovInfoStringEmpty has no case there
            /// and so gives an empty string.
            /// </summary>
            MovInfoStringEmpty, AccessGranted, AccessGrantedInShedule, AccessGrantedNotIdentified,
            AccessDeniedNotAlloewdAccess, AccessDeniedNotPrivilegesAccess, AccessDeniedOutSchedule, AccessDeniedInactive,
            AccessDeniedHoliday, AccessDeniedVacation, AccessDeniedAbsence, AccessDeniedAntiPassback,
            AccessDeniedParkingFull, AccessDeniedCardBalance, Unknown, vigilancia, GALVANOREmployee,
            MovInfoString13, MovInfoString14, MovInfoString26, MovInfoString27, MovInfoString28, MovInfoString29, MovInfoString30
        }

        /// <summary>Direction of a vehicle through the parking sensors (In_ while not known).</summary>
        public enum MovDirectionType
        {
            /// <summary>
            /// In_ is the first member, value 0, so a MovDirectionType left at its default reads as
            /// In_.
            /// </summary>
            In_,
            Entry,
            Exit
        }

        /// <summary>How the person was identified.</summary>
        public enum MovMaterializationType
        {
            /// <summary>
            /// MovCard is the only member and is pinned to 2, so the default value 0 of this enum
            /// has no name.
            /// </summary>
            MovCard = 2
        }

        #endregion

        #region Properties

        /// <summary>Gets the oid of the moviment type.</summary>
        public string MovimentType { get; protected set; } = string.Empty;

        /// <summary>Gets the oid of the moviment direction.</summary>
        public string MovimentsDirectionType { get; protected set; } = string.Empty;

        /// <summary>Gets the reason recorded with the moviment.</summary>
        public string InfoString { get; protected set; } = string.Empty;

        #endregion

        #region Texts

        /// <summary>Gets the text of a reason.</summary>
        public static string GetMovInfoString(MovInfoString info)
        {
            // The default branch covers MovInfoStringEmpty and any number cast to the enum outside
            // its members, giving an empty string.
            switch (info)
            {
                case MovInfoString.AccessGranted: return "Acesso permitido";
                case MovInfoString.AccessGrantedInShedule: return "Acesso permitido no horário";
                case MovInfoString.AccessGrantedNotIdentified: return "Acesso permitido, utilizador não identificado";
                case MovInfoString.AccessDeniedNotAlloewdAccess: return "Acesso negado, visitante sem acesso";
                case MovInfoString.AccessDeniedNotPrivilegesAccess: return "Acesso negado, sem privilégios de acesso";
                case MovInfoString.AccessDeniedOutSchedule: return "Acesso negado, fora do horário";
                case MovInfoString.AccessDeniedInactive: return "Acesso negado, utilizador inativo";
                case MovInfoString.AccessDeniedHoliday: return "Acesso negado, feriado";
                case MovInfoString.AccessDeniedVacation: return "Acesso negado, férias";
                case MovInfoString.AccessDeniedAbsence: return "Acesso negado, ausência";
                case MovInfoString.AccessDeniedAntiPassback: return "Acesso negado, anti-passback";
                case MovInfoString.AccessDeniedParkingFull: return "Acesso negado, parque lotado";
                case MovInfoString.AccessDeniedCardBalance: return "Acesso negado, cartão sem saldo";
                case MovInfoString.Unknown: return "Utilizador desconhecido";
                case MovInfoString.vigilancia: return "Cartão desconhecido";
                case MovInfoString.GALVANOREmployee: return "Movimento importado do terminal";
                case MovInfoString.MovInfoString13: return "Acesso negado, o bilhete não foi impresso neste terminal";
                case MovInfoString.MovInfoString14: return "Acesso negado, o visitante não está neste parque";
                case MovInfoString.MovInfoString26: return "Acesso negado, saída já realizada";
                case MovInfoString.MovInfoString27: return "Acesso negado, saída sem entrada";
                case MovInfoString.MovInfoString28: return "Acesso negado, entrada já realizada";
                case MovInfoString.MovInfoString29: return "Acesso negado, bilhete expirado";
                case MovInfoString.MovInfoString30: return "Acesso negado, entrada após 15 minutos";
                default: return string.Empty;
            }
        }

        /// <summary>Gets the name of a moviment type.</summary>
        public static string GetMovimentTypeStr(string oidMovimentType)
        {
            // Case labels must be constants, so these Parameters members are string constants; an
            // oid that matches none, null included, falls to the default and gives an empty
            // string.
            switch (oidMovimentType)
            {
                case Parameters.oidMovimentsTypeAccessGranted: return "Acesso Permitido";
                case Parameters.oidMovimentsTypeAccessDenied: return "Acesso Negado";
                case Parameters.oidMovimentsTypeEntryWork: return "Entrada";
                case Parameters.oidMovimentsTypeExitWork: return "Saída";
                case Parameters.oidMovimentsTypeEntryAfterBreak: return "Entrada após pausa";
                case Parameters.oidMovimentsTypeExitForBreak: return "Saída para pausa";
                case Parameters.oidMovimentsTypeEntryExtraHours: return "Entrada horas extra";
                case Parameters.oidMovimentsTypeExitExtraHours: return "Saída horas extra";
                default: return string.Empty;
            }
        }

        /// <summary>Gets the name of a direction (a moviment direction or a door moviment type).</summary>
        public static string GetMovimentDirectionStr(string oidDirection)
        {
            // Each direction accepts two oids, so a moviment direction or a Doors.DoorMovimentType
            // can be passed straight in; two equal constants here would be duplicate case labels
            // and would not compile.
            switch (oidDirection)
            {
                case Parameters.oidMovimentsDirectionEntry:
                case Parameters.oidDoorMovimentTypeEntry:
                    return "Entrada";
                case Parameters.oidMovimentsDirectionExit:
                case Parameters.oidDoorMovimentTypeExit:
                    return "Saída";
                default:
                    return string.Empty;
            }
        }

        #endregion

        #region Queries

        /// <summary>
        /// Runs a batch of statements. The T-SQL forms "SET DATEFORMAT ymd" and
        /// "if not exists (select ...) INSERT INTO t (...) VALUES (...);" are rewritten for SQLite.
        /// Returns the count of rows changed.
        /// </summary>
        public int ExecuteQueries(string queries)
        {
            // Removes the statement wherever it appears, in any letter case; the rest of the line
            // is left as it was.
            string sql = Regex.Replace(queries, @"SET DATEFORMAT ymd", string.Empty, RegexOptions.IgnoreCase);
            // Example: "if not exists (select 1 from T where a = 1) INSERT INTO T (a, b) VALUES
            // (1, 2);" becomes "INSERT INTO T (a, b) SELECT 1, 2 WHERE NOT EXISTS (select 1 from T
            // where a = 1);". With Singleline the query and values may span lines. A match must
            // end with ");" at the end of a line or of the text, so a ");" in the middle of a line
            // does not close the values.
            sql = Regex.Replace(sql, @"if not exists \((?<query>select .*?)\)\s*INSERT INTO (?<table>[^(]*\([^)]*\))\s*VALUES\s*\((?<values>.*?)\);[ \t]*(?=\r?\n|\z)",
                "INSERT INTO ${table} SELECT ${values} WHERE NOT EXISTS (${query});", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // A batch that held nothing but SET DATEFORMAT lines is blank after the rewrite and is
            // not sent to the database.
            if (sql.Trim().Length == 0)
            {
                return 0;
            }
            // The whole rewritten batch goes to the database as one command with no parameters.
            return DataBase.Execute(sql);
        }

        /// <summary>Gets the attendance records read from the device, all or only those not imported yet.</summary>
        public DataTable GetMovimentsFromDevice(string idDevice, bool onlyNotImported)
        {
            // DataBase binds the bool as 1 or 0. With false, @p1 = 0 holds and every row of the
            // device is returned; with true, only rows with imported = 0 are returned.
            return DataBase.Query("SELECT * FROM MovimentsFromDevice WHERE idDevices = @p0 AND (@p1 = 0 OR imported = 0) ORDER BY dwDate", idDevice, onlyNotImported);
        }

        /// <summary>Gets the employee's moviments at the date.</summary>
        public DataTable GetMovimentByEmployeeAndDate(string idEmployee, DateTime date)
        {
            // The date is bound as text to the second, so this matches only moviments stored at
            // that exact second, not every moviment of the day.
            return DataBase.Query("SELECT * FROM Moviments WHERE idEmployees = @p0 AND date = @p1", idEmployee, date);
        }

        /// <summary>Gets the moviment.</summary>
        public DataTable GetMoviment(string idMoviment)
        {
            // Gives an empty table when no moviment has the id.
            return DataBase.Query("SELECT * FROM Moviments WHERE idMoviments = @p0", idMoviment);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Records a moviment of an employee or a visitor.
        /// </summary>
        protected void Insert(string idEmployee, string idVisitor, DateTime date, string idDevice, string observations, bool isManual,
            Doors door, int doorID, bool isPresence, bool isAccess, bool isException, int eventType, string workCode, string cardNumber)
        {
            // Each call makes a new GUID as the id, so recording the same moviment twice gives two
            // rows. Day, month and year are taken from the date. The type, reason and direction
            // come from the properties the subclass set. The door id is null when there is no
            // door.
            DataBase.Execute("INSERT INTO Moviments (idMoviments, idEmployees, idVisitors, day, month, year, date, movimentType, idDevices,"
                + " observations, isManual, info, idDoors, direction, doorID, isPresence, isAccess, isException, eventType, workCode, cardNumber)"
                + " VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17, @p18, @p19, @p20)",
                Guid.NewGuid().ToString(), idEmployee, idVisitor, date.Day, date.Month, date.Year, date, MovimentType, idDevice,
                observations, isManual, InfoString, door == null ? null : door.IdDoor, MovimentsDirectionType, doorID, isPresence, isAccess,
                isException, eventType, workCode, cardNumber);
        }

        /// <summary>
        /// Gets whether a moviment of the person ("idEmployees" or "idVisitors") lies within the duplicate window
        /// (parameter timeBetweenMovs seconds) around the date.
        /// </summary>
        protected static bool HasMovimentNear(string personColumn, string idPerson, DateTime date)
        {
            // A new Parameters is built on each call to read the window. Example: with
            // timeBetweenMovs 60 and a date at 10:00:00, moviments from 09:59:00 to 10:01:00 are
            // matched, both ends included.
            int window = new Parameters().timeBetweenMovs;
            // personColumn is joined into the SQL text, so it must be a column name; the callers
            // shown pass the literals "idEmployees" or "idVisitors", and only the values are
            // bound.
            return DataBase.Query("SELECT 1 FROM Moviments WHERE " + personColumn + " = @p0 AND date >= @p1 AND date <= @p2",
                idPerson, date.AddSeconds(-window), date.AddSeconds(window)).Rows.Count > 0;
        }

        /// <summary>
        /// Gets whether the person's last granted moviment of the day went the same direction (anti-passback).
        /// </summary>
        public static bool IsSameDirectionAsLast(string personColumn, string idPerson, DateTime date, string direction)
        {
            // date(...) keeps the search to the same calendar day, date <= @p1 ignores later
            // moviments, and denied moviments are skipped so a refused attempt does not count.
            // Example: a granted entry at 08:00 and a denied one at 08:05, checked at 08:10 with
            // the entry direction, gives true.
            DataTable dt = DataBase.Query("SELECT direction FROM Moviments WHERE " + personColumn + " = @p0 AND date(date) = date(@p1) AND date <= @p1"
                + " AND movimentType <> @p2 ORDER BY date DESC LIMIT 1", idPerson, date, Parameters.oidMovimentsTypeAccessDenied);
            // When the person has no earlier moviment that day the result is false, so the first
            // pass of the day is never taken as a repeat.
            return dt.Rows.Count > 0 && dt.Rows[0]["direction"].ToString() == direction;
        }

        #endregion
    }

    /// <summary>
    /// A moviment of an employee.
    /// </summary>
    public class EmployeeMoviments : Moviments
    {
        #region Fields

        /// <summary>
        /// These fields stay null or zero after the empty constructor; AddMoveDB hands them to
        /// Insert as they are.
        /// </summary>
        private string _idEmployee;
        private DateTime _date;
        private string _idDevice;
        private string _observations;
        private bool _isManual;
        private Doors _door;
        private int _doorID;
        private bool _isPresence;
        private bool _isAccess;
        private bool _isException;
        private int _eventType;
        private string _workCode;

        #endregion

        #region Ctor

        /// <summary>Initializes an empty moviment.</summary>
        public EmployeeMoviments()
        {
        }

        /// <summary>Initializes an access moviment of the employee.</summary>
        public EmployeeMoviments(string idEmployee, int day, int month, int year, DateTime date, string movimentType, string idDevice,
            string observations, bool isManual, string infoString, Doors door, string direction, int doorID, bool isPresence,
            bool isAccess, int eventType, string workCode)
            : this(idEmployee, day, month, year, date, movimentType, idDevice, observations, isManual, infoString, door, direction,
                  doorID, isPresence, isAccess, false, eventType, workCode)
        {
        }

        /// <summary>Initializes a moviment of the employee.</summary>
        public EmployeeMoviments(string idEmployee, int day, int month, int year, DateTime date, string movimentType, string idDevice,
            string observations, bool isManual, string infoString, Doors door, string direction, int doorID, bool isPresence,
            bool isAccess, bool isException, int eventType, string workCode)
        {
            _idEmployee = idEmployee;
            // Only the hour, minute and second of date are kept; the calendar day comes from day,
            // month and year, and milliseconds are dropped. Example: a date at 14:30:15.500 gives
            // 14:30:15 on the given day. A day, month and year that do not form a real date throw.
            _date = new DateTime(year, month, day, date.Hour, date.Minute, date.Second);
            // This sets the base property that Insert reads, so a moviment made with the empty
            // constructor is recorded with an empty type, reason and direction.
            MovimentType = movimentType;
            _idDevice = idDevice;
            _observations = observations;
            _isManual = isManual;
            InfoString = infoString;
            _door = door;
            MovimentsDirectionType = direction;
            _doorID = doorID;
            _isPresence = isPresence;
            _isAccess = isAccess;
            _isException = isException;
            _eventType = eventType;
            _workCode = workCode;
        }

        #endregion

        #region Public Methods

        /// <summary>Records the moviment.</summary>
        public void AddMoveDB()
        {
            // The visitor id and card number are always null for an employee moviment.
            Insert(_idEmployee, null, _date, _idDevice, _observations, _isManual, _door, _doorID, _isPresence, _isAccess, _isException, _eventType, _workCode, null);
        }

        /// <summary>Records the reading of the employee on the device.</summary>
        public void AddMovimentsLogs(string idEmployee, DateTime date, int day, int month, int year, int verifyMethod, string idDevice,
            string idDoor, string doorMovimentType)
        {
            // Writes only the reading log, not a Moviments row. Day, month and year are passed
            // apart from date and are not checked against it.
            DataBase.Execute("INSERT INTO MovimentsLogs (idEmployees, date, day, month, year, verifyMethod, idDevices, idDoors, doorMovimentType)"
                + " VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)", idEmployee, date, day, month, year, verifyMethod, idDevice, idDoor, doorMovimentType);
        }

        /// <summary>Gets whether the employee with the number has a moviment within the duplicate window.</summary>
        public bool IsDuplicatedMovimentLog(int enrollNumber, DateTime date)
        {
            // An unknown number gives false. When several employees share the number, only the
            // first row returned is checked.
            DataTable dt = DataBase.Query("SELECT idEmployees FROM Employees WHERE number = @p0", enrollNumber);
            return dt.Rows.Count > 0 && HasMovimentNear("idEmployees", dt.Rows[0]["idEmployees"].ToString(), date);
        }

        /// <summary>Gets the employee's moviments between the dates.</summary>
        public DataTable GetEmployeeALLMovimentsFromintervalTime(string idEmployee, DateTime start, DateTime end)
        {
            // Both bounds are included, compared as text to the second.
            return DataBase.Query("SELECT * FROM Moviments WHERE idEmployees = @p0 AND date >= @p1 AND date <= @p2 ORDER BY date", idEmployee, start, end);
        }

        /// <summary>Gets the employee's last moviments of the day, the latest first.</summary>
        public DataTable GetLastEmployeeMovimentsOfDate(string idEmployee, int count, DateTime date)
        {
            // The count is bound as the LIMIT, and only the moviment ids are returned, the latest
            // first.
            return DataBase.Query("SELECT idMoviments FROM Moviments WHERE idEmployees = @p0 AND date(date) = date(@p1) ORDER BY date DESC LIMIT @p2", idEmployee, date, count);
        }

        #endregion
    }

    /// <summary>
    /// A moviment of a visitor.
    /// </summary>
    public class VisitorMoviments : Moviments
    {
        #region Fields

        /// <summary>
        /// A visitor moviment has no door number, presence, exception, event or work code fields;
        /// AddMoveDB passes fixed values for them.
        /// </summary>
        private string _idVisitor;
        private DateTime _date;
        private string _idDevice;
        private string _observations;
        private bool _isManual;
        private Doors _door;
        private string _cardNumber;

        #endregion

        #region Ctor

        /// <summary>Initializes an empty moviment.</summary>
        public VisitorMoviments()
        {
        }

        /// <summary>Initializes a moviment of the visitor.</summary>
        public VisitorMoviments(string idVisitor, int day, int month, int year, DateTime date, string movimentType, string idDevice,
            string observations, bool isManual, string infoString, Doors door, string direction, string cardNumber)
        {
            _idVisitor = idVisitor;
            // As for employees, the time of day comes from date and the calendar day comes from
            // day, month and year.
            _date = new DateTime(year, month, day, date.Hour, date.Minute, date.Second);
            MovimentType = movimentType;
            _idDevice = idDevice;
            _observations = observations;
            _isManual = isManual;
            InfoString = infoString;
            _door = door;
            MovimentsDirectionType = direction;
            _cardNumber = cardNumber;
        }

        #endregion

        #region Public Methods

        /// <summary>Records the moviment, and its reading log too when addLog.</summary>
        public void AddMoveDB(bool addLog)
        {
            // Fixed values are written: door number -1, not presence, access true, not an
            // exception, event type -1 and work code "-1".
            Insert(null, _idVisitor, _date, _idDevice, _observations, _isManual, _door, -1, false, true, false, -1, "-1", _cardNumber);
            if (addLog)
            {
                // The log reuses the stored date with verify method 0; without a door, the door id
                // and its moviment type are null.
                AddMovimentsVisitorLogs(_idVisitor, _date, _date.Day, _date.Month, _date.Year, 0, _idDevice, _door == null ? null : _door.IdDoor,
                    _door == null ? null : _door.DoorMovimentType, _cardNumber);
            }
        }

        /// <summary>Records the reading of the visitor on the device.</summary>
        public void AddMovimentsVisitorLogs(string idVisitor, DateTime date, int day, int month, int year, int verifyMethod, string idDevice,
            string idDoor, string doorMovimentType, string cardNumber)
        {
            // Uses the same MovimentsLogs table as the employee logs, filling idVisitors and
            // cardNumber in place of idEmployees.
            DataBase.Execute("INSERT INTO MovimentsLogs (idVisitors, date, day, month, year, verifyMethod, idDevices, idDoors, doorMovimentType, cardNumber)"
                + " VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)", idVisitor, date, day, month, year, verifyMethod, idDevice, idDoor, doorMovimentType, cardNumber);
        }

        /// <summary>Gets whether the visitor with the number has a moviment within the duplicate window.</summary>
        public bool IsDuplicatedMovementLog(int enrollNumber, DateTime date)
        {
            // The number is looked up in Visitors; an unknown number gives false, and with several
            // matches only the first row is checked.
            DataTable dt = DataBase.Query("SELECT idVisitors FROM Visitors WHERE number = @p0", enrollNumber);
            return dt.Rows.Count > 0 && HasMovimentNear("idVisitors", dt.Rows[0]["idVisitors"].ToString(), date);
        }

        #endregion
    }
}
