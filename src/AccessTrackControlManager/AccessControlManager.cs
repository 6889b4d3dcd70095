/*
 * Runs a Windows Forms host that owns a TCP message manager and a device manager, links them to
 * each other, and drives periodic device work from a one-minute timer. Each tick compares the wall
 * clock to fixed or configured times to set device clocks, reset anti-passback, pull attendance
 * logs and reconnect dropped devices. Pulled logs are filtered down to rows whose employee exists
 * and has no movement at that time. Each remaining row is then recorded through NewMoviment, which
 * also stamps the matching MovimentsFromDevice row. Public methods let callers rebuild either
 * manager, push user deletions, reactivations and schedule-based access to devices, and run
 * visitor and POS maintenance.
 */
using System;
using System.Collections;
using System.Data;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using AccessLogic;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using AccessLogic.AccessServices;
using DeviceConnections;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Form subclass that hosts the Forms timer, whose Tick events are raised through the message
    /// loop of the thread that created it.
    /// </summary>
    public class AccessControlManager : Form
    {
        /// <summary>
        /// Current TCP message manager. ReconnectTCPServer replaces it, and the device manager
        /// keeps its own reference to it, which must be updated in step.
        /// </summary>
        TCP_MessagesManager _tcpManager;
        /// <summary>
        /// Current device manager. ReconnectDevices and destroyAndBuild replace it, and every tick
        /// reads it, so it must be non-null before the timer is enabled.
        /// </summary>
        DeviceManager _deviceManager;
        int _tcpPort;
        /// <summary>
        /// Shared context that supplies the parameters (anti-passback, converter flag, access
        /// tolerances) and the logger used throughout.
        /// </summary>
        AccessTrack _acTrack;
        System.Windows.Forms.Timer taskTimer = null;

        /// <summary>
        /// Builds and links both managers before the timer is created, so the first tick already
        /// finds a device manager to iterate.
        /// </summary>
        public AccessControlManager(int tcpPort, AccessTrack acTrackRef)
        {
            _acTrack = acTrackRef;
            _tcpPort = tcpPort;
            MainOperation();

            taskTimer = new System.Windows.Forms.Timer();
            // Ticks every 60 seconds. The schedule checks below compare only hour and minute, so
            // each one relies on a tick falling inside its target minute.
            taskTimer.Interval = (60 * 1000); //60 segundos
            taskTimer.Tick += new EventHandler(taskTimer_Tick);
            taskTimer.Enabled = true;
        }

        #region General Methods

        /// <summary>
        /// Scheduled work dispatcher. All branches share one try block, so an exception in an
        /// earlier branch skips the later branches for that tick and is only logged; a bad
        /// anti-passback time is one such case.
        /// </summary>
        private void taskTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // At 04:44 every device in the list has its clock set. This runs before the log
                // download below, which matches the same minute.
                if ((DateTime.Now.Hour == 4) && (DateTime.Now.Minute == 44))
                {
                    foreach (string key in _deviceManager.DeviceList.Keys)
                    {
                        _deviceManager.SetDeviceTime(key);
                    }
                }

                if (_acTrack.Param.IsAntiPassbackReset)
                {
                    DateTime antiPassBackReset = DateTime.Now;
                    // Configured reset time as text. Convert.ToDateTime parses a time-only value
                    // such as "23:30" onto today's date, and only its hour and minute are
                    // compared. A value that cannot be parsed throws, and the catch logs it.
                    string antiPassbackTime = _acTrack.Param.AntiPassbackTime;
                    antiPassBackReset = Convert.ToDateTime(antiPassbackTime);

                    if ((DateTime.Now.Hour == antiPassBackReset.Hour) && (DateTime.Now.Minute == antiPassBackReset.Minute))
                    {
                        _deviceManager.ResetAntiPassBack();
                    }
                }

                // Downloads attendance logs from the devices once a day, in the same 04:44 minute
                // as the clock setting above.
                if ((DateTime.Now.Hour == 4) && (DateTime.Now.Minute == 44))
                {
                    DownloadDeviceAttLogs();
                }

                // Matches hours divisible by 3 at minute 15, that is 00:15, 03:15, 06:15 through
                // 21:15, eight times a day. At those times, enabled devices that are not connected
                // get a reconnect attempt.
                if ((DateTime.Now.Hour % 3 == 0) && (DateTime.Now.Minute == 15))
                {
                    foreach (string key in _deviceManager.DeviceList.Keys)
                    {
                        DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceManager.DeviceList[key];
                        if (dc.Enable)
                        {
                            if (!dc.Connected)
                            {
                                dc.ConnectEthernet();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("taskTimer_Tick: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates the two managers and cross-links them; both must exist before either link is
        /// assigned. The TCP manager also receives this form.
        /// </summary>
        private void MainOperation()
        {
            _tcpManager = new TCP_MessagesManager(_tcpPort, this);
            _deviceManager = new DeviceManager(_acTrack);

            _tcpManager.DeviceManager = _deviceManager;

            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Stops the current TCP server before building a new one on the same port. It then points
        /// both managers at each other again so the device manager does not keep the stopped
        /// instance.
        /// </summary>
        public void ReconnectTCPServer()
        {
            _tcpManager.StopTCPServer();
            _tcpManager = new TCP_MessagesManager(_tcpPort, this);
            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Disconnects every device, replaces the device manager with a new one built from the
        /// shared context, and relinks it with the TCP manager.
        /// </summary>
        public void ReconnectDevices()
        {
            _deviceManager.DisconnectAllDevices();
            _deviceManager = new DeviceManager(_acTrack);
            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Same rebuild as ReconnectDevices, but it drops the old manager reference and forces a
        /// garbage collection before creating the new one.
        /// </summary>
        public void destroyAndBuild()
        {
            _deviceManager.DisconnectAllDevices();
            _deviceManager = null;
            GC.Collect();
            _deviceManager = new DeviceManager(_acTrack);
            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Processes two pending lists. Employees scheduled for removal are deleted from every
        /// enabled device, and employees scheduled for reactivation are written back to every
        /// enabled device. Any exception ends the whole run and is logged; entries already taken
        /// off a list during that run are not restored.
        /// </summary>
        public void DeleteUsersFromDevices()
        {
            try
            {
                Employees employee = new Employees();
                DataTable dtEmployeesToDelete = employee.GetEmployeesToDelete();

                for (int i = 0; i < dtEmployeesToDelete.Rows.Count; i++)
                {
                    int numEmployee = Convert.ToInt32(dtEmployeesToDelete.Rows[i]["number"]);
                    _acTrack.AccessLogger.Debug("Delete user from device: " + numEmployee);

                    //Exclui todos os usuário da lista de desabilitados independente dos dispositivos terem respondido
                    //Como estão agendados para excluir, caso um funcionário seja
                    //recontratado esta validação garante que ele ainda poderá ser associado aos dispositivos
                    employee.DeleteEmployeesToDelete(numEmployee.ToString());

                    foreach (string key in _deviceManager.DeviceList.Keys)
                    {
                        DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceManager.DeviceList[key];
                        if (dc.Enable)
                        {
                            // The result is only logged. A failed delete on a device is not
                            // retried here, because the employee was already removed from the
                            // pending list above.
                            bool deleteResult = _deviceManager.DeleteUsers(key, numEmployee);

                            _acTrack.AccessLogger.Debug(string.Format("Result of delete number {0} From device {1}: {2}", numEmployee, dc.Name, deleteResult));
                        }
                    }
                }

                // This phase runs after all deletions, so an employee present in both lists is
                // first deleted and then re-enrolled.
                DataTable dtEmployeesToReativate = employee.GetEmployeesToReactivate();

                for (int i = 0; i < dtEmployeesToReativate.Rows.Count; i++)
                {
                    int numEmployee = Convert.ToInt32(dtEmployeesToReativate.Rows[i]["number"]);
                    _acTrack.AccessLogger.Debug("Reactivate user in device: " + numEmployee);

                    // The employee leaves the reactivation list before any device is contacted, as
                    // in the deletion phase.
                    employee.DeleteEmployeesToReactivate(numEmployee.ToString());

                    foreach (string key in _deviceManager.DeviceList.Keys)
                    {
                        DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceManager.DeviceList[key];
                        if (dc.Enable)
                        {
                            // Re-enrolls with password, card and fingerprint enabled,
                            // anti-passback off, the access rule marked valid, and privilege and
                            // group both 0.
                            bool deleteResult = _deviceManager.SetUserDevice(key, numEmployee, true, true, true, false, true, 0, 0);

                            _acTrack.AccessLogger.Debug(string.Format("Result of reactivate number {0} From device {1}: {2}", numEmployee, dc.Name, deleteResult));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("DeleteUsersFromDevices " + ex);
            }
        }

        public void inBioSchedule()
        {
            try
            {
               
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("inBioSchedule " + ex);
            }
        }


        /// <summary>
        /// For each enabled device of the listed types, connects if needed and pushes every
        /// employee with access flags taken from the database. The access rule is marked valid only
        /// when the employee has an access schedule for today. There is no exception handling here,
        /// so a failure propagates to the caller and the devices after it are not processed.
        /// </summary>
        public void SupremaSchedule()
        {
            foreach (string key in _deviceManager.DeviceList.Keys)
            {
                DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceManager.DeviceList[key];

                if (dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.WexFacial ||
                        dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.WexFacial_2_0 ||
                         dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.WexFacial_Seport ||
                         dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.WexFacial_Inner ||
                         dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.WexFacial_Pro ||
                         dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.Anviz_FC_30 ||
                         dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.Anviz_FC_20 ||
                         dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.Anviz_FC_10 ||
                         dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.Ms_Self ||
                         dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.EnterCard_Card ||
                         dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.Ms_Remote)
                {
                    if (dc.Enable)
                    {
                        if (!dc.Connected)
                        {
                            dc.ConnectEthernet();
                        }
                        // Connected is checked again because the connection attempt above may not
                        // succeed; devices still unconnected are skipped.
                        if (dc.Connected)
                        {
                            string idDevice = dc.IdDevice;
                            Employees cEmp = new Employees();
                            Schedules s = new Schedules();
                            // Passes an empty filter string. The employee table is reloaded for
                            // each matching device.
                            DataTable dtEmployees = cEmp.GetEmployeesDetailAccess("");
                            if (dtEmployees != null)
                            {
                                for (int j = 0; j < dtEmployees.Rows.Count; j++)
                                {
                                    string idEmployee = dtEmployees.Rows[j]["idEmployees"].ToString();
                                    int enrollNumber = Convert.ToInt32(dtEmployees.Rows[j]["number"]);
                                    bool enablePassword = Convert.ToBoolean(dtEmployees.Rows[j]["password"]);
                                    bool enableCard = Convert.ToBoolean(dtEmployees.Rows[j]["card"]);
                                    bool enableFingerPrint = Convert.ToBoolean(dtEmployees.Rows[j]["fingerPrint"]);
                                    bool hasAntiPassBack = false;
                                    bool hasAccessRuleValid = false;
                                    int privilege = Convert.ToInt32(dtEmployees.Rows[j]["privilege"]);
                                    int groupAccess = 0;

                                    // The window runs from 00:00:00 to 23:59:59 of the current
                                    // day. Any row returned for the employee in that window sets
                                    // hasAccessRuleValid.
                                    DataTable dtEmployeeSchedule = s.GetAllEmployeeAccessSchedulesFromEmployeePeriode(idEmployee, new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0), new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59));
                                    if ((dtEmployeeSchedule != null) && (dtEmployeeSchedule.Rows.Count > 0))
                                    {
                                        hasAccessRuleValid = true;
                                    }
                                    // Anti-passback is always sent off and the access group as 0
                                    // in this push.
                                    _deviceManager.SetUserDevice(idDevice, enrollNumber, enablePassword, enableCard, enableFingerPrint, hasAntiPassBack, hasAccessRuleValid, privilege, groupAccess);
                                }
                            }
                        }
                    }


                }
            }
        }


        /// <summary>
        /// Delegates to the TCP manager.
        /// </summary>
        public void ReleaseAllDevices()
        {
            _tcpManager.ReleaseAllDevices();
        }

        #endregion

        #region - Device Methods -

        /// <summary>
        /// Filters downloaded device log rows down to the ones to record. The enroll number,
        /// converted first when the converter parameter is set, must match an employee whose id is
        /// not "-1". No movement may already exist for that employee at that exact date. Null input
        /// yields an empty table with the new-movement schema.
        /// </summary>
        private DataTable GetNewMovsOnly(DataTable allMovs)
        {
            Employees employee = new Employees();
            Moviments mov = new Moviments();
            DataTable dtReturn = BuildDtNewMovs();

            if (allMovs != null)
            {
                for (int a = 0; a < allMovs.Rows.Count; a++)
                {
                    DataRow dr = allMovs.Rows[a];
                    DataRow drEmployee = null;

                    int enrollNumber = Convert.ToInt32(dr["dwEnrollNumber"]);

                    if (_acTrack.Param.LanvotixConverter)
                    {
                        // The converted number also replaces the device number in the output row,
                        // so later lookups by enroll number use the converted value.
                        enrollNumber = CommonMethods.ConvertDeviceToLanvotixNumber(enrollNumber);
                    }

                    DataTable dtEmp = employee.GetEmployeeFromNumber(enrollNumber, false);

                    if ((dtEmp != null) && (dtEmp.Rows.Count > 0))
                    {
                        drEmployee = dtEmp.Rows[0];

                        if (drEmployee != null)
                        {

                            string employeeId = drEmployee["idEmployees"].ToString();

                            if (employeeId != "-1")
                            {
                                DateTime date = Convert.ToDateTime(dr["dwDate"]);

                                DataTable movs = mov.GetMovimentByEmployeeAndDate(employeeId, date);
                                // A movement already stored for this employee and timestamp means
                                // the row was imported before, so it is left out.
                                if (movs.Rows.Count == 0)
                                {
                                    string nameEmployee = drEmployee["name"].ToString();

                                    try
                                    {
                                        // Values are positional and must follow the column order
                                        // defined in BuildDtNewMovs. A value that cannot be stored
                                        // in its column type throws and is logged, and only that
                                        // row is dropped.
                                        dtReturn.Rows.Add(enrollNumber,
                                                          dr["dwVerifyMode"],
                                                          dr["dwInOUTMode"],
                                                          dr["dwWorkCode"],
                                                          date,
                                                          employeeId,
                                                          nameEmployee,
                                                          dr["doorID"],
                                                          dr["tnaEvent"],
                                                          dr["eventType"]);
                                    }
                                    catch (Exception ex)
                                    {
                                        _acTrack.AccessLogger.Error("Error on sync DeviceLogsSynchronize!", ex);
                                    }
                                }
                            }
                        }
                    }
                }
                return dtReturn;
            }
            else return dtReturn;
        }

        /// <summary>
        /// Records one device log entry. When the employee is found, the duplicate check applies
        /// only if verifyOtherMovs is true, and a non-duplicate is passed to HasEmployeeAccess with
        /// the access parameters. In both cases the matching MovimentsFromDevice row is marked
        /// imported and true is returned. When the lookup returns null or no rows, that row gets an
        /// explanatory description instead and false is returned.
        /// </summary>
        public bool NewMoviment(string idDevice, int verifyMethod, DateTime date,
                    int enrollNumber, int attState, bool verifyOtherMovs, int doorID, int tnaEvent, int eventType, string workCode)
        {
            _acTrack.AccessLogger.Debug("NewMoviment");
            Employees e = new Employees();
            Moviments mov = new Moviments();
            // Stays "0" unless the employee lookup succeeds.
            string idEmployee = "0";
            string movGALVANOREmployee = string.Empty;
            TimeSpan timeSpan = date.TimeOfDay;

            DataTable dtEmpMain = e.GetEmployeeFromNumber(enrollNumber, false);
            if (dtEmpMain != null)
            {
                if (dtEmpMain.Rows.Count > 0)
                {
                    idEmployee = dtEmpMain.Rows[0]["idEmployees"].ToString();

                    bool hasDuplicated = IsDuplicatedMovimentLog(date, idEmployee);
                    // Callers that pass false force processing even when a movement already exists
                    // at this time.
                    if (!verifyOtherMovs)
                    {
                        hasDuplicated = false;
                    }

                    if (!hasDuplicated)
                    {
                        Doors d = new Doors();

                        e.LoadEmployeeData(enrollNumber);

                        _acTrack.AccessLogger.Debug("Moviment log added successuful for employee: " + dtEmpMain.Rows[0]["idEmployees"].ToString());

                        movGALVANOREmployee = Moviments.GetMovInfoString(Moviments.MovInfoString.GALVANOREmployee);

                        // Receives the device, door, event and work-code values from the log,
                        // together with the holiday, vacation, absence and tolerance parameters.
                        bool hasDateValid = e.HasEmployeeAccess(enrollNumber, idDevice, date, verifyMethod, d,
                                                                 _acTrack.Param.AllowAccessOnHolidays, _acTrack.Param.AllowAccessOnVacations,
                                                                 _acTrack.Param.AllowAccessOnAbsences, false, _acTrack.Param.ToleranceEntry, _acTrack.Param.ToleranceOut,
                                                                 true, true, doorID, tnaEvent, eventType, attState, workCode);
                    }

                    //quando a lib bate este registro órfão antigo, é atualizado para mostrar q foi importado no App novo para readequar o local da validação e nomenclatura.
                    mov.ExecuteQueries(string.Format(@"
UPDATE [MovimentsFromDevice] SET imported = 1, description = '{0}', updatedAt = '{1}' WHERE idDevices = '{2}' AND dwEnrollNumber = '{3}' AND dwDate = '{4}';
",
                                          "Movimento importado com sucesso",
                                          DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                          SqlQuote(idDevice),
                                          enrollNumber.ToString(),
                                          date.ToString("yyyy-MM-dd HH:mm:ss")));
                }
                else
                {
                    // The device row is matched by device id, enroll number and the date formatted
                    // to the second, the same format every UPDATE here uses for dwDate.
                    mov.ExecuteQueries(string.Format(@"
UPDATE [MovimentsFromDevice] SET description = '{0}', updatedAt = '{1}' WHERE idDevices = '{2}' AND dwEnrollNumber = '{3}' AND dwDate = '{4}';
",
                                      "Não existe nenhum funcionário com este número, ou o funcionário está inativo",
                                      DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                      SqlQuote(idDevice),
                                      enrollNumber.ToString(),
                                      date.ToString("yyyy-MM-dd HH:mm:ss")));

                    _acTrack.AccessLogger.Error("Error selecting employee id from database in enrollNumber: " + enrollNumber.ToString());
                    return false;
                }
            }
            else
            {
                // A null table from the lookup is treated like an unknown employee: the device row
                // gets the same description and false is returned.
                mov.ExecuteQueries(string.Format(@"
UPDATE [MovimentsFromDevice] SET description = '{0}', updatedAt = '{1}' WHERE idDevices = '{2}' AND dwEnrollNumber = '{3}' AND dwDate = '{4}';
",
                                  "Não existe nenhum funcionário com este número, ou o funcionário está inativo",
                                  DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                  SqlQuote(idDevice),
                                  enrollNumber.ToString(),
                                  date.ToString("yyyy-MM-dd HH:mm:ss")));

                _acTrack.AccessLogger.Error("Error quering database in the enroll number employee id from database in enrollNumber: " + enrollNumber.ToString());
                return false;
            }

            _acTrack.AccessLogger.Debug("ApplicationCore (NewMoviment) FINITO " + idEmployee);
            return true;
        }

        /// <summary>
        /// Doubles single quotes so a quote inside the value stays part of the SQL string literal;
        /// for example, "A'1" becomes "A''1". Null stays null, which string.Format renders as
        /// empty.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns true when the movements table for this employee and exact timestamp has at least
        /// one row; a null table counts as no duplicate.
        /// </summary>
        public bool IsDuplicatedMovimentLog(DateTime date, string idEmployee)
        {
            Moviments mov = new Moviments();

            DataTable dt = mov.GetMovimentByEmployeeAndDate(idEmployee, date);

            if (dt != null && dt.Rows.Count > 0)
            {
                _acTrack.AccessLogger.Debug("IsDuplicatedMovimentLog has return true");
                return true;
            }
            else
            {
                _acTrack.AccessLogger.Debug("IsDuplicatedMovimentLog has return false");
                return false;
            }
        }

        /// <summary>
        /// Schema for filtered movements. The positional Rows.Add in GetNewMovsOnly relies on this
        /// column order. Door, event and event type are stored as strings, and
        /// DownloadDeviceAttLogs parses them back to int.
        /// </summary>
        DataTable BuildDtNewMovs()
        {
            DataTable dtMovsSync = new DataTable();
            dtMovsSync.Columns.Clear();
            dtMovsSync.Columns.Add("dwEnrollNumber", typeof(int));
            dtMovsSync.Columns.Add("dwVerifyMode", typeof(int));
            dtMovsSync.Columns.Add("dwInOUTMode", typeof(int));
            dtMovsSync.Columns.Add("dwWorkCode", typeof(string));
            dtMovsSync.Columns.Add("dwDate", typeof(DateTime));
            dtMovsSync.Columns.Add("idEmployee", typeof(string));
            dtMovsSync.Columns.Add("nameEmployee", typeof(string));
            dtMovsSync.Columns.Add("doorID", typeof(string));
            dtMovsSync.Columns.Add("tnaEvent", typeof(string));
            dtMovsSync.Columns.Add("eventType", typeof(string));

            return dtMovsSync;
        }

        /// <summary>
        /// Obtém as batidas dos dispositivos e regista os movimentos novos
        /// </summary>
        private void DownloadDeviceAttLogs()
        {
            // One try block covers all devices, so an exception on one device stops the run for
            // the devices after it.
            try
            {
                foreach (string key in _deviceManager.DeviceList.Keys)
                {
                    DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceManager.DeviceList[key];
                    if (dc.Enable)
                    {
                        if (!dc.Connected)
                        {
                            // A connection attempt is made, but the log fetch below runs whether
                            // or not it succeeded.
                            dc.ConnectEthernet();
                        }

                        DataTable dtMovs = _deviceManager.GetMovimentsOffLineDevice(dc.IdDevice);
                        // Filtering here already drops unknown employees and movements already
                        // stored. NewMoviment repeats the duplicate check because valid is passed
                        // as true.
                        DataTable dtNewMovsOnly = GetNewMovsOnly(dtMovs);
                        if (dtNewMovsOnly != null && dtNewMovsOnly.Rows.Count > 0)
                        {
                            foreach (DataRow drMov in dtNewMovsOnly.Rows)
                            {
                                int verifyMode = Convert.ToInt32(drMov["dwVerifyMode"]);
                                DateTime inOutTime = Convert.ToDateTime(drMov["dwDate"]);
                                int enrollNumber = Convert.ToInt32(drMov["dwEnrollNumber"]);
                                int inAndOut = Convert.ToInt32(drMov["dwInOUTMode"]);

                                bool valid = true;

                                // Optional fields default to -1 ("-1" for the work code) when
                                // conversion throws; for example, an empty string in a string
                                // column makes Convert.ToInt32 fail.
                                int doorID = -1;
                                try
                                {
                                    doorID = Convert.ToInt32(drMov["doorID"]);
                                }
                                catch { }

                                int tnaEvent = -1;
                                try
                                {
                                    tnaEvent = Convert.ToInt32(drMov["tnaEvent"]);
                                }
                                catch { }

                                int eventType = -1;
                                try
                                {
                                    eventType = Convert.ToInt32(drMov["eventType"]);
                                }
                                catch { }

                                string workCode = "-1";
                                try
                                {
                                    workCode = drMov["dwWorkCode"].ToString();
                                }
                                catch { }

                                // The return value is ignored. A false result has already been
                                // written to the device row and logged inside NewMoviment.
                                NewMoviment(dc.IdDevice, verifyMode, inOutTime, enrollNumber, inAndOut, valid, doorID, tnaEvent, eventType, workCode);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("DownloadDeviceAttLogs: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Delegates user synchronization to POS; exceptions are not caught here.
        /// </summary>
        public void SyncPOSUsers()
        {
            POS pos = new POS();
            pos.SyncUsers();
        }

        /// <summary>
        /// Removes stored visitor print tickets; failures are logged and not rethrown.
        /// </summary>
        public void CleanDailyVisitorsTickets()
        {
            try
            {
                Visitors visitors = new Visitors();

                visitors.DeleteVisitorsPrintTickets();
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("CleanDailyVisitorsTickets " + ex);
            }
        }


        #endregion
    }
}
