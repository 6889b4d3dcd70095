/*
 * Decides what happens when a device reports a moviment and records it. ProcessNewMoviment and
 * ProcessExternalMoviment fetch the device from _deviceList and its default LCD text from the
 * keyboard managers. They then take an employee, visitor or ticket path, and each finishes by
 * broadcasting one OnlineMoviments_SC message and rewriting the device LCD. The RegisterProcessed
 * methods run the checks (duplicate logs, parking-lot occupancy, access rules), drive the door
 * relay through GrantAccess or DenyAccess when asked, and fill the message through an out
 * parameter. Visitor processing shares one throttle timestamp across all calls, and employee
 * processing can change parking-lot occupancy and gate open times, while small helpers read
 * appSettings keys and fall back to defaults on bad values.
 */
using System;
using AccessLogic;
using System.Collections;
using AccessLogic.AccessEntities;
using log4net.Config;
using System.IO;
using log4net;
using AccessLogic.AccessDevices;
using AccessLogic.AccessCore;
using DeviceConnections;
using KimaldiKeyboardManager;
using PanelDeviceConnection;
using System.Data;
using System.Threading;
using System.Configuration;
namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        #region processMoviments

        /// <summary>
        /// Process a new moviment having to find out if it is from an employee or a visitor
        /// </summary>
        /// <param name="attState">AttState - Attendance state of the event</param>
        /// <param name="enrollNumber">Moviment Registo Number</param>
        /// <param name="idDevice">Device Id</param>
        /// <param name="ipAdress">Device IP Adress</param>
        /// <param name="movimentDate">Moviment Date</param>
        /// <param name="deviceName">Name of the Device</param>
        /// <param name="verifyMethod">Verify Method</param>
        /// <param name="accessDoor">Door Where the Access is Provided</param>
        /// <param name="accessDoneByDoor">Says if the Access was Provided by the Door</param>
        /// <param name="cardReq"> Card Number</param>
        /// <param name="digitalInput">digitalInput for visitor sire</param>
        /// <param name="commonIdDevice"> commonId to easier manage Keyboard manager***</param>
        private void ProcessNewMoviment(int attState, int enrollNumber, string idDevice, string ipAdress,
                                        DateTime movimentDate, string deviceName, int verifyMethod,
                                        Doors accessDoor, bool accessDoneByDoor, CardRequisition cardReq,
                                        Hashtable digitalInput, string commonIdDevice, int doorID, int tnaEvent, int eventType, string workCode)
        {
            // Logs the number exactly as the device sent it, before any INEM conversion, so with
            // the converter on this log line can show a different number from the one used for
            // lookups and the broadcast.
            _acTrack.AccessLogger.Debug("device_OnVerifyUser - " + deviceName + ": " + enrollNumber.ToString() + "|" + movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));
            // Starts as an empty message; the branches below replace it, but when a Register
            // method returns early or catches an error the replacement is again an empty message,
            // and that empty message is still broadcast at the end.
            TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();
            Employees objEmp = new Employees();
            Visitors objVis = new Visitors();
            // Looked up by commonIdDevice, not idDevice; the entry must exist, because a missing
            // key gives null from the Hashtable and the later WriteToLCD and DenyAccess calls on
            // it would then throw.
            DeviceConnection deviceFromList = (DeviceConnection)_deviceList[commonIdDevice];

            // Visitor status is fixed here from the unconverted device number, before the INEM
            // conversion below may replace enrollNumber, and this flag chooses every employee or
            // visitor branch that follows.
            Boolean isVisitor = objVis.IsVisitor(enrollNumber);
            Boolean isDigInput1ON = false;

            SirenePlayer sirenePlay = new SirenePlayer();

            //Get InemNumber
            if (_acTrack.Param.InemConverter && !objVis.IsVisitor(enrollNumber))
            {
                // Only non-visitors are converted; from this point the -1 check, the employee
                // load, the register calls and the broadcast all use the converted number.
                enrollNumber = CommonMethods.ConvertDeviceToInemNumber(enrollNumber);
            }

            // Employee data is loaded for every read, visitors included; the visitor branches pass
            // objVis and never use objEmp.
            objEmp.LoadEmployeeData(enrollNumber);

            // Stays empty when no keyboard manager is registered for commonIdDevice, so the final
            // WriteToLCD then writes an empty string to the display.
            String defaultMsgLCD = String.Empty;

            // The null test comes first so a device manager without any keyboard managers skips
            // the ContainsKey lookup.
            if (_devicesKeyManagers != null && _devicesKeyManagers.ContainsKey(commonIdDevice))
            {

                defaultMsgLCD = ((KeyboardManager)_devicesKeyManagers[commonIdDevice]).DefaultLCDMessage;
            }

            // check if user meets schedules rules
            bool mustCheckAccessSchedules = true;

            // The -1 case is tested after the optional conversion, so it checks the converted
            // number; it denies at once on the deny relay, registers nothing, and broadcasts an
            // "Anónimo" access-denied message tagged with the vigilancia info string.
            if (enrollNumber == -1) // isVigilancia
            {
                _acTrack.AccessLogger.Warn("HasEmployeeAccess : Employee nr -1 dont exist! ");
                _acTrack.Devs.DenyAccess(idDevice, deviceFromList, accessDoor.RelayDenyNumber);
                // ThermalDotNet25 devices supply their own door name; all other devices use the
                // name configured on accessDoor.
                if (deviceFromList.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ThermalDotNet25)
                {
                    string gettedDoorName = "";
                    try
                    {
                        // A failure only logs a warning and leaves the door name empty, so the
                        // denied message is still built and broadcast.
                        gettedDoorName = deviceFromList.getDoorName();
                    }
                    catch (Exception ex)
                    {
                        _acTrack.AccessLogger.Warn("HasEmployeeAccess : First - objDevice.getDoorName() Error! " + ex.Message);
                    }
                    message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                                                                         enrollNumber.ToString(),
                                                                                         "Anónimo",
                                                                                         Parameters.oidMovimentsTypeAccessDenied,
                                                                                         deviceName,
                                                                                         gettedDoorName,
                                                                                         Moviments.GetMovimentDirectionStr(accessDoor.DoorMovimentType),
                                                                                         Moviments.GetMovInfoString(Moviments.MovInfoString.vigilancia),
                                                                                         Parameters.oidMovimentsTypeAccessDenied.ToString(),
                                                                                         accessDoor.IdDoor);
                }
                else
                {
                    // Send a Denied Message
                    message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                                                                         enrollNumber.ToString(),
                                                                                         "Anónimo",
                                                                                         Parameters.oidMovimentsTypeAccessDenied,
                                                                                         deviceName,
                                                                                         accessDoor.DoorName,
                                                                                         Moviments.GetMovimentDirectionStr(accessDoor.DoorMovimentType),
                                                                                         Moviments.GetMovInfoString(Moviments.MovInfoString.vigilancia),
                                                                                         Parameters.oidMovimentsTypeAccessDenied.ToString(),
                                                                                         accessDoor.IdDoor);
                }
                // Restores the keyboard manager's default text on the first LCD position, or
                // blanks the display when no manager exists.
                deviceFromList.WriteToLCD(0, 0, defaultMsgLCD);
                broadcastTCPMessage(message.GetByteListFromObject());
            }
            else
            {
                _acTrack.AccessLogger.Debug("User exists!");
                // Branches on the device table's setting: when the device must not process
                // moviments, the non-ANVIZ calls below pass mustOpenCloseDoor false, so access is
                // still evaluated and the message built, but the door relay is left alone.
                if (!Devices.MustDeviceProcessMoviments(_acTrack.Devs.DtDevices, idDevice))
                {
                    _acTrack.AccessLogger.Debug("Devices.MustDeviceProcessMoviments: ");
                    // ANVIZ devices go through the plain Register methods, which return no
                    // message, so the broadcast message is assembled here from objEmp.EmpMoviments
                    // or objVis.VisitorMovs after the call.
                    if (deviceFromList.DeviceType == DeviceConnection.DevicesType.ANVIZ_COMMON || deviceFromList.DeviceType == DeviceConnection.DevicesType.ANVIZ_COMMON_MASTER)
                    {
                        if (isVisitor == false)
                        {
                            RegisterEmployeeMoviment(objEmp, enrollNumber, movimentDate, idDevice, accessDoor, verifyMethod);
                            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                                                                                 enrollNumber.ToString(),
                                                                                                 objEmp.Name,
                                                                                                 Moviments.GetMovimentTypeStr(objEmp.EmpMoviments.MovimentType),
                                                                                                 deviceName,
                                                                                                 accessDoor.DoorName,
                                                                                                 Moviments.GetMovimentDirectionStr(objEmp.EmpMoviments.MovimentsDirectionType),
                                                                                                 objEmp.EmpMoviments.InfoString,
                                                                                                 objEmp.EmpMoviments.MovimentType.ToString(),
                                                                                                 accessDoor.IdDoor);
                        }
                        else
                        {
                            // cardReq must be non-null on this path because its CardNumber is read
                            // directly.
                            RegisterVisitorMoviment(objVis, movimentDate, enrollNumber, idDevice, accessDoor, verifyMethod, cardReq.CardNumber);
                            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                                                                                 enrollNumber.ToString(),
                                                                                                 objVis.Name,
                                                                                                 Moviments.GetMovimentTypeStr(objVis.VisitorMovs.MovimentType),
                                                                                                 deviceName,
                                                                                                 accessDoor.DoorName,
                                                                                                 Moviments.GetMovimentDirectionStr(objVis.VisitorMovs.MovimentsDirectionType),
                                                                                                 objVis.VisitorMovs.InfoString,
                                                                                                 objVis.VisitorMovs.MovimentType.ToString(),
                                                                                                 accessDoor.IdDoor);
                        }
                    }
                    else
                    {
                        // Non-ANVIZ devices still run the full processed checks, only without
                        // driving the door.
                        if (isVisitor == false)
                        {
                            // mustOpenCloseDoor false skips both the relay and the parking
                            // occupancy counting, while the duplicate check, parking limits,
                            // HasEmployeeAccess, gate timestamp and sirene attempt still run; a
                            // fresh SirenePlayer is passed each time.
                            RegisterProcessedEmployeeMoviment(out message, enrollNumber, movimentDate, idDevice, verifyMethod, accessDoor, accessDoneByDoor, objEmp, deviceFromList, deviceName, false, mustCheckAccessSchedules, commonIdDevice, false, new SirenePlayer(), doorID, tnaEvent, eventType, attState, workCode);
                        }
                        else
                        {
                            // The visitor call here is also subject to the shared 3-second visitor
                            // throttle, so a second visitor read soon after the last accepted one
                            // yields an empty message.
                            RegisterProcessedVisitorMoviment(out message, objVis, cardReq, enrollNumber, movimentDate, idDevice, verifyMethod, accessDoor, accessDoneByDoor, deviceName, deviceFromList, false, mustCheckAccessSchedules, commonIdDevice, false, new SirenePlayer());
                        }
                    }
                }
                else
                {
                    _acTrack.AccessLogger.Debug("MustDeviceProcessMoviments: else");
                    // Normal path for devices that process moviments: both register calls receive
                    // mustOpenCloseDoor true and the shared sirenePlay created above.
                    if (isVisitor == false)
                    {
                        _acTrack.AccessLogger.Debug("is employee");
                        // isDigInput1ON is still false at this point, so playSirene is passed as
                        // false; the door is granted or denied from the employee access decision.
                        RegisterProcessedEmployeeMoviment(out message, enrollNumber, movimentDate, idDevice, verifyMethod, accessDoor, accessDoneByDoor, objEmp, deviceFromList, deviceName, true, mustCheckAccessSchedules, commonIdDevice, isDigInput1ON, sirenePlay, doorID, tnaEvent, eventType, attState, workCode);
                    }
                    else
                    {
                        _acTrack.AccessLogger.Debug("is visitor");
                        RegisterProcessedVisitorMoviment(out message, objVis, cardReq, enrollNumber, movimentDate, idDevice, verifyMethod, accessDoor, accessDoneByDoor, deviceName, deviceFromList, true, mustCheckAccessSchedules, commonIdDevice, isDigInput1ON, sirenePlay);
                    }
                }

                // Door sounds depend only on accessDoneByDoor, so they play whether access was
                // granted or denied, and only after the register call has finished.
                if (accessDoneByDoor)
                {
                    _acTrack.AccessLogger.Debug("accessDoneByDoor");
                    bool playSounds = false;

                    try
                    {
                        // A missing key gives null, which Convert.ToBoolean turns into false; text
                        // other than a boolean throws, is caught, and leaves sounds off.
                        playSounds = Convert.ToBoolean(ConfigurationManager.AppSettings["playSounds"]);
                    }
                    catch
                    {
                        _acTrack.AccessLogger.Error("Error getting from appSettings playSounds parameter");
                    }

                    if (playSounds)
                    {
                        //load sounds for the door
                        Sounds sounds = new Sounds();
                        // The sound plays only when LoadDoorSound reports that the door has one,
                        // and it is taken from the folder GetSoundDirectory returns.
                        if (sounds.LoadDoorSound(accessDoor.IdDoor))
                        {
                            SoundManager soundManager = new SoundManager(sounds);
                            soundManager.PlaySound(GetSoundDirectory());
                        }
                    }
                }
                          

                // Broadcast runs even after an early return in the register call, in which case
                // clients receive the empty default message.
                broadcastTCPMessage(message.GetByteListFromObject());
                // The LCD is reset after the broadcast, returning the display to its default text
                // for the next read.
                deviceFromList.WriteToLCD(0, 0, defaultMsgLCD);
            }
        }

        /// <summary>
        /// Process an external ticket moviment
        /// </summary>
        /// <param name="validTicket"> Says if the ticket is a valid one </param>
        /// <param name="ticketNumber"> Ticket Number</param>
        /// <param name="idDevice">Device Id</param>
        /// <param name="ipAdress">Device IP Adress</param>
        /// <param name="movimentDate">Moviment Date</param>
        /// <param name="deviceName">Name of the Device</param>
        /// <param name="verifyMethod">Verify Method</param>
        /// <param name="accessDoor">Door Where the Access is Provided</param>
        /// <param name="accessDoneByDoor">Says if the Access was Provided by the Door</param>
        /// <param name="cardReq"> Card Number</param>
        /// <param name="digitalInput">digitalInput for visitor sire</param>
        /// <param name="commonIdDevice"> commonId to easier manage Keyboard manager***</param>
        private void ProcessExternalMoviment(Boolean validTicket, string ticketNumber, string idDevice, string ipAdress,
                                                DateTime movimentDate, string deviceName, int verifyMethod,
                                                Doors accessDoor, bool accessDoneByDoor, CardRequisition cardReq,
                                                Hashtable digitalInput, string commonIdDevice)
        {
            // The ticket path loads no visitor record: objVis below is created fresh and never
            // loaded, so the message's name and moviment fields carry whatever a new Visitors
            // holds.
            _acTrack.AccessLogger.Debug("External - " + deviceName + ": " + ticketNumber + "|" + movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));
            TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();
            Visitors objVis = new Visitors();
            DeviceConnection deviceFromList = (DeviceConnection)_deviceList[commonIdDevice];

            // Stays false, so the ticket path never asks the register call to play the sirene
            // through this flag.
            Boolean isDigInput1ON = false;
            SirenePlayer sirenePlay = new SirenePlayer();

            String defaultMsgLCD = String.Empty;

            if (_devicesKeyManagers != null && _devicesKeyManagers.ContainsKey(commonIdDevice))
            {

                defaultMsgLCD = ((KeyboardManager)_devicesKeyManagers[commonIdDevice]).DefaultLCDMessage;
            }

            // check if user meets schedules rules
            bool mustCheckEmployeeSchedules = true;
            // Always drives the door (mustOpenCloseDoor true); validTicket becomes the starting
            // grant decision, and only the parking capacity test inside can reverse it.
            RegisterProcessedExternalTicketMoviment(out message, objVis, cardReq, validTicket, ticketNumber, movimentDate, idDevice, verifyMethod, accessDoor, accessDoneByDoor, deviceName, deviceFromList, true, mustCheckEmployeeSchedules, commonIdDevice, isDigInput1ON, sirenePlay);

            // Same sound rule as for ordinary moviments: played whenever the access was done by
            // the door, regardless of the grant decision.
            if (accessDoneByDoor)
            {
                bool playSounds = false;

                try
                {
                    playSounds = Convert.ToBoolean(ConfigurationManager.AppSettings["playSounds"]);
                }
                catch
                {
                    _acTrack.AccessLogger.Error("Error getting from appSettings playSounds parameter");
                }

                if (playSounds)
                {
                    //load sounds for the door
                    Sounds sounds = new Sounds();
                    if (sounds.LoadDoorSound(accessDoor.IdDoor))
                    {
                        SoundManager soundManager = new SoundManager(sounds);
                        soundManager.PlaySound(GetSoundDirectory());
                    }
                }
            }

            // Sent after the door has already been granted or denied, so clients see the result
            // after the relay was driven.
            broadcastTCPMessage(message.GetByteListFromObject());
            deviceFromList.WriteToLCD(0, 0, defaultMsgLCD);
        }

        /// <summary>
        /// Returns the configured sound folder; a missing key makes AppSettings return null and
        /// ToString throw, which lands in the catch and falls back to the process's current
        /// directory.
        /// </summary>
        private string GetSoundDirectory()
        {
            try
            {
                return ConfigurationManager.AppSettings["soundsFolderDirectory"].ToString();
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("Error getting sound directory!!! returning System.IO.Directory.GetCurrentDirectory() : " + Directory.GetCurrentDirectory(), ex);
                return Directory.GetCurrentDirectory();
            }
        }

        /// <summary>
        /// Reads the checkSensorDoors flag: a missing key reads as false through Convert.ToBoolean,
        /// and unparsable text is logged and also returns false.
        /// </summary>
        private Boolean CheckSensorDoors()
        {
            try
            {
                return Convert.ToBoolean(ConfigurationManager.AppSettings["checkSensorDoors"]);
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("Error getting check sensor doors! returning false", ex);
                return false;
            }
        }

        /// <summary>
        /// Set Current Door Move Type
        /// </summary>
        /// <param name="idDevice"> Device id</param>
        /// <param name="doorMovType">Moviment Type Id</param>
        private void SetCurrentMovType(string idDevice, Doors.DoorMovType doorMovType)
        {
            try
            {

                // Only devices already present in the map are updated; an unknown idDevice is
                // logged as a warning and no entry is added for it.
                if (_currentMovimentDevice.ContainsKey(idDevice))
                {
                    _currentMovimentDevice[idDevice] = doorMovType;
                }
                else
                {
                    _acTrack.AccessLogger.Warn("Set current mov type : _currentMovimentDevice[idDevice] dont contain idDevice : " + idDevice);
                }
            }
            catch (Exception exc)
            {
                // Any error is logged and swallowed, so callers never see a failure from setting
                // the moviment type.
                _acTrack.AccessLogger.Error("Error setting current mov Type!!", exc);
            }
        }

        /// <summary>
        /// Decides a ticket read with no duplicate check, no throttle and no access rules:
        /// accessGranted starts as the ticket's validity, the parking test may clear it, then the
        /// door is driven when asked and the message is built.
        /// </summary>
        private void RegisterProcessedExternalTicketMoviment(out TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message,
                                                                    Visitors objVis, CardRequisition cardReq, bool accessGranted, string ticketNumber, DateTime movimentDate, string idDevice, int verifyMethod,
                                                                    Doors accessDoor, bool accessDoneByDoor, string deviceName, DeviceConnection objDevice, bool mustOpenCloseDoor,
                                                                    bool mustCheckAccessSchedules, string commonIdDevice, bool playSirene, SirenePlayer sirenePlay)
        {
            // Attaches the card requisition to the visitor object whose fields later fill the
            // message.
            objVis.CardReq = cardReq;
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();
            VisitorMoviments objVisMoviment = new VisitorMoviments();
            #region ParkingLots

            // Runs the capacity test only for devices marked in the device table as parking-lot
            // controllers.
            if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice))
            {
                ParkingLots objPark = new ParkingLots();
                objPark.LoadParkingLotsDataByDevice(idDevice);

                // Denies only when occupancy already exceeds capacity: with MaxCapacity 50 an
                // occupancy of 50 still passes and 51 is refused; ticket reads never change
                // occupancy.
                if (objPark.ActualOcupation > objPark.MaxCapacity)
                {
                    _acTrack.AccessLogger.Debug("Parking Lot actual ocupation " + objPark.ActualOcupation + " > " + objPark.MaxCapacity);
                    accessGranted = false;
                }
            }
            #endregion

            // With mustOpenCloseDoor false nothing is sent to the relay, yet the message is still
            // built below.
            if (mustOpenCloseDoor)
            {
                if (accessGranted)
                {
                    // Opens the door's relay with the device's manual-closing setting from the
                    // device table; a denial instead uses the separate RelayDenyNumber.
                    _acTrack.Devs.GrantAccess(idDevice, objDevice, accessDoor.RelayNumber, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDevice), -1);
                }
                else
                {
                    _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                }

            }

            // Built whether or not the door was driven; the ticket number takes the place of the
            // enroll number in the message.
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                ticketNumber,
                objVis.Name,
                Moviments.GetMovimentTypeStr(objVis.VisitorMovs.MovimentType),
                deviceName,
                accessDoor.DoorName,
                Moviments.GetMovimentDirectionStr(objVis.VisitorMovs.MovimentsDirectionType),
                objVis.VisitorMovs.InfoString,
                objVis.VisitorMovs.MovimentType.ToString(),
                accessDoor.IdDoor);
        }

        /// <summary>
        /// Handles a visitor read in order: throttle, duplicate check, parking capacity test,
        /// visitor access rules, possible sirene on a parking exit, then grant or deny when
        /// mustOpenCloseDoor is set, and finally the message.
        /// </summary>
        private void RegisterProcessedVisitorMoviment(out TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message,
                                                    Visitors objVis, CardRequisition cardReq, int enrollNumber, DateTime movimentDate, string idDevice, int verifyMethod,
                                                    Doors accessDoor, bool accessDoneByDoor, string deviceName, DeviceConnection objDevice, bool mustOpenCloseDoor,
                                                    bool mustCheckAccessSchedules, string commonIdDevice, bool playSirene, SirenePlayer sirenePlay)
        {
            // The out parameter must be assigned before the early returns below, which is why an
            // empty message is set first.
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();

            // One throttle shared by all devices through _lastVisitorProcess: a visitor read less
            // than 3 seconds after the last accepted one is dropped. With the last accepted read
            // at t=0 s, a read at t=2 s is ignored, while one at t=3 s passes because the
            // comparison is strict.
            if (DateTime.Now < _lastVisitorProcess.AddSeconds(3))
            {
                _acTrack.AccessLogger.Debug("Ignore moviment");
                return;
            }
            // Stamped before the duplicate check, so a read later rejected as a duplicate still
            // restarts the 3-second window.
            _lastVisitorProcess = DateTime.Now;

            _acTrack.AccessLogger.Debug("RegisterProcessedVisitorMoviment");
            objVis.CardReq = cardReq;
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();

            VisitorMoviments visitorMov = new VisitorMoviments();

            // A moviment with the same visitor number and date already in the log is skipped with
            // no door action and an empty message.
            if (visitorMov.IsDuplicatedMovementLog(enrollNumber, movimentDate))
            {
                _acTrack.AccessLogger.Warn("Visitor nr : " + enrollNumber.ToString() + " Moviment ignored ! moviment date : " + movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));
                return;
            }

            bool accessGranted = true;

            #region ParkingLots

            // Same strict test as for tickets: an occupancy equal to capacity still lets the
            // visitor through, and visitor reads never change occupancy.
            if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice))
            {
                ParkingLots objPark = new ParkingLots();
                objPark.LoadParkingLotsDataByDevice(idDevice);

                if (objPark.ActualOcupation > objPark.MaxCapacity)
                {
                    _acTrack.AccessLogger.Debug("Parking Lot actual ocupation " + objPark.ActualOcupation + " > " + objPark.MaxCapacity);
                    accessGranted = false;
                }
            }
            #endregion

            // check if employee exists / has rules to get access / decrement counter if we have master card and its rule is counter and is a Get Access rule
            if (accessGranted)
            {
                _acTrack.AccessLogger.Debug("accessGranted");
                // The visitor rules receive the card number attached above, the holiday,
                // card-balance, tolerance and antipassback parameters, and whether access was done
                // by the door; a parking denial skips this call entirely.
                accessGranted = objVis.HasVisitorAccess(enrollNumber, idDevice, movimentDate, verifyMethod, accessDoor, _acTrack.Param.AllowAccessOnHolidays, accessDoneByDoor, _acTrack.Param.CardBalanceControl, _acTrack.Param.ToleranceEntry, _acTrack.Param.ToleranceOut, mustCheckAccessSchedules, objVis.CardReq.CardNumber, _acTrack.Param.IsAntiPassback);
            }

            // Play sirene
            if (accessDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeExit && _acTrack.Param.ParkingLotManager && Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice) && accessGranted)
            {
                // Tried only on an exit door of a parking-lot controller, with the parking lot
                // manager enabled and access granted; the digital inputs are looked up by
                // idDevice, not by commonIdDevice.
                TryPlaySirene(idDevice, _deviceDigitalInputs[idDevice]);
            }

            // With mustOpenCloseDoor false the relay is left alone, but the access rules above
            // have already been evaluated.
            if (mustOpenCloseDoor)
            {
                if (accessGranted)
                {
                    // With times at 1 the loop opens the door once, and the sleep is never reached
                    // because it only runs for i above 0; for n opens there would be n-1 waits.
                    int times = 1;
                    int iSleepSeconds = 5;
                    try
                    {
                        // Seconds between repeated opens, default 5; a missing key or a
                        // non-integer value is logged at debug level and keeps 5.
                        iSleepSeconds = int.Parse(ConfigurationManager.AppSettings["MultipleOpensTimeToSleep"]);
                    }
                    catch
                    {
                        _acTrack.AccessLogger.Debug("Field MultipleOpensTimeToSleep missing in configuration file or invalid");
                    }
                    // Converted to milliseconds for Thread.Sleep, so the default 5 becomes 5000.
                    iSleepSeconds = iSleepSeconds * 1000;
                    for (int i = 0; i < times; i++)
                    {
                        if (i != 0)
                        {
                            System.Threading.Thread.Sleep(iSleepSeconds);
                        }
                        // Each open uses the door's relay and the manual-closing flag from the
                        // device table.
                        _acTrack.Devs.GrantAccess(idDevice, objDevice, accessDoor.RelayNumber, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDevice), -1);
                    }
                }
                else
                {
                    // A denial drives the door's deny relay once, with no repeat.
                    _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                }

            }

            // Built from objVis.VisitorMovs after the access rules, whether or not the door was
            // driven.
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                enrollNumber.ToString(),
                    objVis.Name,
                    Moviments.GetMovimentTypeStr(objVis.VisitorMovs.MovimentType),
                    deviceName,
                    accessDoor.DoorName,
                    Moviments.GetMovimentDirectionStr(objVis.VisitorMovs.MovimentsDirectionType),
                    objVis.VisitorMovs.InfoString,
                    objVis.VisitorMovs.MovimentType.ToString(),
                    accessDoor.IdDoor);


        }

        /// <summary>
        /// Register Employee Moviment and Open the Door if authorized
        /// </summary>
        private void RegisterProcessedEmployeeMoviment(out TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message,
                                                        int enrollNumber, DateTime movimentDate, string idDevice, int verifyMethod,
                                                        Doors accessDoor, bool accessDoneByDoor, Employees objEmp, DeviceConnection objDevice, string deviceName,
                                                        bool mustOpenCloseDoor, bool mustCheckAccessSchedules, string commonIdDevice, bool playSirene, SirenePlayer sirenePlay,
                                                        int doorID, int tnaEvent, int eventType, int attState, string workCode)
        {
            // The whole body sits in one try block: any exception is logged and leaves message as
            // the empty object set just below, which the caller still broadcasts.
            _acTrack.AccessLogger.Debug("RegisterProcessedEmployeeMoviment");
            EmployeeMoviments empMov = new EmployeeMoviments();
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();
            try
            {

                // An already logged moviment with the same employee number and date returns before
                // any parking, access, gate or door step runs.
                if (empMov.IsDuplicatedMovimentLog(enrollNumber, movimentDate))
                {
                    _acTrack.AccessLogger.Warn("Employee nr : " + enrollNumber.ToString() + " Moviment ignored ! moviment date : " + movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));
                    return;
                }

                bool accessGranted = true;


                ParkingLots objPark = new ParkingLots();

                // parkingLotOK never denies by itself; it is passed to HasEmployeeAccess, which
                // makes the final decision.
                bool parkingLotOK = true;
                #region ParkingLots

                if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice))
                {
                    objPark.LoadParkingLotsDataByDevice(idDevice);
                    // Group "02" is exempt from both occupancy limits below and from the occupancy
                    // counting after a grant; the code's own comments mark it as the visitor
                    // group.
                    string empGroupID = objEmp.GetEmployeeGroupFromNumber(enrollNumber);

                    // The limits are tested only when the lot tied to the in/out sequence sensors
                    // loads successfully, and this objPark is also the object counted up or down
                    // after a grant.
                    if (objPark.LoadParkingLotsData(_in_Out_Sequence.PLotSensors.IdParkingLots)) // load Sensor park lot data..
                    {
                        // Unlike the ticket and visitor paths, an entry is refused at equality:
                        // with MaxCapacity 50 and occupancy 50 an entry fails, and an exit fails
                        // when occupancy is 0.
                        if ((objPark.ActualOcupation == objPark.MaxCapacity && accessDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeEntry) &&
                            empGroupID != "02") // Isn't visitor
                        {
                            _acTrack.AccessLogger.Debug("Parking Lot actual ocupation " + objPark.ActualOcupation + " ==" + objPark.MaxCapacity);
                            parkingLotOK = false;
                        }
                        if (objPark.ActualOcupation == 0 && accessDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeExit &&
                            empGroupID != "02") // Isn't visitor
                        {
                            _acTrack.AccessLogger.Debug("Parking Lot actual ocupation " + objPark.ActualOcupation + " == 0");
                            parkingLotOK = false;
                        }
                    }
                }

                #endregion

                // check if employee exists / has rules to get access / is allowed on holidays and is in antipassback
                if (accessGranted)
                {
                    // The employee rules also see the holiday, vacation and absence allowances,
                    // the tolerances, the door flag and the device event fields, and fold the
                    // parking result into the single decision.
                    accessGranted = objEmp.HasEmployeeAccess(enrollNumber, idDevice, movimentDate, verifyMethod,
                                                             accessDoor, _acTrack.Param.AllowAccessOnHolidays,
                                                             _acTrack.Param.AllowAccessOnVacations,
                                                             _acTrack.Param.AllowAccessOnAbsences,
                                                             accessDoneByDoor, _acTrack.Param.ToleranceEntry,
                                                             _acTrack.Param.ToleranceOut, mustCheckAccessSchedules,
                                                             parkingLotOK,
                                                             doorID, tnaEvent, eventType, attState, workCode);

                    if (accessGranted)
                    {
                        // Stamps the gate's last open time with the server clock rather than
                        // movimentDate, only for the first gate row of the device, and even when
                        // the door will not be driven.
                        Gates objGates = new Gates();
                        DataTable gatesInf = objGates.GetGatesDetailsByDevice(idDevice);
                        if (gatesInf != null && gatesInf.Rows.Count > 0)
                        {
                            objGates.UpdateGatesLastOpen(gatesInf.Rows[0]["idGates"].ToString(), DateTime.Now);
                        }
                    }

                }

                // Play sirene
                if (accessDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeExit && _acTrack.Param.ParkingLotManager && Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice) && accessGranted)
                {
                    // Same sirene rule as for visitors: parking-lot exit, manager enabled,
                    // controller device and access granted.
                    TryPlaySirene(idDevice, _deviceDigitalInputs[idDevice]);
                }

                // open or close the door only if the schema is active && the device is not a relogio
                if (mustOpenCloseDoor && objDevice.TimeTrackDeviceType != DeviceConnection.TimeTrackDevicesType.ThermalDotNet25)
                {
                    // Reached only when mustOpenCloseDoor is true and the device is not a
                    // ThermalDotNet25; otherwise no relay action and no occupancy change happen
                    // even after a grant.
                    if (accessGranted)
                    {
                        if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice))
                        {
                            string empGroupID = objEmp.GetEmployeeGroupFromNumber(enrollNumber);
                            // Update Parking Lot Actual Ocupation
                            if (accessDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeEntry && accessGranted == true && empGroupID != "02")// Isn't visitor
                            {
                                // Occupancy changes only after a granted open: entry counts up,
                                // exit counts down, then UpdateActualOcupation stores the count
                                // and a ParkingLotCount_SC message sends lot id, capacity and new
                                // count to clients.
                                objPark.IncrementActualOcupation();
                                objPark.UpdateActualOcupation();
                                // Update Parking Lot Count counter in the display
                                TCP_Messages.ServerToClientMessages.ParkingLotCount_SC parkLotCountMsg = new TCP_Messages.ServerToClientMessages.ParkingLotCount_SC(objPark.IdParkingLots, objPark.MaxCapacity, objPark.ActualOcupation);
                                broadcastTCPMessage(parkLotCountMsg.GetByteListFromObject());
                            }
                            else if (accessDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeExit && accessGranted == true && empGroupID != "02")// Isn't visitor
                            {
                                // The exit case mirrors the entry case, so a granted exit by group
                                // "02" leaves occupancy unchanged.
                                objPark.DecrementActualOcupation();
                                objPark.UpdateActualOcupation();
                                // Update Parking Lot Count counter in the display
                                TCP_Messages.ServerToClientMessages.ParkingLotCount_SC parkLotCountMsg = new TCP_Messages.ServerToClientMessages.ParkingLotCount_SC(objPark.IdParkingLots, objPark.MaxCapacity, objPark.ActualOcupation);
                                broadcastTCPMessage(parkLotCountMsg.GetByteListFromObject());
                            }
                        }

                        _acTrack.AccessLogger.Debug("Employee nr : " + enrollNumber.ToString() + " Access GRANTED ");
                        // The grant is logged before GrantAccess is called, so this log line does
                        // not confirm that the relay acted.
                        _acTrack.Devs.GrantAccess(idDevice, objDevice, accessDoor.RelayNumber, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDevice), -1);
                    }
                    else
                    {
                        _acTrack.AccessLogger.Debug("Employee nr : " + enrollNumber.ToString() + " Access DENIED ");
                        // A denial uses the door's deny relay and changes no parking occupancy.
                        _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                    }
                }
                // Built from objEmp.EmpMoviments after the access check, whether or not the door
                // was driven.
                message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(
                        movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                        enrollNumber.ToString(),
                        objEmp.Name,
                        Moviments.GetMovimentTypeStr(objEmp.EmpMoviments.MovimentType),
                        deviceName,
                        accessDoor.DoorName,
                        Moviments.GetMovimentDirectionStr(objEmp.EmpMoviments.MovimentsDirectionType),
                        objEmp.EmpMoviments.InfoString,
                        objEmp.EmpMoviments.MovimentType.ToString(),
                        accessDoor.IdDoor);
            }
            catch (Exception exc)
            {
                // Errors end processing here with the empty message, so a failure in any earlier
                // step is visible only in the log.
                _acTrack.AccessLogger.Error("Error RegisterProcessedEmployeeMoviment: " + exc.Message, exc);
            }
        }
        #endregion
    }
}
