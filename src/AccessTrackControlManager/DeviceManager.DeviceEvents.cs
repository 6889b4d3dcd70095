/*
 * Event handlers of the DeviceManager partial class turn device callbacks into stored movements,
 * door openings, sirene playback and messages for connected TCP clients. Anviz tag lists, Anviz
 * and generic verify events, and Virdi logs resolve the device and the person, then pass the work
 * to ProcessNewMoviment. Suprema logs are handled here in full: the device is found by IP or
 * serial, the enroll number is matched to an employee or a visitor, movements are written with a
 * duplicate-time check, and the result is broadcast. The handlers share the class dictionaries
 * _deviceDigitalInputs, _devicesSirenes, _deviceList and _deviceReadedTagManag. Connect and
 * disconnect events only broadcast a device status message.
 */
using System;
using System.Collections;
using ThermalDotNet;
using SupremaServer;
using VirdiServer;
using KimaldiKeyboardManager;
using AccessLogic;
using DeviceConnections;
using NetworkServerComunication;
using System.Data;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using log4net;
using TCP_Messages;
using TCP_Messages.ServerToClientMessages;
namespace AccessTrackControlManager
{
    /// <summary>
    /// Defines the <see cref="DeviceManager" />
    /// </summary>
    public partial class DeviceManager
    {
        #region methods
        /// <summary>
        /// Get sensor number that plays the sirene (Readed from app.config)
        /// </summary>
        /// <returns>Sensor pin</returns>
        private int GetSireneSensor()
        {
            // int.Parse throws when the "sensorPlaySirene" key is missing (null) or is not
            // numeric, so any such case ends in the catch below.
            try
            {
                return int.Parse(System.Configuration.ConfigurationManager.AppSettings["sensorPlaySirene"]);
            }
            catch (Exception e)
            {
                _acTrack.AccessLogger.Error("Error getting sirene sensor!", e);
                // The fallback sensor number 2 is the same value that PrepareManualOpenning uses
                // as its default for sensor B.
                return 2;
            }
        }

        /// <summary>
        /// Plays the sirene when sensor B and the button sensor are active
        /// Used by Anviz (Sensor button, sensor a, sensor b)
        /// </summary>
        /// <param name="idDevice">String with device id</param>
        /// <param name="idCommonDevice">String with common device id</param>
        private void PrepareManualOpenning(String idDevice, String idCommonDevice)
        {
            // These defaults are overwritten by the configuration reads below, so they matter only
            // through the zero checks that restore them.
            int sensorButton = 4;
            int sensorA = 1;
            int sensorB = 2;

            // Convert.ToInt32 of a missing key (null) gives 0, which the check below replaces with
            // the default, so an unset SensorA becomes 1. A value of 0 written in the
            // configuration is treated the same as a missing one.
            sensorA = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["SensorA"]);
            if (sensorA == 0)
            {
                sensorA = 1;
            }
            sensorB = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["SensorB"]);
            if (sensorB == 0)
            {
                sensorB = 2;
            }

            // Same rule as the sensors above: an unset or zero SensorButton falls back to input 4.
            sensorButton = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["SensorButton"]);
            if (sensorButton == 0)
            {
                sensorButton = 4;
            }

            // _deviceDigitalInputs[idDevice] is indexed by the configured sensor numbers, and each
            // value is cast to int. Only sensor B and the button decide the outcome here, and both
            // must read 1 at the same time. Example with defaults: inputs 2 and 4 both at 1 start
            // the sirene.
            if (((int)_deviceDigitalInputs[idDevice][sensorB]) == 1 && ((int)_deviceDigitalInputs[idDevice][sensorButton]) == 1)
            {
                // One SirenePlayer is kept per idDevice in _devicesSirenes. It is built the first
                // time it is needed, using the connection stored under idCommonDevice in
                // _deviceList plus the relay and active time from SirenePlayer's static getters.
                // Later calls reuse the same player.
                if (!_devicesSirenes.ContainsKey(idDevice))
                {
                    DeviceConnection _device = (DeviceConnection)_deviceList[idCommonDevice];

                    SirenePlayer _sirene = new SirenePlayer(SirenePlayer.GetSireneRelay(), _device, SirenePlayer.GetSireneActiveTime(), idDevice, _acTrack.AccessLogger);
                    _devicesSirenes.Add(idDevice, _sirene);
                }

                SirenePlayer sp = _devicesSirenes[idDevice];
                // Play(true) is called on every event where both inputs are active, whether the
                // player was just created or already cached.
                sp.Play(true);
            }
        }

 

        /// <summary>
        /// Event triggered each new tag on cumulative list!
        /// handling tag on anviz devices
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">ActiveCumulativeListNewRecievedEventArgs</param>
        private void _device_onReceiveNewMembersCumulativeListActiveTag(object sender, ActiveCumulativeListNewRecievedEventArgs e)
        {
            _acTrack.AccessLogger.Debug(("entry on _device_onReceiveNewMembersCumulativeListActiveTag! count of tags : " + e.NewMembersCumulativeList.Count));
            // An empty list returns before any lookup, so no movement is processed and no tags are
            // queued for removal.
            if (e.NewMembersCumulativeList.Count == 0) return;

            //Gets the first tag
            string cardNum = GetFirstCardNumber(e.NewMembersCumulativeList);
            // The "-1" placeholder is never used in a lookup, because a failed conversion returns
            // from the handler first.
            string codCartao = "-1";

            _acTrack.AccessLogger.Debug("processing tag id : " + cardNum);

            // Stays null unless the device has a registered tag manager, checked after the
            // movement is processed.
            ReadedTagsManager readedTagsManager = null;
            // The same CardRequisition instance is filled by GetVisitorCardRequisition when the
            // card is not an employee's, and is then passed to ProcessNewMoviment.
            CardRequisition cardRequisition = new CardRequisition();


            //Converte o numero do cartao
            try
            {
                // A round trip through Int64 normalises the tag text, so "000123" becomes "123".
                // Text that is not numeric or does not fit in a long throws, and the handler logs
                // the error and returns without recording anything.
                codCartao = Convert.ToInt64(cardNum).ToString();
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error(("Error on _device_onReceiveNewMembersCumulativeListActiveTag - converting card number : " + cardNum + " to int!!"), ex);
                return;
            }



            // -1 means no match. Employees are searched first, and the visitor number replaces the
            // id only when no employee holds the card.
            int idEmployee = -1;
            Employees employees = new Employees();
            // Check if its employee.
            idEmployee = employees.GetEmployeeEnrollEmployeeByRfidCard(codCartao);

            // If not employee, verify if visitor
            if (idEmployee == -1)
            {
                cardRequisition.GetVisitorCardRequisition(codCartao, false);
                idEmployee = cardRequisition.VisitorNumber;
            }


            Doors doors = new Doors();

            _acTrack.AccessLogger.Debug("Going to process moviment");

            // The movement time is the server clock (DateTime.Now), not a device timestamp, and
            // the device IP is passed empty. Only the first card number is processed, even when
            // the list holds several tags.
            ProcessNewMoviment(0, idEmployee, e.IdDevice, string.Empty, DateTime.Now, e.NameDevice, 1, doors, false, cardRequisition, new Hashtable(), e.IdDevice, -1, -1, -1, "-1");

            // After processing, every tag key in the list is queued with AddTagToRemove, not only
            // the one that was processed. Devices with no ReadedTagsManager registered skip this
            // step.
            if (_deviceReadedTagManag.ContainsKey(e.IdDevice))
            {
                readedTagsManager = (ReadedTagsManager)_deviceReadedTagManag[e.IdDevice];
                foreach (string currentNewTag in e.NewMembersCumulativeList.Keys)
                {
                    readedTagsManager.AddTagToRemove(currentNewTag);
                    _acTrack.AccessLogger.Debug(("_device_onReceiveNewMembersCumulativeListActiveTag: " + currentNewTag + " equals " + cardNum));
                }
            }
        }

        /// <summary>
        /// Event triggered on receive log
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">LogEventArgs</param>
        private void _device_OnLogEvent(object sender, SupremaServer.LogEventArgs e)
        {
            _acTrack.AccessLogger.Debug("_device_OnLogEvent :  e.IP: " + e.IP + "; MovementDate:" + e.MovementDate + "; TnaEvent:" + e.TnaEvent + "; EnrollNumber:" + e.EnrollNumber);

            Devices device = new Devices();
            // The device is resolved by IP first. The serial number is used only when the IP
            // lookup returns null or no rows. If both fail, the else branch at the end only logs,
            // and nothing is stored or broadcast.
            DataTable dtDevice = device.GetDevicesByIp(e.IP); // search device by IP
            if (dtDevice == null || dtDevice.Rows.Count == 0)
            {
                //Search by serial number
                dtDevice = device.GetDevicesBySerialNumber(e.SerialNumber.ToString());
            }

            if (dtDevice != null && dtDevice.Rows.Count > 0)
            {
                // Only the first matching device row is used when several rows match.
                string idDevice = dtDevice.Rows[0]["idDevices"].ToString();
                string nameDevice = dtDevice.Rows[0]["name"].ToString();

                string nameEmployee = "";
                string tipoMovimento = "";
                // Both flags default to true. A missing column or a value that cannot be
                // converted, such as DBNull, is swallowed by the empty catch, and the default
                // stays.
                bool deviceIsAccess = true; // if is access device
                try
                {
                    deviceIsAccess = Convert.ToBoolean(dtDevice.Rows[0]["isAccessDevice"]);
                }
                catch { }
                bool deviceIsTime = true; // if is time device
                try
                {
                    deviceIsTime = Convert.ToBoolean(dtDevice.Rows[0]["isTimeDevice"]);
                }
                catch { }

                Employees employees = new Employees();
                // The enroll number is tried as an employee first and then as a visitor. If
                // neither matches, nameEmployee and tipoMovimento stay empty, but the online
                // movement is still broadcast for the resolved device.
                DataTable dtEmployee = employees.GetEmployeeFromNumber(e.EnrollNumber, false);
                if (dtEmployee != null && dtEmployee.Rows.Count > 0) // this is an employee
                {
                    nameEmployee = dtEmployee.Rows[0]["name"].ToString();


                    // The TnaEvent dispatch works as follows: 0 and 1 fix the direction. Any other
                    // value on a time-only device infers the direction from the day's last
                    // movement. Every remaining case takes the access-control path in the final
                    // else.
                    if (e.TnaEvent == 0) // Entry
                    {
                        // The movement and its log are built before the duplicate check, so
                        // AddMovimentsLogs runs even when the movement itself is later skipped as
                        // a duplicate.
                        EmployeeMoviments movEmp = new EmployeeMoviments(dtEmployee.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate, Parameters.oidMovimentsTypeEntryWork, idDevice, string.Empty, false, "Acesso Permitido", new Doors(), Parameters.oidMovimentsDirectionEntry, -1, true, false, false, -1, "-1");
                        movEmp.AddMovimentsLogs(dtEmployee.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevice, Parameters.oidDoors, Parameters.oidDoorMovimentTypeEntry);
                        // The duplicate window is the movement time plus or minus timeBetweenMovs
                        // seconds. For example, 60 and 10:00:00 give 09:59:00 to 10:01:00. Any
                        // movement of this employee inside that window prevents AddMoveDB.
                        DataTable dup = movEmp.GetEmployeeALLMovimentsFromintervalTime(dtEmployee.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));
                        if (dup == null || dup.Rows.Count == 0)
                        {
                            movEmp.AddMoveDB();
                            if (e.VerifyMethod == 109 || e.VerifyMethod == 111 || e.VerifyMethod == 120) // 109 = ec8 , 111 = slk, 120 = vein
                            {
                                // The 500 ms pause and the ReadCard call happen only when the
                                // movement was stored and the verify method is one of the three
                                // listed.
                                System.Threading.Thread.Sleep(500);
                                ReadCard(idDevice);
                            }
                        }
                        //verify type of justification for this particular moviment
                        tipoMovimento = "Entrada";
                    }
                    else if (e.TnaEvent == 1) // Exit
                    {
                        // This mirrors the entry branch with the exit movement type, the exit
                        // direction and the exit door type. tipoMovimento is set to "Saída" even
                        // when the movement was a duplicate.
                        EmployeeMoviments movEmp = new EmployeeMoviments(dtEmployee.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate, Parameters.oidMovimentsTypeExitWork, idDevice, string.Empty, false, "Acesso Permitido", new Doors(), Parameters.oidMovimentsDirectionExit, -1, true, false, false, -1, "-1");
                        movEmp.AddMovimentsLogs(dtEmployee.Rows[0]["idEmployees"].ToString(), e.MovementDate, 
                            e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevice, Parameters.oidDoors, Parameters.oidDoorMovimentTypeExit);
                        DataTable dup = movEmp.GetEmployeeALLMovimentsFromintervalTime(dtEmployee.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));
                        if (dup == null || dup.Rows.Count == 0)
                        {
                            movEmp.AddMoveDB();
                            if (e.VerifyMethod == 109 || e.VerifyMethod == 111 || e.VerifyMethod == 120) // 109 = ec8 , 111 = slk, 120 = vein
                            {
                                System.Threading.Thread.Sleep(500);
                                ReadCard(idDevice);
                            }
                        }
                        //verify type of justification for this particular moviment 
                        tipoMovimento = "Saída";
                    }
                    else if ((deviceIsTime && deviceIsAccess == false))
                    {
                        // get last employee moviment in the same day
                        string moveType = Parameters.oidMovimentsTypeEntryWork;
                        // Entry is the default. It applies when there is no earlier movement that
                        // day, or when the last movement's type is in neither list below.
                        string moveDirection = Parameters.oidMovimentsDirectionEntry;
                        string doorMoveType = Parameters.oidDoorMovimentTypeEntry;

                        //search last moviment
                        EmployeeMoviments empMovs = new EmployeeMoviments();
                        // The last movement of the same date is read, and its type in the
                        // Moviments table flips the direction. For example, if the last record is
                        // an entry after break, this punch becomes an exit work movement with exit
                        // direction and exit door type.
                        DataTable dtLastMove = empMovs.GetLastEmployeeMovimentsOfDate(dtEmployee.Rows[0]["idEmployees"].ToString(), 1, e.MovementDate);
                        if (dtLastMove != null && dtLastMove.Rows.Count > 0)
                        {
                            //verify if the last one is entry or exit
                            string lastMoveID = dtLastMove.Rows[0]["idMoviments"].ToString();
                            Moviments mov = new Moviments();
                            DataTable dtMove = mov.GetMoviment(lastMoveID);
                            if (dtMove != null && dtMove.Rows.Count > 0)
                            {
                                string lastMoveType = dtMove.Rows[0]["movimentType"].ToString();
                                if (lastMoveType == Parameters.oidMovimentsTypeEntryWork || lastMoveType == Parameters.oidMovimentsTypeEntryAfterBreak || lastMoveType == Parameters.oidMovimentsTypeEntryExtraHours)
                                {
                                    moveType = Parameters.oidMovimentsTypeExitWork;
                                    moveDirection = Parameters.oidMovimentsDirectionExit;
                                    doorMoveType = Parameters.oidDoorMovimentTypeExit;
                                }
                                else if (lastMoveType == Parameters.oidMovimentsTypeExitExtraHours || lastMoveType == Parameters.oidMovimentsTypeExitForBreak || lastMoveType == Parameters.oidMovimentsTypeExitWork)
                                {
                                    moveType = Parameters.oidMovimentsTypeEntryWork;
                                    moveDirection = Parameters.oidMovimentsDirectionEntry;
                                    doorMoveType = Parameters.oidDoorMovimentTypeEntry;
                                }
                            }
                        }
                        ////insert movement
                        _acTrack.AccessLogger.Debug("HasEmployeeAccess : Param.timeBetweenMovs: " + _acTrack.Param.timeBetweenMovs);
                        // Here the duplicate check runs before the movement is built, so the log
                        // is written only when the movement is also stored. This differs from the
                        // TnaEvent 0 and 1 branches.
                        DataTable dup = empMovs.GetEmployeeALLMovimentsFromintervalTime(dtEmployee.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));
                        if (dup == null || dup.Rows.Count == 0)
                        {
                            EmployeeMoviments movEmp = new EmployeeMoviments(dtEmployee.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate, moveType, idDevice, string.Empty, false, "Acesso Permitido", new Doors(), moveDirection, -1, true, false, false, -1, "-1");
                            movEmp.AddMovimentsLogs(dtEmployee.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevice, Parameters.oidDoors, doorMoveType);
                            movEmp.AddMoveDB();
                            if (e.VerifyMethod == 109 || e.VerifyMethod == 111 || e.VerifyMethod == 120) // 109 = ec8 , 111 = slk, 120 = vein
                            {
                                System.Threading.Thread.Sleep(500);
                                ReadCard(idDevice);
                            }

                            // The online display shows "Entrada" even when an exit was inferred.
                            // When the punch is a duplicate, tipoMovimento stays empty.
                            tipoMovimento = "Entrada"; // show entry on online movs
                        }
                    }
                    else
                    {
                        // Access path: the default is granted. The three listed verify methods
                        // start as denied and set hasExceptedAccess, and the schedule check below
                        // can then open the door and switch the result back to granted.
                        bool hasExceptedAccess = false;
                        string typeAccess = Parameters.oidMovimentsTypeAccessGranted;
                        tipoMovimento = "Acesso Permitido";
                        if (e.VerifyMethod == 109 || e.VerifyMethod == 111 || e.VerifyMethod == 120) // device close on entry 
                        {
                            hasExceptedAccess = true;
                            tipoMovimento = "Acesso Negado";
                            typeAccess = Parameters.oidMovimentsTypeAccessDenied;

                            _acTrack.AccessLogger.Debug("Denied access: Check if device is right.");
                            //Verificar se o device onde deu entrada é o device certo e se não for acionar a porta
                            Schedules schedules = new Schedules();

                            // Schedules are looked up for this employee, this device and the
                            // current server time. Only the first row's time zone is loaded.
                            DataTable dtEmpsSchedules = schedules.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(dtEmployee.Rows[0]["idEmployees"].ToString(), DateTime.Now, idDevice);


                            if (dtEmpsSchedules != null && dtEmpsSchedules.Rows.Count > 0)
                            {


                                AccessTimeZone accTimeZone = new AccessTimeZone();
                                accTimeZone.LoadAccessTimeZone(dtEmpsSchedules.Rows[0]["idTimeZones"].ToString());

                                // Get Employees schedules dictionary
                                Hashtable empSchedulesCollection = accTimeZone.ConvertSchedulesCollection();


                                // Initialize day of week from now
                                DayOfWeek nowDayOfWeek = DateTime.Now.DayOfWeek;
                                // The time zone's day map is scanned for the entry matching
                                // today's DayOfWeek. Days without blocks are never matched, so
                                // access stays denied.
                                foreach (DayOfWeek currentDayFromSchedules in empSchedulesCollection.Keys) // Iterate through all the possible day of week
                                {

                                    if (nowDayOfWeek == currentDayFromSchedules) // Verify if day of week from now is the day of week on devices employee schedule
                                    {

                                        DayScheduleBlockCollection deviceDayOfWeekBlocks = (DayScheduleBlockCollection)empSchedulesCollection[currentDayFromSchedules];
                                        DayScheduleBlock auxSDB = new DayScheduleBlock();
                                        // Each block is rebuilt on today's date from its start and
                                        // stop hour and minute, and the current time must lie
                                        // strictly between them. For example, with a block from
                                        // 08:00 to 12:00, 10:30 opens the door, but exactly
                                        // 08:00:00 does not. GrantAccessDevice is called once for
                                        // each matching block.
                                        for (int i = 0; i < deviceDayOfWeekBlocks.Count; i++)
                                        {
                                            // Populate each day schedule block (start of day schedule and finish of day schedule) from device DayScheduleBlockCollection
                                            auxSDB = deviceDayOfWeekBlocks[i];
                                            DateTime compareStartSBTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, auxSDB.StartHour.Hour, auxSDB.StartHour.Minute, 0);
                                            DateTime compareFinishSBTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, auxSDB.StopHour.Hour, auxSDB.StopHour.Minute, 0);

                                            //if now time is between start and stop time if device day of schedule block
                                            if (DateTime.Now > compareStartSBTime && DateTime.Now < compareFinishSBTime)
                                            {
                                                _acTrack.AccessLogger.Debug("Device wrong, employee has schedule, open door");
                                                GrantAccessDevice(idDevice, 0);
                                                tipoMovimento = "Acesso Permitido";
                                                typeAccess = Parameters.oidMovimentsTypeAccessGranted;
                                            }
                                            else
                                            {
                                                _acTrack.AccessLogger.Debug("Device right, employee does not have schedule");

                                            }

                                        }

                                    }
                                }
                            }

                        }
                        // hasExceptedAccess is not reset when the schedule granted access. On a
                        // time device, the record therefore becomes a work entry labelled
                        // "Entrada", and typeAccess is not stored. All other cases fall to the
                        // else branch, which stores typeAccess and tipoMovimento.
                        if (hasExceptedAccess && deviceIsTime)
                        {
                            // get last employee moviment in the same day
                            string moveType = Parameters.oidMovimentsTypeEntryWork;
                            string moveDirection = Parameters.oidMovimentsDirectionEntry;
                            string doorMoveType = Parameters.oidDoorMovimentTypeEntry;

                            EmployeeMoviments movEmp = new EmployeeMoviments(dtEmployee.Rows[0]["idEmployees"].ToString(), 
                                e.MovementDate.Day, e.MovementDate.Month, 
                                e.MovementDate.Year, e.MovementDate, 
                                moveType, 
                                idDevice, string.Empty, false, 
                                "Entrada", new Doors(), 
                                moveDirection, -1, true, false, false, -1, "-1");
                            movEmp.AddMovimentsLogs(dtEmployee.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevice, Parameters.oidDoors, Parameters.oidDoorMovimentTypeEntry);
                            DataTable dup = movEmp.GetEmployeeALLMovimentsFromintervalTime(dtEmployee.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));
                            if (dup == null || dup.Rows.Count == 0)
                            {
                                // ReadCard needs no verify method check here, because
                                // hasExceptedAccess is true only for the three listed methods.
                                movEmp.AddMoveDB();
                                System.Threading.Thread.Sleep(500);
                                ReadCard(idDevice);
                            }
                            //verify type of justification for this particular moviment 
                            tipoMovimento = "Entrada";

                        }
                        else
                        {
                            //Adicionar o movimento de acesso negado, pois nao existe cadastro
                            EmployeeMoviments movEmp = new EmployeeMoviments(dtEmployee.Rows[0]["idEmployees"].ToString(), 
                                e.MovementDate.Day, e.MovementDate.Month, 
                                e.MovementDate.Year, e.MovementDate, typeAccess,
                                idDevice, string.Empty, false, tipoMovimento, 
                                new Doors(), Parameters.oidMovimentsDirectionEntry, -1, false, true, true, -1, "-1");
                            // The access record and its log are written on every event, with no
                            // duplicate time check. The boolean flags passed here differ from
                            // those used for work movements.
                            movEmp.AddMovimentsLogs(dtEmployee.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevice, Parameters.oidDoors, Parameters.oidDoorMovimentTypeEntry);
                            movEmp.AddMoveDB();
                        }
                    }
                }
                else // Verify if is a visitor
                {
                    // The visitor path repeats the employee access check but has no time-device
                    // branch. Its movement is always written with AddMoveDB(false), with no
                    // duplicate window.
                    Visitors visitors = new Visitors();
                    DataTable dtVisitors = visitors.GetVisitorFromNumber(e.EnrollNumber);
                    if (dtVisitors != null && dtVisitors.Rows.Count > 0)
                    {
                        string typeAccess = Parameters.oidMovimentsTypeAccessGranted;
                        // Outside these verify methods, tipoMovimento stays empty, and the visitor
                        // record is stored with the granted type.
                        if (e.VerifyMethod == 109 || e.VerifyMethod == 111 || e.VerifyMethod == 120) // device close on entry
                        {
                            tipoMovimento = "Acesso Negado";
                            typeAccess = Parameters.oidMovimentsTypeAccessDenied;
                            _acTrack.AccessLogger.Debug("Denied access: Check if device is right.");
                            //Verificar se o device onde deu entrada é o device certo e se não for acionar a porta
                            Schedules schedules = new Schedules();

                            // Get Visitor schedules dictionary
                            DataTable dtVisitorSchedules = schedules.GetTimeZonesVisitorsSchedulesDate(dtVisitors.Rows[0]["idVisitors"].ToString(), idDevice, DateTime.Now);

                            if (dtVisitorSchedules != null && dtVisitorSchedules.Rows.Count > 0)
                            {
                                // Get Employees schedules dictionary
                                AccessTimeZone accTimeZone = new AccessTimeZone();
                                accTimeZone.LoadAccessTimeZone(dtVisitorSchedules.Rows[0]["idTimeZones"].ToString());
                                Hashtable visitorSchedulesCollection = accTimeZone.ConvertSchedulesCollection();


                                // Initialize day of week fro now
                                DayOfWeek nowDayOfWeek = DateTime.Now.DayOfWeek;
                                // The same day match and strict block comparison as the employee
                                // case decide whether GrantAccessDevice opens the door for the
                                // visitor.
                                foreach (DayOfWeek currentDayFromSchedules in visitorSchedulesCollection.Keys) // Iterate through all the possible day of week
                                {

                                    if (nowDayOfWeek == currentDayFromSchedules) // Verify if day of week from now is the day of week on devices employee schedule
                                    {

                                        DayScheduleBlockCollection deviceDayOfWeekBlocks = (DayScheduleBlockCollection)visitorSchedulesCollection[currentDayFromSchedules];
                                        DayScheduleBlock auxSDB = new DayScheduleBlock();
                                        for (int i = 0; i < deviceDayOfWeekBlocks.Count; i++)
                                        {
                                            // Populate each day schedule block (start of day schedule and finish of day schedule) from device DayScheduleBlockCollection
                                            auxSDB = deviceDayOfWeekBlocks[i];
                                            DateTime compareStartSBTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, auxSDB.StartHour.Hour, auxSDB.StartHour.Minute, 0);
                                            DateTime compareFinishSBTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, auxSDB.StopHour.Hour, auxSDB.StopHour.Minute, 0);

                                            //if now time is between start and stop time if device day of schedule block
                                            if (DateTime.Now > compareStartSBTime && DateTime.Now < compareFinishSBTime)
                                            {
                                                _acTrack.AccessLogger.Debug("Device wrong, visitor has schedule, open door");
                                                GrantAccessDevice(idDevice, 0);
                                                tipoMovimento = "Acesso Permitido";
                                                typeAccess = Parameters.oidMovimentsTypeAccessGranted;

                                            }
                                            else
                                            {
                                                _acTrack.AccessLogger.Debug("Device right, visitor does not have schedule");

                                            }

                                        }

                                    }
                                }
                            }

                        }

                        //verify type of justification for this particular moviment                                                
                        VisitorMoviments movVis = new VisitorMoviments(dtVisitors.Rows[0]["idVisitors"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate, typeAccess, idDevice, string.Empty, false, tipoMovimento, new Doors(), Parameters.oidMovimentsDirectionEntry, "");
                        movVis.AddMovimentsVisitorLogs(dtVisitors.Rows[0]["idVisitors"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevice, Parameters.oidDoors, Parameters.oidDoorMovimentTypeEntry, "");
                        movVis.AddMoveDB(false);
                    }
                }

                // Send message to all connected clients with the new online moviment
                OnlineMoviments_SC onlineMoviment = new OnlineMoviments_SC(e.MovementDate.ToString("yyyy-MM-dd HH:mm:ss"), e.EnrollNumber.ToString(), nameEmployee, tipoMovimento, nameDevice, "", "", "", "", "");
                // Every resolved device event produces a broadcast, even when the enroll number
                // matched no one. The date is formatted from the device's movement time as
                // "yyyy-MM-dd HH:mm:ss".
                this.broadcastTCPMessage(onlineMoviment.GetByteListFromObject());
            }
            else
            {
                // An unresolved device is only logged. No movement is stored and no client is
                // notified.
                _acTrack.AccessLogger.Debug("_device_OnLogEvent, moviment ignored, device not found, ip: " + e.IP + ", serialNumber: " + e.SerialNumber);
            }
        }

        /// <summary>
        /// Event triggered on verify the user
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">DeviceConnVerifyEventArgs</param>
        private void _device_OnVerifyUser(object sender, DeviceConnVerifyEventArgs e)
        {
            _acTrack.AccessLogger.Debug("_device_OnVerifyUser event received, EnrollNumber: " + e.EnrollNumber + "; IdDevice: " + e.IdDevice);
            Doors d = new Doors();

            int doorID = -1;
            // A DoorID of "-1" keeps doorID at -1. A non-numeric value also stays -1, because the
            // empty catch swallows the conversion error.
            if (e.DoorID != "-1")
            {
                try
                {
                    doorID = Convert.ToInt32(e.DoorID);
                }
                catch
                {

                }
            }
            int tnaEvent = e.TnaEvent;
            // Unlike the Anviz and Virdi handlers, this handler passes the event's own attendance
            // state, IP, verify method, TNA event, event type and work code straight through.
            ProcessNewMoviment(e.AttState, e.EnrollNumber, e.IdDevice, e.IpAddressDevice, e.MovementDate, e.NameDevice, e.VerifyMethod, d, false, new CardRequisition(), new Hashtable(), e.IdDevice, doorID, tnaEvent, e.EventType, e.WorkCode);
        }


        /// <summary>
        /// Event triggered on verify the user
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">DeviceConnVerifyEventArgs</param>
        private void _device_OnVerifyUserAnviz(object sender, DeviceConnVerifyEventArgs e)
        {
            _acTrack.AccessLogger.Debug("_device_OnVerifyUser event received, EnrollNumber: " + e.EnrollNumber + "; IdDevice: " + e.IdDevice);
            Doors d = new Doors();
            Devices dev = new Devices();
            // The Anviz id is mapped to the local device row. When no row is found, the empty id,
            // name and IP strings are still passed to ProcessNewMoviment.
            DataTable dtDevice = dev.GetDevicesByIdAnviz(e.IdDevice);
            string idDevice = "";
            string deviceName = "";
            string deviceIp = "";

            if (!(dtDevice == null || dtDevice.Rows.Count <= 0))
            {
                idDevice = dtDevice.Rows[0]["idDevices"].ToString();
                deviceName = dtDevice.Rows[0]["name"].ToString();
                deviceIp = dtDevice.Rows[0]["ipAddress"].ToString();
            }


            // The verify method is fixed at 0 and the door at 1. The TNA event and event type are
            // passed as -1, and the work code as "-1".
            ProcessNewMoviment(e.AttState, e.EnrollNumber, idDevice, deviceIp, e.MovementDate, deviceName, 0, d, false,
                new CardRequisition(), new Hashtable(), idDevice, 1, -1, -1, "-1");
        }

        /// <summary>
        /// Event triggered on receive log (Virdi)
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">LogEventArgs</param>
        private void _device_OnLogEventVirdi(object sender, VirdiServer.LogEventArgs e)
        {
            _acTrack.AccessLogger.Debug("_device_OnLogEventVirdi event received, EnrollNumber: " + e.UserID + "; IdDevice: " + e.TerminalID);
            Doors d = new Doors();
            Devices dev = new Devices();
            // The Virdi TerminalID is matched against the device number. As with Anviz, a missing
            // row leaves the id, name and IP empty, but the movement is still processed.
            DataTable dtDevice = dev.GetDevicesByNumber(e.TerminalID.ToString());
            string idDevice = "";
            string deviceName = "";
            string deviceIp = "";

            if (!(dtDevice == null || dtDevice.Rows.Count <= 0))
            {
                idDevice = dtDevice.Rows[0]["idDevices"].ToString();
                deviceName = dtDevice.Rows[0]["name"].ToString();
                deviceIp = dtDevice.Rows[0]["ipAddress"].ToString();
            }

            // The attendance state is always 0 for Virdi. The movement date arrives in the event
            // and is converted with Convert.ToDateTime before it is passed on.
            ProcessNewMoviment(0, e.UserID, idDevice, deviceIp, Convert.ToDateTime(e.MovementDate), deviceName, 0, d, false,
                new CardRequisition(), new Hashtable(), idDevice, 1, -1, -1, "-1");
        }




        /// <summary>
        /// Event triggered on dsconnect device
        /// Send the TCP messagem to inform
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="deviceID">String with device id</param>
        private void _device_OnDisconnect(object sender, string deviceID)
        {
            // The disconnect event is broadcast to every connected client with status false, using
            // deviceID exactly as received and without any device lookup.
            StatusDevice_SC triggerUpdateDevStatus = new StatusDevice_SC(deviceID, false);
            this.broadcastTCPMessage(triggerUpdateDevStatus.GetByteListFromObject());
        }

        /// <summary>
        /// Event triggered on connect device
        /// Send the TCP messagem to inform
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="deviceID">String with device id</param>
        private void _device_OnConnect(object sender, string deviceID)
        {
            // The connect event mirrors the disconnect handler but reports status true.
            StatusDevice_SC triggerUpdateDevStatus = new StatusDevice_SC(deviceID, true);
            this.broadcastTCPMessage(triggerUpdateDevStatus.GetByteListFromObject());
        }


        #endregion
    }
}
