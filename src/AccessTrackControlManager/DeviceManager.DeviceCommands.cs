/*
 * Device-side commands for the devices held in _deviceList, keyed by device id; nearly every
 * method first checks that the id is in the list and returns a fixed fallback if it is not.
 * Offline log import pauses real-time reads, downloads the device log and keeps only rows newer
 * than a cutoff. It writes them to MovimentsFromDevice in batched, duplicate-guarded SQL and can
 * clear the device log afterwards. Other methods push schedules, users and visitors to the
 * devices, read or change settings, and delete administrators or enrolments. Most failures are
 * logged through _acTrack.AccessLogger and turned into false, null or an empty value instead of
 * being thrown.
 */
namespace AccessTrackControlManager
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using AccessLogic;
    using DeviceConnections;
    using AccessTrackControlManager.VisitorsManager;

    public partial class DeviceManager
    {
        #region methods

        /// <summary>
        /// Get user log data from device
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <returns>datatable with the logs</returns>
        public DataTable GetMovimentsOffLineDevice(string deviceID)
        {
            // Returned unchanged when the device id is unknown, so callers get an empty table
            // rather than null.
            DataTable dt = new DataTable();

            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
                // Real-time reads stay paused for the whole import. Every exception inside is
                // caught below, so StartRealTimeReads is reached even when the import fails.
                dc.StopRealTimeReads();

                try
                {
                    // dt holds the raw device log only until the stored rows replace it at the
                    // end; if an exception occurs first, the caller receives this raw table or the
                    // empty one.
                    dt = dc.GetGeneralLogData(false, DateTime.Now, DateTime.Now);
                    AccessLogic.AccessEntities.Moviments movs = new AccessLogic.AccessEntities.Moviments();
                    // Fallback cutoff for when nothing is stored yet for the device, or when the
                    // stored date cannot be converted.
                    DateTime maxMovsDateFromDevice = new DateTime(2000,1,1);
                    DataTable movsFromDevice = movs.GetMovimentsFromDevice(dc.IdDevice, false);
                    if (movsFromDevice != null && movsFromDevice.Rows.Count > 0)
                    {
                        try
                        {
                            // The dwDate of the last stored row is taken as the newest imported
                            // movement; a conversion failure is logged and the fallback stays in
                            // place.
                            maxMovsDateFromDevice = Convert.ToDateTime(movsFromDevice.Rows[movsFromDevice.Rows.Count - 1]["dwDate"]);
                        }
                        catch (Exception ex)
                        {
                            _acTrack.AccessLogger.Error("", ex);
                        }
                        
                    }
                    // A stored date in the future is pulled back to now, so the cutoff never lies
                    // ahead of the clock and new rows are not skipped.
                    if (maxMovsDateFromDevice > DateTime.Now)
                    {
                        maxMovsDateFromDevice = DateTime.Now;
                    }
                    // Five-day lookback: if the newest stored movement is ten days old, rows from
                    // the last fifteen days are re-read, and the existence check below keeps the
                    // overlap from being stored twice.
                    maxMovsDateFromDevice = maxMovsDateFromDevice.AddDays(-5);

                    // The filter string uses the same cutoff, in a fixed year-first format, to
                    // narrow the device log before the rows are walked.
                    DataRow[] rows = dt.Select(String.Format("dwDate > '{0}'", maxMovsDateFromDevice.ToString("yyyy-MM-dd HH:mm:ss")));
                    // Each batch starts with SET DATEFORMAT ymd so SQL Server reads the yyyy-MM-dd
                    // text dates in year-month-day order whatever the server's language setting
                    // is.
                    string query = "SET DATEFORMAT ymd ";
                    
                    int cnt = 0;

                    foreach (DataRow row in rows)
                    {
                        // Each row is compared again against the cutoff after converting its
                        // dwDate, so only rows strictly newer than the cutoff are written.
                        if (Convert.ToDateTime(row["dwDate"]) > maxMovsDateFromDevice)
                        {
                            _acTrack.AccessLogger.Debug(String.Format("dwEnrollNumber: {0}, dwVerifyMode: {1}, dwInOUTMode: {2}, dwWorkCode: {3}, dwDate: {4}, doorID: {5}, tnaEvent: {6}, eventType: {7} ", row["dwEnrollNumber"].ToString(), row["dwVerifyMode"].ToString(), row["dwInOUTMode"].ToString(), row["dwWorkCode"].ToString(), Convert.ToDateTime(row["dwDate"]).ToString("yyyy-MM-dd HH:mm:ss.fff"), row["doorID"].ToString(), row["tnaEvent"].ToString(), row["eventType"].ToString()));
                            // Each row becomes an IF NOT EXISTS guard on all nine identifying
                            // columns followed by an INSERT, so re-imported rows are skipped. Text
                            // values pass through EscapeSqlLiteral, dates are formatted to match
                            // SET DATEFORMAT, and imported starts at 0.
                            query += String.Format("\r\nif not exists (select * from MovimentsFromDevice WHERE [idDevices] = '{0}' AND dwEnrollNumber = '{1}' AND dwVerifyMode = '{2}' AND dwInOUTMode = '{3}' AND dwWorkCode = '{4}' AND dwDate = '{5}' AND doorID = '{6}' AND tnaEvent = '{7}' AND eventType = '{8}')\r\nINSERT INTO [MovimentsFromDevice] (idDevices, dwEnrollNumber, dwVerifyMode, dwInOUTMode, dwWorkCode, dwDate, doorID, tnaEvent, eventType, imported, createdAt) \r\nVALUES ('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', '{9}', '{10}');\r\n", EscapeSqlLiteral(dc.IdDevice), EscapeSqlLiteral(row["dwEnrollNumber"]), EscapeSqlLiteral(row["dwVerifyMode"]), EscapeSqlLiteral(row["dwInOUTMode"]), EscapeSqlLiteral(row["dwWorkCode"]), Convert.ToDateTime(row["dwDate"]).ToString("yyyy-MM-dd HH:mm:ss"), EscapeSqlLiteral(row["doorID"]), EscapeSqlLiteral(row["tnaEvent"]), EscapeSqlLiteral(row["eventType"]), 0, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                            cnt++;
                            // Flushes every 100 rows: 250 new rows run two batches of 100 inside
                            // the loop, and the last 50 run after it. The return value of the
                            // in-loop batches is not checked.
                            if (cnt == 100)
                            {
                                movs.ExecuteQueries(query);
                                query = "SET DATEFORMAT ymd ";
                                cnt = 0;
                            }
                        }
                    }

                    // Runs the final partial batch; with no new rows it holds only the SET
                    // DATEFORMAT prefix. The device log is cleared only if this call returns zero
                    // or more and the connection is set to delete after import.
                    if (movs.ExecuteQueries(query) >= 0)
                    {
                        if (dc.DeleteMovimentsAfterImport)
                        {
                            dc.ClearLog(false, DateTime.Now, DateTime.Now);
                        }
                    }

                    // On success the caller gets the stored movements from the database (second
                    // argument true) instead of the raw device log.
                    dt = movs.GetMovimentsFromDevice(dc.IdDevice, true);
                }
                catch (Exception ex)
                {
                    _acTrack.AccessLogger.Error("", ex);
                }
                dc.StartRealTimeReads();
            }
            return dt;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted SQL string literal
        /// </summary>
        /// <param name="value">value to escape</param>
        /// <returns>escaped text</returns>
        private static string EscapeSqlLiteral(object value)
        {
            // Doubles every single quote so the value can sit inside a quoted SQL literal: a'b
            // becomes a''b.
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Get all users info from device
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <returns>datatable with all the users info</returns>
        public DataTable GetUsersOnDevice(string deviceID, int doorsInBio)
        {
            // Stays empty when the device is unknown or any step throws.
            DataTable users = new DataTable();
            try
            {
                if (_deviceList.ContainsKey(deviceID))
                {
                    DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];

                    AccessLogic.AccessDevices.Devices devs = new AccessLogic.AccessDevices.Devices();

                    // Each of the three biometric flags is looked up in its own try, so one
                    // failing lookup is logged and leaves only that flag false while the other two
                    // are still read.
                    bool getFingerPrints = false;

                    try
                    {
                        getFingerPrints = devs.IsGetFingerPrintsSet(devs.GetAllDevices(), deviceID);
                    }
                    catch (Exception ex)
                    {
                        _acTrack.AccessLogger.Error("error getFingerPrints: ", ex);
                    }

                    bool getFaces = false;

                    try
                    {
                        getFaces = devs.IsGetFacesSet(devs.GetAllDevices(), deviceID);
                    }
                    catch (Exception ex)
                    {
                        _acTrack.AccessLogger.Error("error getFace: ", ex);
                    }

                    bool getPalms = false;

                    try
                    {
                        getPalms = devs.IsGetPalmSet(devs.GetAllDevices(), deviceID);
                    }
                    catch (Exception ex)
                    {
                        _acTrack.AccessLogger.Error("error getPalm: ", ex);
                    }



                    // InBio 260 units (matched on TimeTrackDeviceType) are read per door with
                    // fingerprints only; every other device type gets all three flags.
                    if (dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.tmInBio260)
                    {
                        users = dc.GetAllUserInfoInbioDoors(getFingerPrints, doorsInBio);
                    }
                    else
                    {
                        _acTrack.AccessLogger.Debug("getFingerPrints: " + getFingerPrints + "; getFace: " + getFaces);
                        users = dc.GetAllUserInfo(getFingerPrints, getFaces, getPalms);
                    }
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("error GetUsersOnDevice: ", ex);
            }
            return users;
        }

        /// <summary>
        /// Change a device timezone
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <param name="timezone">timezone value</param>
        public bool ChangeDeviceTimezone(string deviceID, string timezone)
        {
            // dayZone is reset to the requested value for each user, so a per-employee lookup for
            // one user never carries over to the next.
            string dayZone = timezone;
            AccessLogic.AccessEntities.Employees emps = new AccessLogic.AccessEntities.Employees();
            bool result = true;
            if (!_deviceList.ContainsKey(deviceID))
                return false;

            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];

            // Lists the users on the device without fingerprints, faces or palms; only the enroll
            // numbers are needed.
            DataTable dt = dc.GetAllUserInfo(false, false, false);
            // A device with no users counts as success.
            if (dt == null || dt.Rows.Count < 1)
                return true;

            foreach (DataRow row in dt.Rows)
            {
                dayZone = timezone;
                int enrollnumber = Convert.ToInt32(row["dwEnrollNumber"]);
                // Enroll numbers that match no employee are skipped and do not affect the result.
                DataTable person = emps.GetEmployeeFromNumber(enrollnumber, false);
                if (person != null && person.Rows.Count > 0)
                {
                    string idEmployee = person.Rows[0]["idEmployees"].ToString();
                    // "0" and "-1" mean the employee's own stored timezone is used instead of the
                    // requested value; any other value is sent as given.
                    if (dayZone == "0" || dayZone == "-1")
                    {
                        DataTable timezonesEmp = emps.DB_GetEmployeeTimeZone(idEmployee);
                        if (timezonesEmp != null && timezonesEmp.Rows.Count > 0)
                        {
                            if (timezonesEmp.Rows[0]["idTimezones"] == null || timezonesEmp.Rows[0]["idTimezones"].ToString().Equals(""))
                            {
                                dayZone = person.Rows[0]["idEmployees"].ToString();
                            }
                            else
                            {
                                dayZone = timezonesEmp.Rows[0]["idTimezones"].ToString();
                            }
                        }
                    }

                    // The call is placed before && result, so the schedule is still sent for every
                    // remaining employee after a failure; one failure makes the overall result
                    // false.
                    result = SetUserScheduleInDevice(dayZone, idEmployee, deviceID) && result;
                }
            }
            return  result;
        }

        /// <summary>
        /// Change device parameters
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <param name="value">parameter value</param>
        public bool ChangeInbioDeviceParameters(string deviceID, string value)
        {
            // False for an unknown id or for a device whose DeviceType is not InBio 260; otherwise
            // the value is passed unchanged to the connection.
            if (!_deviceList.ContainsKey(deviceID))
                return false;

            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            if (dc.DeviceType != DeviceConnection.DevicesType.tmInBio260)
                return false;

            return dc.setInbioParameters(value);
        }

        /// <summary>
        /// Add device events
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <param name="value">events value</param>
        public bool AddInbioDeviceEvents(string deviceID, string value)
        {
            // Same guards as the parameter change: unknown id or non-InBio device returns false.
            if (!_deviceList.ContainsKey(deviceID))
                return false;

            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            if (dc.DeviceType != DeviceConnection.DevicesType.tmInBio260)
                return false;

            return dc.setInbioEvents(value);
        }

        /// <summary>
        /// Delete device events
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <param name="value">events value</param>
        public bool DeleteInbioDeviceEvents(string deviceID, string value)
        {
            // Same guards as adding events; the connection's own result is returned.
            if (!_deviceList.ContainsKey(deviceID))
                return false;

            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            if (dc.DeviceType != DeviceConnection.DevicesType.tmInBio260)
                return false;

            return dc.deleteInbioEvents(value);
        }
    
        /// <summary>
        /// Delete all administrators in one device
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <returns></returns>
        public bool DeleteAdmin(string deviceID)
        {
            if (!_deviceList.ContainsKey(deviceID))
                return false;

            bool result = false;
            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            // The device is disabled during the clear and re-enabled afterwards; exceptions are
            // caught, so re-enabling runs even after a failure.
            dc.EnableDevice(false);
            try
            {
                if (dc.ClearAdministrators())
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("error DeleteUsers: " + ex.Message, ex);
            }
            dc.EnableDevice(true);
            return result;
        }

        /// <summary>
        /// Delete a user in one device
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <returns></returns>
        public bool DeleteUsers(string deviceID, int number)
        {
            if (!_deviceList.ContainsKey(deviceID))
                return false;

            bool result = false;
            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            dc.EnableDevice(false);
            try
            {
                // After a successful delete the device data is refreshed before the device is
                // re-enabled; a failed delete returns false without refreshing.
                if (dc.DeleteEnrollData(number, 12))
                {
                    dc.RefreshData();
                    result = true;
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("error DeleteUsers: " + ex.Message, ex);
            }
            dc.EnableDevice(true);
            return result;
        }

        /// <summary>
        /// Start enroll
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <returns></returns>
        public byte[] StartEnroll(string deviceID)
        {
            if (!_deviceList.ContainsKey(deviceID))
                return null;

            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            try
            {
                // Returns whatever bytes the connection yields; an unknown device or an exception
                // gives null.
                return dc.StartEnrollWithReturn(-1, -1);
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("error StartEnroll: " + ex.Message, ex);
            }
            return null;
        }

        /// <summary>
        /// Read card
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <returns></returns>
        public string ReadCard(string deviceID)
        {
            // An unknown device returns null, but an exception returns an empty string, so callers
            // must handle both.
            if (!_deviceList.ContainsKey(deviceID))
                return null;

            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            try
            {
                return dc.ReadCardWithReturn();
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("error StartEnroll: " + ex.Message, ex);
            }
            return "";
        }

        /// <summary>
        /// Read system info
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <returns></returns>
        public string ReadSystemInfo(string deviceID)
        {
            // An unknown device and a failed read both return an empty string.
            if (!_deviceList.ContainsKey(deviceID))
                return "";

            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            try
            {
                return dc.ReadSystemInfo();
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("error StartEnroll: " + ex.Message, ex);
            }
            return "";
        }

        /// <summary>
        /// Read configuration
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <returns></returns>
        public string ReadConfig(string deviceID)
        {
            // Same fallback as ReadSystemInfo: an empty string for an unknown device or an
            // exception.
            if (!_deviceList.ContainsKey(deviceID))
                return "";

            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            try
            {
                return dc.ReadConfig();
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("error StartEnroll: " + ex.Message, ex);
            }
            return "";
        }

        /// <summary>
        /// Set system info
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <returns></returns>
        public bool SetSystemInfo(string deviceID, string parameters)
        {
            if (!_deviceList.ContainsKey(deviceID))
                return false;

            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            try
            {
                // Expects at least eight semicolon-separated fields: three booleans, four door
                // values and a depth sensitivity, e.g. "true;false;true;a;b;c;d;e". Fields beyond
                // the eighth are ignored.
                string[] arrayParams = parameters.Split(';');
                // Fewer than eight fields skips the device call and returns false.
                if (arrayParams.Length > 7)
                {
                    // A field that is not "true" or "false" makes Convert.ToBoolean throw; the
                    // exception is logged and the method returns false.
                    bool display = Convert.ToBoolean(arrayParams[0]);
                    bool dateDisplay = Convert.ToBoolean(arrayParams[1]);
                    bool voice = Convert.ToBoolean(arrayParams[2]);
                    string door1 = arrayParams[3];
                    string door2 = arrayParams[4];
                    string door3 = arrayParams[5];
                    string door4 = arrayParams[6];
                    string depthSens = arrayParams[7];
                    return dc.SetConfigurations(display, dateDisplay, voice, door1, door2, door3, door4, depthSens);
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("error SetSystemInfo: " + ex.Message, ex);
            }
            return false;
        }

        /// <summary>
        /// Check if device is connected
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <returns></returns>
        public bool IsDeviceConnected(string deviceID)
        {
            bool state = false;
            // A device id not in the list reports true and returns before the debug logging.
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
                // In Suprema mode 1 the state comes from the shared Suprema server checked by
                // device IP; with no server attached the state stays false.
                if (dc.SupremaMode == 1)
                {
                    if (dc._supremaServer != null)
                    {
                        state = dc._supremaServer.checkConnect(dc.Ip);
                    }
                }
                else
                {
                    state = dc.Connected;
                }
            }
            else
            {
                return true;
            }
            _acTrack.AccessLogger.Debug(deviceID + " -> " + state);
            // The state is written both to the log and to the console.
            Console.WriteLine("{0} -> {1}", deviceID, state);
            return state;
        }

        /// <summary>
        /// reset all users anti passback in AP devices
        /// </summary>
        /// <returns></returns>
        public bool ResetAntiPassBack()
        {
            AccessLogic.AccessEntities.Employees emp = new AccessLogic.AccessEntities.Employees();
            // The fixed id argument is passed as given to select the employees whose movements are
            // reset.
            DataTable dt = emp.GetAllEmployees("4a4ba34f-3395-4544-843c-db227dd9c1fb");

            AccessLogic.AccessEntities.EmployeeMoviments mov = null;

            DateTime now = DateTime.Now;

            AccessLogic.AccessDevices.Doors dr = new AccessLogic.AccessDevices.Doors();

            foreach (DataRow row in dt.Rows)
            {
                string oid = row["id"].ToString();

                // Each employee gets an access-granted exit movement stamped with the current time
                // and the note "Movimento reset", so every one is recorded as having left.
                mov = new AccessLogic.AccessEntities.EmployeeMoviments(oid, now.Day, now.Month, now.Year, now, Parameters.oidMovimentsTypeAccessGranted, "1b427d1e-48e0-43b4-b960-30020af78eaa", "", false, "Movimento reset", dr, Parameters.oidMovimentsDirectionExit, -1, false, true, -1, "-1");
                mov.AddMoveDB();
            }

            // Returns true whenever the loop completes; an exception from the lookups or AddMoveDB
            // propagates to the caller.
            return true;
        }

        public void importerInBioSchedule()
        {
            AccessLogic.AccessDevices.Devices devices = new AccessLogic.AccessDevices.Devices();
            DataTable dev = devices.GetAllEnableDevices();
            for (int i = 0; i < dev.Rows.Count; i++)
            {
                // Only enabled devices whose type column matches the ZK InBio type id, and that
                // also have a live InBio 260 connection, are visited.
                if (dev.Rows[i]["type"].ToString() == DeviceConnections.DeviceConnection.oidDevicesTypeZKInbio)
                {
                    string idDevice = dev.Rows[i]["idDevices"].ToString();
                    if (_deviceList.ContainsKey(idDevice))
                    {
                        DeviceConnection dc = (DeviceConnection)_deviceList[idDevice];
                        if (dc.DeviceType == DeviceConnection.DevicesType.tmInBio260)
                        {
                            DataTable dt = devices.GetUsersInDevice(idDevice);
                            if (dt == null)
                            {
                                // A null table from either lookup ends the whole method, so
                                // devices later in the list are not visited.
                                return;
                            }
                            DataTable dtv = devices.GetVisitorsInDevice(idDevice);
                            if (dtv == null)
                            {
                                return;
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Does nothing for non-InBio devices. Otherwise reads the employee's current schedule for
        /// this device and authorizes the user on the doors given by doorsInBio, using the
        /// timezone's number.
        /// </summary>
        public void ScheduleToInBio(DeviceConnection dev, string idEmployee, int enrollNumber, int doorsInBio)
        {
            try
            {
                if (dev.DeviceType == DeviceConnection.DevicesType.tmInBio260)
                {
                    AccessLogic.AccessEntities.AccessTimeZone ac = new AccessLogic.AccessEntities.AccessTimeZone();
                    AccessLogic.AccessEntities.Schedules sh = new AccessLogic.AccessEntities.Schedules();
                    // Schedules are looked up for the current moment, so the result depends on
                    // when this runs.
                    DataTable dtEmployees = sh.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(idEmployee, DateTime.Now, dev.IdDevice);
                    string tz = "-1";

                    try
                    {
                        // An empty schedule table makes Rows[0] throw; the warning is then logged
                        // with tz still "-1" and nothing is sent to the device.
                        tz = dtEmployees.Rows[0]["idTimeZones"].ToString();

                        // A doorsInBio of -1 or 0 skips authorization even when a timezone was
                        // found.
                        if (doorsInBio != -1 && doorsInBio != 0)
                        {
                            ac.LoadAccessTimeZone(tz);
                            dev.SetUserAuthorize(enrollNumber.ToString(), ac.NumberTimeZones.ToString(), doorsInBio);
                        }
                    }
                    catch (Exception ex)
                    {
                        _acTrack.AccessLogger.Warn("ScheduleToInBio: user " + enrollNumber + " not authorized, timezone " + tz, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("ScheduleToInBio " + ex);
            }
        }

        /// <summary>
        /// Set Visitors in Devices
        /// </summary>
        /// <param name="deviceID">device id</param>
        public bool SetVisitorDevice(string deviceID, int enrollNumber, bool hasPassword, bool hasCard, bool hasFingerPrint, bool hasFace, bool hasAccess, int previlege, int doorsInBio)
        {
            // Device id "0" is accepted as success without any work.
            if (deviceID == "0")
                return true;

            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];

                AccessLogic.AccessEntities.Visitors visitors = new AccessLogic.AccessEntities.Visitors();
                DataTable visitor = visitors.GetVisitorFromNumber(enrollNumber);

                // Expects the enroll number to match a visitor row; with no row, Rows[0] throws
                // and the exception reaches the caller.
                string idVisitor = visitor.Rows[0]["idVisitors"].ToString();


                // TimeStar devices only get the visitor-to-device link recorded in the database;
                // nothing is sent to the device itself.
                if (dc.DeviceType == DeviceConnection.DevicesType.TimeStar
                    || dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TimeStar)
                {
                    AccessLogic.AccessDevices.Devices d = new AccessLogic.AccessDevices.Devices();

                    if (!d.IsVisitorAlreadyInDevice(dc.IdDevice, idVisitor))
                    {
                        d.AddVisitorToDevice(idVisitor, dc.IdDevice);
                    }

                    return true;
                }

                string name = visitor.Rows[0]["name"].ToString();

                // Names longer than eight characters are cut, e.g. a 12-character name keeps its
                // first 8.
                if (name.Length > 8)
                    name = name.Substring(0, 8);

                int password = 0;
                try
                {
                    // A missing or non-numeric password leaves 0, which is sent as "0".
                    password = Convert.ToInt32(visitor.Rows[0]["password"]);
                }
                catch
                {
                }

                AccessLogic.AccessEntities.CardRequisition cr = new AccessLogic.AccessEntities.CardRequisition();
                uint card = 0;
                int adminLevel = 0;

                String idVisitorCardRequisition = visitor.Rows[0]["idVisitorCardRequisition"].ToString();

                // A card number is read only when the requisition id parses as a Guid, the
                // requisition has rows and hasCard is set; otherwise the card stays 0.
                if (idVisitorCardRequisition != "")
                {
                    Guid vReq;
                    bool resVReq = Guid.TryParse(idVisitorCardRequisition, out vReq);

                    if (resVReq)
                    {
                        DataTable dtcr = cr.GetVisitorCardRequisition(idVisitorCardRequisition);
                        if (dtcr != null && dtcr.Rows.Count > 0 && hasCard)
                        {
                            card = Convert.ToUInt32(dtcr.Rows[0]["cardNumber"]);
                        }
                    }
                }


                AccessLogic.AccessEntities.FingerPrints fp = new AccessLogic.AccessEntities.FingerPrints();
                DataTable dtfingerprints;
                dtfingerprints = fp.GetVisitorFingerPrint(idVisitor);
                // When fingerprints are not wanted or none were found, an empty table is passed to
                // the filter below instead.
                if (dtfingerprints == null || !hasFingerPrint)
                    dtfingerprints = new DataTable();

                DataTable dtFaces = new DataTable();
                bool success = false;

                success = dc.RefreshData();

                _acTrack.AccessLogger.Debug("send visitor: " + enrollNumber);

                // success now reflects SetUserInfo; the earlier RefreshData result is overwritten
                // and not used.
                success = dc.SetUserInfo(enrollNumber, name, password.ToString(), 0, hasAccess, card.ToString(), hasAccess, "");

                _acTrack.AccessLogger.Debug("sucessSetingUserInfo " + success);

                dc.RefreshData();

                AccessLogic.AccessDevices.Devices d1 = new AccessLogic.AccessDevices.Devices();

                // The visitor-to-device link is stored once; an existing link is left untouched.
                if (!d1.IsVisitorAlreadyInDevice(dc.IdDevice, idVisitor))
                {
                    d1.AddVisitorToDevice(idVisitor, dc.IdDevice);
                }


                // The filtered list is also used below for the C3x-family upload. Horus30 and
                // Tupan20 get the template bytes as well; the C3x family listed in the else-if
                // gets no per-template upload here; every other type gets the string template.
                // Data is refreshed after each entry.
                ArrayList al = fp.GetFilteredFingerPrintsList(dtfingerprints, dc.DeviceType, idVisitor);
                for (int i = 0; i < al.Count; i++)
                {
                    AccessLogic.AccessEntities.FingerPrints fp1 = (AccessLogic.AccessEntities.FingerPrints)al[i];
                    if (dc.DeviceType == DeviceConnection.DevicesType.Horus30
                        || dc.DeviceType == DeviceConnection.DevicesType.Tupan20)
                    {
                        dc.SetEnrollData(enrollNumber, fp1.Index, 0, fp1.TemplateStr, Convert.ToInt32(fp1.Password), fp1.TemplateBytes);
                    }
                    else if (dc.DeviceType != DeviceConnection.DevicesType.SerieC3x
                        && dc.DeviceType != DeviceConnection.DevicesType.Vista120
                        && dc.DeviceType != DeviceConnection.DevicesType.VistaVF4
                        && dc.DeviceType != DeviceConnection.DevicesType.C3x800
                        && dc.DeviceType != DeviceConnection.DevicesType.C3x800E
                        && dc.DeviceType != DeviceConnection.DevicesType.OqoC3x
                        && dc.DeviceType != DeviceConnection.DevicesType.V171
                        && dc.DeviceType != DeviceConnection.DevicesType.V110
                        && dc.DeviceType != DeviceConnection.DevicesType.V110CF
                        && dc.DeviceType != DeviceConnection.DevicesType.V30
                        && dc.DeviceType != DeviceConnection.DevicesType.Vista120NL)
                    {
                        dc.SetEnrollData(enrollNumber, fp1.Index, 0, fp1.TemplateStr, Convert.ToInt32(fp1.Password));
                    }
                    dc.RefreshData();
                }

                // Only the first entry of the built face list is sent, with its template length
                // taken from the string.
                if (hasFace)
                {
                    AccessLogic.AccessEntities.Faces fc = new AccessLogic.AccessEntities.Faces();
                    ArrayList alist = fc.BuildFaceList(enrollNumber.ToString(), dtFaces, AccessLogic.AccessDevices.Devices.DeviceType.VisitDarius);
                    if (alist.Count > 0)
                    {
                        dc.SetFace(dc.MachineNumber, enrollNumber, 50, ((AccessLogic.AccessEntities.Faces)alist[0]).TemplateStr, ((AccessLogic.AccessEntities.Faces)alist[0]).TemplateStr.Length);
                    }
                }

                // The C3x family and the listed Vista and V models receive the whole user, card
                // and all filtered fingerprints in one SetCompleteUserInfo call.
                if (dc.DeviceType == DeviceConnection.DevicesType.SerieC3x
                    || dc.DeviceType == DeviceConnection.DevicesType.Vista120
                    || dc.DeviceType == DeviceConnection.DevicesType.VistaVF4
                    || dc.DeviceType == DeviceConnection.DevicesType.C3x800
                    || dc.DeviceType == DeviceConnection.DevicesType.C3x800E
                    || dc.DeviceType == DeviceConnection.DevicesType.OqoC3x
                    || dc.DeviceType == DeviceConnection.DevicesType.V171
                    || dc.DeviceType == DeviceConnection.DevicesType.V110
                    || dc.DeviceType == DeviceConnection.DevicesType.V110CF
                    || dc.DeviceType == DeviceConnection.DevicesType.V30
                    || dc.DeviceType == DeviceConnection.DevicesType.Vista120NL)
                {
                    int fingerPrintByteSize = (int)VisitorsControl.DevicesFingerprintsIDs.kFingerprintIDAllFingersInOne;
                    int iPassword = -1;
                    try
                    {
                        // password is already an int, so iPassword takes its value and the -1
                        // default is always replaced.
                        iPassword = Convert.ToInt32(password);
                    }
                    catch
                    {
                    }

                    // Defaults to all user groups; it changes only when a matching timezone number
                    // other than 1 is found.
                    int timeZone = (int)VisitorsControl.UserGroup.AllUserGroups;
                    bool fcp = true;
                    // With the FCP setting missing or false, fcp stays true and the user is sent.
                    // With it true, the user is sent only if a current schedule exists for the
                    // visitor or, failing that, for the visitor's first group.
                    if (Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["FCP"]))
                    {
                        fcp = false;
                        AccessLogic.AccessEntities.Schedules sh = new AccessLogic.AccessEntities.Schedules();
                        // The visitor's own schedule for this device and time is checked first;
                        // the group schedule is only a fallback.
                        DataTable dtvisitor = sh.GetTimeZonesVisitorsSchedulesDate(idVisitor, deviceID, DateTime.Now);
                        if (dtvisitor != null && dtvisitor.Rows.Count > 0)
                        {
                            fcp = true;

                            AccessLogic.AccessEntities.AccessTimeZone ac = new AccessLogic.AccessEntities.AccessTimeZone();
                            ac.LoadAccessTimeZone(dtvisitor.Rows[0]["idTimeZones"].ToString());
                            if (ac.NumberTimeZones != 1)
                            {
                                timeZone = ac.NumberTimeZones;
                            }
                        }
                        else
                        {
                            // Only the first group returned for the visitor is checked.
                            AccessLogic.AccessEntities.Groups grp = new AccessLogic.AccessEntities.Groups();
                            DataTable dtg = grp.GetAllGroupsFromOneVisitor(idVisitor);
                            if (dtg != null && dtg.Rows.Count > 0)
                            {
                                string idGroup = dtg.Rows[0]["idGroups"].ToString();
                                dtvisitor = sh.GetTimeZonesGroupsSchedulesDate(idGroup, deviceID, DateTime.Now);
                                if (dtvisitor != null && dtvisitor.Rows.Count > 0)
                                {
                                    fcp = true;

                                    AccessLogic.AccessEntities.AccessTimeZone ac = new AccessLogic.AccessEntities.AccessTimeZone();
                                    ac.LoadAccessTimeZone(dtvisitor.Rows[0]["idTimeZones"].ToString());
                                    if (ac.NumberTimeZones != 1)
                                    {
                                        timeZone = ac.NumberTimeZones;
                                    }
                                }
                            }
                        }
                    }

                    // When fcp ends false the complete-info upload is skipped, and success keeps
                    // the SetUserInfo result.
                    if (fcp)
                    {
                        success = dc.SetCompleteUserInfo(enrollNumber, name, iPassword, hasAccess, previlege, card, al.Count, FingerprintsToBytes(al, fingerPrintByteSize), adminLevel, timeZone, new byte[0]);
                    }
                }


                // For non-TimeStar devices the result is that of the last device write,
                // SetCompleteUserInfo when it ran and otherwise SetUserInfo; an unknown device
                // returns false.
                if (success)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        #endregion
    }
}
