using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;
using DeviceConnections;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The holidays.
    /// </summary>
    public class Holidays
    {
        private Hashtable _allHolidays = new Hashtable();

        /// <summary>Gets the holidays by date (DateTime.Date -> name).</summary>
        public Hashtable AllHolidays { get { return _allHolidays; } }

        /// <summary>Loads all holidays.</summary>
        public void LoadAllHolidays()
        {
            _allHolidays = new Hashtable();
            foreach (DataRow row in DataBase.Query("SELECT date, name FROM Holidays").Rows)
            {
                _allHolidays[Convert.ToDateTime(row["date"]).Date] = row["name"].ToString();
            }
        }
    }

    /// <summary>
    /// The timezone that restricts the users of a device.
    /// </summary>
    public class DeviceRestrictTimezone
    {
        /// <summary>Gets the id of the device's restricting timezone, "0" when it has none.</summary>
        public string GetFirstDeviceRestrictTimezone(string idDevice)
        {
            DataTable dt = DataBase.Query("SELECT idTimeZones FROM DevicesRestrictTimezones WHERE idDevices = @p0", idDevice);
            return dt.Rows.Count > 0 ? dt.Rows[0]["idTimeZones"].ToString() : "0";
        }
    }

    /// <summary>
    /// Data kept about employees on the devices.
    /// </summary>
    public class EmployeeData
    {
        /// <summary>Privilege of a user on a device.</summary>
        public enum UserLevel
        {
            NormalEmployee = 0
        }
    }

    /// <summary>
    /// The groups.
    /// </summary>
    public class Groups
    {
        /// <summary>Gets the groups of the visitor.</summary>
        public DataTable GetAllGroupsFromOneVisitor(string idVisitor)
        {
            return DataBase.Query("SELECT idGroups FROM VisitorsGroups WHERE idVisitors = @p0", idVisitor);
        }
    }

    /// <summary>
    /// The employees' RFID cards.
    /// </summary>
    public class Cards
    {
        /// <summary>Gets the employee's cards, the active ones first.</summary>
        public DataTable GetEmployeeRFID_Card(string idEmployee)
        {
            return DataBase.Query("SELECT number, customID, active FROM Cards WHERE idEmployees = @p0 ORDER BY active DESC", idEmployee);
        }
    }

    /// <summary>
    /// A fingerprint template of an employee or visitor.
    /// </summary>
    public class FingerPrints
    {
        /// <summary>Size of the template of one finger on the devices that take template bytes.</summary>
        private const int TemplateSize = 768;

        /// <summary>Gets the finger index.</summary>
        public int Index { get; private set; }

        /// <summary>Gets the template as text (base64).</summary>
        public string TemplateStr { get; private set; }

        /// <summary>Gets the template bytes, at least <see cref="TemplateSize"/> long.</summary>
        public byte[] TemplateBytes { get; private set; }

        /// <summary>Gets the password kept with the template (a number).</summary>
        public string Password { get; private set; }

        /// <summary>Gets the employee's fingerprints.</summary>
        public DataTable GetEmployeeFingerPrint(string idEmployee)
        {
            return DataBase.Query("SELECT fingerIndex, template, password FROM FingerPrints WHERE idEmployees = @p0 ORDER BY fingerIndex", idEmployee);
        }

        /// <summary>Gets the visitor's fingerprints.</summary>
        public DataTable GetVisitorFingerPrint(string idVisitor)
        {
            return DataBase.Query("SELECT fingerIndex, template, password FROM FingerPrints WHERE idVisitors = @p0 ORDER BY fingerIndex", idVisitor);
        }

        /// <summary>
        /// Gives the fingerprints of the table that hold a template, ready for the device.
        /// </summary>
        public ArrayList GetFilteredFingerPrintsList(DataTable fingerPrints, DeviceConnection.DevicesType deviceType, string idPerson)
        {
            ArrayList list = new ArrayList();
            if (!fingerPrints.Columns.Contains("template"))
            {
                return list;
            }
            foreach (DataRow row in fingerPrints.Rows)
            {
                string template = row["template"].ToString();
                if (template.Length == 0)
                {
                    continue;
                }
                FingerPrints finger = new FingerPrints();
                finger.Index = CommonMethods.ConvertToInt32(row["fingerIndex"], 0);
                finger.TemplateStr = template;
                byte[] bytes = Convert.FromBase64String(template);
                Array.Resize(ref bytes, Math.Max(bytes.Length, TemplateSize));
                finger.TemplateBytes = bytes;
                finger.Password = CommonMethods.ConvertToInt32(row["password"], 0).ToString();
                list.Add(finger);
            }
            return list;
        }
    }

    /// <summary>
    /// A face template of an employee.
    /// </summary>
    public class Faces
    {
        /// <summary>Gets the template as text.</summary>
        public string TemplateStr { get; private set; }

        /// <summary>Gets the employee's faces.</summary>
        public DataTable GetEmployeeFace(string idEmployee)
        {
            return DataBase.Query("SELECT template FROM Faces WHERE idEmployees = @p0", idEmployee);
        }

        /// <summary>Gives the faces of the table that hold a template.</summary>
        public ArrayList BuildFaceList(string enrollNumber, DataTable faces, Devices.DeviceType deviceType)
        {
            ArrayList list = new ArrayList();
            if (!faces.Columns.Contains("template"))
            {
                return list;
            }
            foreach (DataRow row in faces.Rows)
            {
                if (row["template"].ToString().Length > 0)
                {
                    Faces face = new Faces();
                    face.TemplateStr = row["template"].ToString();
                    list.Add(face);
                }
            }
            return list;
        }
    }

    /// <summary>
    /// A visitor's card requisition.
    /// </summary>
    public class CardRequisition
    {
        /// <summary>Gets the number of the visitor the card is lent to (-1 when none).</summary>
        public int VisitorNumber { get; private set; } = -1;

        /// <summary>Gets the card number.</summary>
        public string CardNumber { get; private set; } = string.Empty;

        /// <summary>
        /// Loads the active requisition of the card (or any requisition when includeInactive).
        /// </summary>
        public void GetVisitorCardRequisition(string cardNumber, bool includeInactive)
        {
            DataTable dt = DataBase.Query("SELECT v.number, c.cardNumber FROM CardRequisition c JOIN Visitors v ON v.idVisitors = c.idVisitors"
                + " WHERE c.cardNumber = @p0 AND (c.active = 1 OR @p1 = 1)", cardNumber, includeInactive);
            VisitorNumber = dt.Rows.Count > 0 ? Convert.ToInt32(dt.Rows[0]["number"]) : -1;
            CardNumber = dt.Rows.Count > 0 ? dt.Rows[0]["cardNumber"].ToString() : string.Empty;
        }

        /// <summary>
        /// Gets the requisition with the id.
        /// </summary>
        public DataTable GetVisitorCardRequisition(string idVisitorCardRequisition)
        {
            return DataBase.Query("SELECT * FROM CardRequisition WHERE idVisitorCardRequisition = @p0", idVisitorCardRequisition);
        }
    }

    /// <summary>
    /// The gates opened and closed by their readers and weekly hours.
    /// </summary>
    public class Gates
    {
        /// <summary>Gets the gate of the reader.</summary>
        public DataTable GetGatesDetailsByDevice(string idDevice)
        {
            return DataBase.Query("SELECT * FROM Gates WHERE idDevices = @p0", idDevice);
        }

        /// <summary>Records when the gate was opened.</summary>
        public void UpdateGatesLastOpen(string idGate, DateTime date)
        {
            DataBase.Execute("UPDATE Gates SET lastOpen = @p1 WHERE idGates = @p0", idGate, date);
        }

        /// <summary>Records when the gate was closed.</summary>
        public void UpdateGatesLastClose(string idGate, DateTime date)
        {
            DataBase.Execute("UPDATE Gates SET lastClose = @p1 WHERE idGates = @p0", idGate, date);
        }
    }
}
