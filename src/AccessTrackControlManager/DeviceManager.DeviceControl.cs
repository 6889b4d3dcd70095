/*
 * Handles device-side work for the partial DeviceManager: recording visitor and employee door
 * movements, connecting and disconnecting devices, pushing clock, access windows, schedules and
 * user records to terminals, and opening relays. The two Register methods load the person, test
 * the device schedule, choose granted or denied, write a log row, and then build and save a
 * movement record. Device operations fetch a DeviceConnection from _deviceList or from
 * _acTrack.Devs.AllDevices and mostly require Connected before calling it. Schedule and user
 * uploads disable the device, write, and re-enable it, and for a fixed set of terminal types call
 * InitSDK first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Data;

using log4net;
using AccessLogic;
using AccessLogic.AccessEntities;
using AccessLogic.AccessDevices;
using AccessLogic.AccessCore;

using DeviceConnections;
using TCP_Messages.ServerToClientMessages;

using AccessTrackControlManager.VisitorsManager;


namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {

        /// <summary>
        /// Records one visitor passage at accessDoor and decides its movement type. A visitor that
        /// loads gets a granted or denied movement, which is logged and saved. An unknown
        /// enrollNumber only gets a granted, not-identified movement assigned to VisitorMovs, with
        /// no log row and no AddMoveDB call in that branch.
        /// </summary>
        private void RegisterVisitorMoviment(Visitors objVisitor,DateTime date,int enrollNumber,string idDevice,Doors accessDoor,int verifyMethod,string cardNumber)
        {
            // Starts with an empty movement object so the AddMovimentsVisitorLogs call below has
            // an instance to run on; it is replaced once the decision is made.
            objVisitor.VisitorMovs = new VisitorMoviments();

            // Granted defaults; the loaded-visitor branch reassigns both before they are used.
            String movType = Parameters.oidMovimentsTypeAccessGranted;
            String movName = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGranted);

            if (objVisitor.LoadVisitorData(enrollNumber))
            {

                // IsMovementInSchedule receives the schedule by ref and may hand back another
                // instance; the returned one is what GetStringHourInterval reads for the granted
                // text.
                DevicesSchedules schedule = new DevicesSchedules();
                bool isInSchedule = schedule.IsMovementInSchedule(idDevice, date, ref schedule);

                // Granting needs both the visitor's AllowAcess flag and a matching device
                // schedule. Example: an allowed visitor arriving outside the schedule falls to the
                // else branch, becomes AccessDenied, and, since AllowAcess is true, gets the
                // out-of-schedule text.
                if (objVisitor.AllowAcess && isInSchedule)
                {
                    movType = Parameters.oidMovimentsTypeAccessGranted;
                    // The granted text has the matching schedule's hour interval appended to the
                    // base message.
                    movName = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGrantedInShedule) + schedule.GetStringHourInterval();
                }
                else
                {
                    movType = Parameters.oidMovimentsTypeAccessDenied;
                    // A visitor without AllowAcess is reported as not allowed even when the time
                    // is inside the schedule; the out-of-schedule reason is only used when the
                    // flag is true.
                    if (!objVisitor.AllowAcess)
                    {
                        movName = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDeniedNotAlloewdAccess);
                    }
                    else
                    {
                        movName = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDeniedOutSchedule);
                    }
                }

                // Writes the raw passage log first, through the placeholder instance, with day,
                // month and year split out of date and the door's movement type passed as text.
                objVisitor.VisitorMovs.AddMovimentsVisitorLogs(objVisitor.IdVisitors, date, date.Day, date.Month, date.Year,
                    verifyMethod, idDevice, accessDoor.IdDoor, accessDoor.DoorMovimentType.ToString(), cardNumber);
                
                // Replaces the placeholder with the full movement carrying the decided type and
                // text; only this instance is saved by AddMoveDB.
                objVisitor.VisitorMovs = new VisitorMoviments(objVisitor.IdVisitors, date.Day, date.Month, date.Year, date, movType, idDevice, String.Empty, false, movName, accessDoor, accessDoor.DoorMovimentType, cardNumber);

                objVisitor.VisitorMovs.AddMoveDB(false);

                _acTrack.AccessLogger.Info("HasVisitorsAccess : Visitors nr " + enrollNumber + " is not active: idDev " + idDevice + ", idDoor : " + accessDoor.IdDoor);
            }
            else
            {
                // Unknown visitors are recorded under the fixed id "1", typed as granted with the
                // not-identified text.
                objVisitor.VisitorMovs = new VisitorMoviments("1", date.Day, date.Month, date.Year, date, Parameters.oidMovimentsTypeAccessGranted, idDevice, String.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGrantedNotIdentified), accessDoor, accessDoor.DoorMovimentType, cardNumber);
                
                _acTrack.AccessLogger.Warn("HasVisitorsAccess : Visitors nr " + enrollNumber + " is not identify: idDev " + idDevice + ", idDoor : " + accessDoor.IdDoor); 
            }
        
        }
        /// <summary>
        /// Employee counterpart of RegisterVisitorMoviment: same load, schedule test and grant
        /// decision, but using HasAccess instead of AllowAcess and a not-privileged denial text.
        /// The saved movement gets further constructor arguments fixed to -1, false, true, -1 and
        /// "-1".
        /// </summary>
        private void RegisterEmployeeMoviment(Employees objEmp, int enrollNumber, DateTime movimentDate, String idDevice, Doors accessDoor, int verifyMethod)
        {
            
            _acTrack.AccessLogger.Debug("RegisterEmployeeMoviment");

            objEmp.EmpMoviments = new EmployeeMoviments();
            String movType = Parameters.oidMovimentsTypeAccessGranted;
            String movName = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGranted);

            // LoadEmployeeData picks the branch: false means enrollNumber matched no employee.
            if (objEmp.LoadEmployeeData(enrollNumber))
            {
                DevicesSchedules schedule = new DevicesSchedules();
                bool isInSchedule = schedule.IsMovementInSchedule(idDevice, movimentDate, ref schedule);
                // Granting requires HasAccess and an in-schedule time. Example: HasAccess true at
                // a time outside every schedule gives AccessDenied with AccessDeniedOutSchedule;
                // HasAccess false gives AccessDeniedNotPrivilegesAccess whatever the time.
                if (objEmp.HasAccess && isInSchedule)
                {
                    movType = Parameters.oidMovimentsTypeAccessGranted;
                    movName = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGrantedInShedule) + schedule.GetStringHourInterval();
                }
                else
                {
                    movType = Parameters.oidMovimentsTypeAccessDenied;
                    if (!objEmp.HasAccess)
                    {
                        movName = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDeniedNotPrivilegesAccess);
                    }
                    else
                    {
                         if (!isInSchedule)
                         {
                             movName = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDeniedOutSchedule);
                         }
                    }
                }

                // The log row is written through the placeholder before the movement object is
                // replaced, in the same order as the visitor path.
                objEmp.EmpMoviments.AddMovimentsLogs(objEmp.IdEmployees, movimentDate, movimentDate.Day, movimentDate.Month, movimentDate.Year,
                    verifyMethod, idDevice, accessDoor.IdDoor, accessDoor.DoorMovimentType.ToString());
                
                objEmp.EmpMoviments = new EmployeeMoviments(objEmp.IdEmployees,movimentDate.Day,movimentDate.Month,movimentDate.Year,
                    movimentDate,movType,idDevice,String.Empty,false,movName,accessDoor,accessDoor.DoorMovimentType, -1,false,true,-1, "-1");

                // Persists the decided movement; unlike the visitor path, AddMoveDB is called here
                // without an argument.
                objEmp.EmpMoviments.AddMoveDB();

                _acTrack.AccessLogger.Info("HasEmployeeAccess : Employee nr " + enrollNumber + " is not in door of device :" + idDevice +", idDoor : "+ accessDoor.IdDoor);
            
            }
            else
            {
                // Unidentified employees get a movement under a fixed hard-coded employee id,
                // typed as granted with the not-identified text, and as in the visitor path it is
                // not saved here.
                objEmp.EmpMoviments = new EmployeeMoviments("2f890c23-f934-4b95-ad6d-8a7cbda52b22", movimentDate.Day, movimentDate.Month, movimentDate.Year,
                    movimentDate, Parameters.oidMovimentsTypeAccessGranted, idDevice, String.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGrantedNotIdentified),accessDoor,accessDoor.DoorMovimentType, -1, false, true, -1, "-1");
                
                _acTrack.AccessLogger.Warn("HasEmployeeAccess : Employee nr " + enrollNumber + " is not identify :" + idDevice +", idDoor : "+ accessDoor.IdDoor);
            }
        }

        /// <summary>
        /// Calls Disconnect on every entry of _deviceList whatever its state; nothing is caught, so
        /// an exception from one device stops the loop for the rest.
        /// </summary>
        public void DisconnectAllDevices()
        {
            foreach (DeviceConnections.DeviceConnection dc in _deviceList.Values)
            {
                dc.Disconnect();
            }
        }

        /// <summary>
        /// Connects one device from _deviceList and reports its status to TCP clients; an unknown
        /// id or a null entry is only logged.
        /// </summary>
        public void ConnectDevice(String idDevice)
        {
            if (_deviceList.ContainsKey(idDevice))
            {
                DeviceConnections.DeviceConnection MyDevice = (DeviceConnections.DeviceConnection)_deviceList[idDevice];
                if (MyDevice != null)
                {

                    // An already connected device is not reconnected; its connected status is
                    // broadcast instead.
                    if (!MyDevice.Connected)
                    {
                        bool result = false;
                        // The device type selects the transport: TCPDeviceConnection devices are
                        // opened with ConnectCOM and start real-time reads only after a successful
                        // connect, while every other type is initialized with InitSDK and opened
                        // with ConnectEthernet.
                        if (MyDevice.DeviceType != DeviceConnection.DevicesType.TCPDeviceConnection)
                        {
                            MyDevice.InitSDK();
                            result = MyDevice.ConnectEthernet();
                        }
                        else
                        {
                            result = MyDevice.ConnectCOM();
                            if (result)
                            {
                                MyDevice.StartRealTimeReads();
                            }
                        }

                        // Only a failed attempt broadcasts a status here; a successful new
                        // connection sends nothing from this method.
                        if (!result)
                        {
                            StatusDevice_SC statusDevice = new StatusDevice_SC(MyDevice.IdDevice, false);
                            broadcastTCPMessage(statusDevice.GetByteListFromObject());
                        }

                    }
                    else
                    {
                        StatusDevice_SC statusDevice = new StatusDevice_SC(MyDevice.IdDevice, true);
                        broadcastTCPMessage(statusDevice.GetByteListFromObject());
                    }
                }
                else
                {
                    _acTrack.AccessLogger.Error("Device Manager - > Error Connecting Device id : " + idDevice);
                }
            }
            else
            {
                _acTrack.AccessLogger.Warn( "TCP connect device -> _deviceList dont contain idDevice : " + idDevice);
            }

        }

        /// <summary>
        /// Sends three start/stop time windows to a connected device; a null or disconnected entry
        /// is logged and nothing is sent.
        /// </summary>
        public void SetAccessTime(String idDevice, DateTime startTime1, DateTime stopTime1, DateTime startTime2, DateTime stopTime2, DateTime startTime3, DateTime stopTime3)
        {
            DeviceConnections.DeviceConnection MyDevice = (DeviceConnections.DeviceConnection)_deviceList[idDevice];
            if ((MyDevice != null) && (MyDevice.Connected))
            {
                MyDevice.SetAccessPeriodOfTime(startTime1, stopTime1, startTime2, stopTime2, startTime3, stopTime3);
            }
            else
            {
                _acTrack.AccessLogger.Error("Device Manager - > Error Setting access time for device id : " + idDevice); 
            }
        }

        /// <summary>
        /// Returns the device's SetDeviceTime result, or false without calling the device when the
        /// entry is null or disconnected; the constant argument is passed through unchanged.
        /// </summary>
        public bool SetDeviceTime(String idDevice)
        {
             bool res = false;
             DeviceConnections.DeviceConnection MyDevice = (DeviceConnections.DeviceConnection)_deviceList[idDevice];
            if ((MyDevice != null) && (MyDevice.Connected))
            {
                 res = MyDevice.SetDeviceTime(99);
            }
            else
            {
                _acTrack.AccessLogger.Error("Device Manager - > Error Setting the device time in device : " + idDevice); 
            }

            return res;
        }

        /// <summary>
        /// Clears the device log with a false first flag and the current time for both date
        /// arguments; returns false without touching the device when it is null or disconnected.
        /// </summary>
        public bool DelLog(String idDevice)
        {
            bool res = false;
            DeviceConnections.DeviceConnection MyDevice = (DeviceConnections.DeviceConnection)_deviceList[idDevice];
            if ((MyDevice != null) && (MyDevice.Connected))
            {
                res = MyDevice.ClearLog(false,DateTime.Now,DateTime.Now);
            }
            else
            {
                _acTrack.AccessLogger.Error("Device Manager - > Error deleting the log in device : " + idDevice); 
            }

            return res;
        }

        /// <summary>
        /// Loads time zone idTimezone, converts its schedules to a Hashtable and uploads them to
        /// one device from _acTrack.Devs.AllDevices. Returns true when the device is not a
        /// time-zone device or is disabled, false when it is enabled but disconnected, and
        /// otherwise the SetTZInfo result.
        /// </summary>
        public bool SetSchedule(String idDevice, String idTimezone)
        {
            bool ret = true;
            
            AccessTimeZone timezone = new AccessTimeZone();
            timezone.LoadAccessTimeZone(idTimezone);
            
            // The schedules are converted once, before the device is examined.
            Hashtable hShedules = timezone.ConvertSchedulesCollection();

            DeviceConnections.DeviceConnection MyDevice = (DeviceConnections.DeviceConnection)_acTrack.Devs.AllDevices[idDevice];

            if (_acTrack.Devs.IsTimeZoneDevice(MyDevice))
            {
                if (MyDevice.Enable && !MyDevice.Connected)
                {
                    ret = false;
                }
                if (MyDevice.Enable && MyDevice.Connected)
                {
                    // These terminal types get InitSDK before being driven; the same type list
                    // appears in both user upload methods below.
                    if (MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC160
                         || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC260
                         || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC460

                         || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.FacePass7

                         || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.G2Safe

                         || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioStation

                         || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioEntry

                        || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaXpass

                        || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioLite

                        || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioLiteLAN

                        )
                    {
                        MyDevice.InitSDK();
                    }
                    // The device is disabled while the zone table is written and re-enabled
                    // afterwards whether SetTZInfo succeeded or not.
                    MyDevice.EnableDevice(false);
                    ret = MyDevice.SetTZInfo(timezone.NumberTimeZones, hShedules);
                    if (!ret)
                    {
                        ret = false;
                    }
                    else
                    {
                        // Only a successful upload records the device-to-time-zone link through
                        // AssociateDeviceTimeZone.
                        Devices newDevice = new Devices();
                        newDevice.AssociateDeviceTimeZone(MyDevice.IdDevice, timezone.IdTimeZones);
                    }
                    MyDevice.EnableDevice(true);
                   
                }
               
            }

            return ret;        
        }

        /// <summary>
        /// Uploads one employee's time zone to one device from _acTrack.Devs.AllDevices. ret starts
        /// true, so an unknown, non-time-zone, disabled or disconnected device returns true with
        /// nothing written; otherwise the result comes from SetCompleteUserInfo or SetUserTZ.
        /// </summary>
        private bool SetUserScheduleInDevice(String idTimezone,String idEmployee, String idDevice)
        {
            ArrayList timezones = new ArrayList();
            DeviceRestrictTimezone destz = new DeviceRestrictTimezone();
            Visitors vm = new Visitors();
            bool ret = true;

            if (_acTrack.Devs.AllDevices.ContainsKey(idDevice))
            {
                DeviceConnections.DeviceConnection device = (DeviceConnections.DeviceConnection)_acTrack.Devs.AllDevices[idDevice];
                if (_acTrack.Devs.IsTimeZoneDevice(device))
                {
                    if (device.Enable)
                    {
                        timezones.Clear();
                        // A device restriction zone takes precedence over idTimezone; the values
                        // "0" and "-1" from GetFirstDeviceRestrictTimezone select idTimezone
                        // instead. Example: idTZ "0" loads idTimezone, any other id loads that
                        // restriction zone.
                        String idTZ = destz.GetFirstDeviceRestrictTimezone(device.IdDevice);
                        AccessTimeZone timezone = new AccessTimeZone();

                        if (idTZ != "0" && idTZ != "-1")
                        {
                            timezone.LoadAccessTimeZone(idTZ);
                        }
                        else
                        {
                            timezone.LoadAccessTimeZone(idTimezone);
                        }
                        // Only the zone's NumberTimeZones goes to the device, as the single
                        // element of timezones, which both upload paths below read.
                        timezones.Add(timezone.NumberTimeZones);

                        // InitSDK is called before the Connected check, so it runs even when the
                        // device then turns out to be disconnected.
                        if (device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC160
                            || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC260
                            || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC460

                            || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.FacePass7

                            || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.G2Safe

                            || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioStation

                            || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioEntry

                            || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaXpass

                            || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioLite

                            || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioLiteLAN
                            )
                         {

                             device.InitSDK();
                         }

                        if (device.Connected)
                        {
                            // The device is disabled during the user write and re-enabled after
                            // either upload path.
                            device.EnableDevice(false);
                            Employees emp = new Employees();
                            // Expects GetEmployee to return at least one row; Rows[0] throws on an
                            // empty table and nothing here catches it.
                            DataTable employee = emp.GetEmployee(idEmployee, false);

                            int number = Convert.ToInt32(employee.Rows[0]["number"]);
                            String name = employee.Rows[0]["name"].ToString();
                            String password = employee.Rows[0]["password"].ToString();

                   
                            // Every employee is sent with the normal user level; card and pass
                            // stay 0 unless an active card is found below.
                            int privilege = Convert.ToInt32(EmployeeData.UserLevel.NormalEmployee);
                            UInt32 card = 0;
                            int pass = 0;
                            Boolean enabled = Convert.ToBoolean(employee.Rows[0]["enable"]);
                            Boolean access = Convert.ToBoolean(employee.Rows[0]["hasAccess"]);

                            // These types receive the full user record: name, password, access
                            // flag, card, fingerprints and group. Kimaldi is in this list but not
                            // in the InitSDK list above. Other time-zone devices only get the zone
                            // list through SetUserTZ.
                            if (device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC160
                                    || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC260
                                    || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC460

                                    || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.FacePass7

                                    || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.G2Safe

                                    || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioStation

                                    || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioEntry

                                    || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaXpass

                                    || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioLite

                                    || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioLiteLAN

                                    || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.Kimaldi
                                )
                            {
                                Cards cards = new Cards();
                                DataTable rfCards = cards.GetEmployeeRFID_Card(idEmployee);
                                // Card number and customID are taken from the first card row, and
                                // only when HasEmployeeActiveCard reports an active card in the
                                // table.
                                if ((rfCards != null) && (rfCards.Rows.Count > 0))
                                {
                                    Boolean hasCard = HasEmployeeActiveCard(rfCards);
                                    if (hasCard)
                                    {
                                        card = Convert.ToUInt32(rfCards.Rows[0]["number"]);
                                        pass = Convert.ToInt32(rfCards.Rows[0]["customID"]);
                                    }

                                }
                                FingerPrints fingerPrints = new FingerPrints();
                                DataTable dt = fingerPrints.GetEmployeeFingerPrint(idEmployee);
                                // A null fingerprint result becomes an empty table so
                                // GetFilteredFingerPrintsList always receives a table.
                                if (dt == null)
                                {
                                    dt = new DataTable();
                                }

                                ArrayList fingerArray = fingerPrints.GetFilteredFingerPrintsList(dt, device.DeviceType, idEmployee);
                                int intPass = -1;
                                // A password that does not parse as Int32 leaves intPass at -1.
                                // Example: "1234" gives 1234, while "abc" or an empty string gives
                                // -1.
                                try
                                {
                                    intPass = Convert.ToInt32(password);
                                }
                                catch { }

                                // With InemConverter on, employee numbers are converted to device
                                // numbering before upload; numbers that IsVisitor recognizes are
                                // sent unchanged. The conversion comes after the database lookup,
                                // so only the device sees the converted value.
                                if (_acTrack.Param.InemConverter && !vm.IsVisitor(number))
                                {
                                    number = CommonMethods.ConvertInemToDeviceNumber(number);
                                }

                                int fingerPrintByteSize = (int)VisitorsControl.DevicesFingerprintsIDs.kFingerprintIDAllFingersInOne; ////768
                                // A zone number equal to UserGroup.None is sent as AllUserGroups;
                                // any other zone number is used directly as the user group.
                                int userGroup = ((int)timezones[0] == (int)VisitorsControl.UserGroup.None) ?
                                                (int)VisitorsControl.UserGroup.AllUserGroups : (int)timezones[0];

                                // Fingerprints are packed by FingerprintsToBytes at the fixed
                                // per-template size, the count sent is the filtered list's length,
                                // and the last argument is an empty byte array.
                                ret = device.SetCompleteUserInfo(number, name, intPass,access,
                                    privilege, card, fingerArray.Count,
                                    FingerprintsToBytes(fingerArray, fingerPrintByteSize),
                                    pass, userGroup, new Byte[0]);

                            }
                            else
                            {
                                

                                if (_acTrack.Param.InemConverter && !vm.IsVisitor(number))
                                {
                                    number = CommonMethods.ConvertInemToDeviceNumber(number);
                                }

                                // Devices outside the list above only get the employee's number
                                // and the zone list.
                                ret = device.SetUserTZ(number, timezones);

                            }

                            device.EnableDevice(true);

                        }

                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Uploads one employee to every enabled time-zone device in _acTrack.Devs.AllDevices and
        /// returns the keys of the devices where it failed. Per device it repeats
        /// SetUserScheduleInDevice's steps, except that an enabled but disconnected device counts
        /// as a failure here. Disabled and non-time-zone devices are skipped and never listed.
        /// </summary>
        public List<string> SetUserSchedule(String idTimezone,String idEmployee)
        {
            List<string> devNotUpload = new List<string>();
            Visitors vm = new Visitors();
            DeviceRestrictTimezone destz = new DeviceRestrictTimezone();
            ArrayList timezones = new ArrayList();

            // This timezone object is shared across devices; each enabled device reloads it from
            // its restriction zone or from idTimezone before NumberTimeZones is read.
            AccessTimeZone timezone = new AccessTimeZone();
            timezone.LoadAccessTimeZone(idTimezone);
            

            foreach (String i in _acTrack.Devs.AllDevices.Keys)
            {
                // ret is reset for each device so one failure does not mark later devices.
                bool ret = true;

                DeviceConnections.DeviceConnection MyDevice = (DeviceConnections.DeviceConnection)_acTrack.Devs.AllDevices[i];

                if (_acTrack.Devs.IsTimeZoneDevice(MyDevice))
                {
                    if (MyDevice.Enable)
                    {
                        // timezones is shared across iterations and cleared so it holds only this
                        // device's zone.
                        timezones.Clear();
                        String idTZ = destz.GetFirstDeviceRestrictTimezone(MyDevice.IdDevice);

                        if (idTZ != "0" && idTZ!="-1")
                        {
                            timezone.LoadAccessTimeZone(idTZ);
                            timezones.Add(timezone.NumberTimeZones);
                        }
                        else
                        {
                            timezone.LoadAccessTimeZone(idTimezone);
                            timezones.Add(timezone.NumberTimeZones);
                        }

                        if (MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC160
                            || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC260
                            || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC460

                                || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.FacePass7

                                || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.G2Safe

                                || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioStation

                                || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioEntry

                                || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaXpass

                                || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioLite

                                || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioLiteLAN

                            )
                        {

                            MyDevice.InitSDK();
                        }

                        if (MyDevice.Connected)
                        {
                            MyDevice.EnableDevice(false);
                            Employees emp = new Employees();
                            // Expects at least one employee row; an empty table makes Rows[0]
                            // throw out of the whole loop, so later devices are not processed.
                            DataTable employee = emp.GetEmployee(idEmployee,false);

                            int number = Convert.ToInt32(employee.Rows[0]["number"]);
                            String name = employee.Rows[0]["name"].ToString();
                            String password = employee.Rows[0]["password"].ToString();

                            int privilege = Convert.ToInt32(EmployeeData.UserLevel.NormalEmployee);
                            UInt32 card = 0;
                            int pass = 0;
                            Boolean enabled = Convert.ToBoolean(employee.Rows[0]["enable"]);
                            Boolean access = Convert.ToBoolean(employee.Rows[0]["hasAccess"]);

                            // Same split as in SetUserScheduleInDevice: these types get the full
                            // user record, all others only SetUserTZ.
                            if (MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC160
                                    || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC260
                                    || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MC460

                                    || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.FacePass7

                                    || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.G2Safe

                                    || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioStation

                                    || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioEntry

                                    || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaXpass

                                    || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioLite

                                    || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioLiteLAN

                                    || MyDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.Kimaldi
                                )
                            {
                                Cards cards = new Cards();
                                DataTable rfCards = cards.GetEmployeeRFID_Card(idEmployee);
                                if ((rfCards != null) && (rfCards.Rows.Count > 0))
                                {
                                    Boolean hasCard = HasEmployeeActiveCard(rfCards);
                                    if (hasCard)
                                    {
                                        card = Convert.ToUInt32(rfCards.Rows[0]["number"]);
                                        pass = Convert.ToInt32(rfCards.Rows[0]["customID"]);
                                    }

                                }
                                FingerPrints fingerPrints = new FingerPrints();
                                DataTable dt = fingerPrints.GetEmployeeFingerPrint(idEmployee);
                                if (dt == null)
                                {
                                    dt = new DataTable();
                                }

                                ArrayList fingerArray = fingerPrints.GetFilteredFingerPrintsList(dt, MyDevice.DeviceType,idEmployee);
                                // A non-numeric password leaves intPass at -1, as in
                                // SetUserScheduleInDevice.
                                int intPass = -1;
                                try
                                {
                                    intPass = Convert.ToInt32(password);
                                }
                                catch { };
                                // InemConverter applies to non-visitor numbers only, after the
                                // employee row has been read.
                                if (_acTrack.Param.InemConverter && !vm.IsVisitor(number))
                                {
                                    number = CommonMethods.ConvertInemToDeviceNumber(number);
                                }


                                int fingerPrintByteSize = (int)VisitorsControl.DevicesFingerprintsIDs.kFingerprintIDAllFingersInOne; ////768
                                // A zone equal to UserGroup.None becomes AllUserGroups; other zone
                                // numbers are used as the group.
                                int userGroup = ((int)timezones[0] == (int)VisitorsControl.UserGroup.None) ?
                                                (int)VisitorsControl.UserGroup.AllUserGroups : (int)timezones[0];

                                ret = MyDevice.SetCompleteUserInfo(number, name, intPass, access,
                                    privilege, card, fingerArray.Count,
                                    FingerprintsToBytes(fingerArray, fingerPrintByteSize),
                                    pass, userGroup, new Byte[0]);

                            }
                            else
                            {
                                if (_acTrack.Param.InemConverter && !vm.IsVisitor(number))
                                {
                                    number = CommonMethods.ConvertInemToDeviceNumber(number);
                                }

                                ret = MyDevice.SetUserTZ(number, timezones);
                            }

                            MyDevice.EnableDevice(true);

                        }
                        else
                        {
                            // A disconnected device lands in the returned list instead of being
                            // skipped.
                            ret = false;
                        }

                    }
                }
                // The dictionary key i, not the device's IdDevice, is what the caller receives.
                if (!ret)
                {
                    devNotUpload.Add(i);
                }
            }

            return devNotUpload;
        }
       

        /// <summary>
        /// Disconnects one device from _deviceList; an unknown id is only logged as a warning.
        /// </summary>
        public void DisconnectDevice(String idDevice)
        {
            if (_deviceList.ContainsKey(idDevice))
            {
                DeviceConnections.DeviceConnection MyDevice = (DeviceConnections.DeviceConnection)_deviceList[idDevice];
                MyDevice.Disconnect();
            }
            else
            {
                _acTrack.AccessLogger.Warn( "TCP disconnect device ->  _deviceList dont contain idDevice : " + idDevice);
            }


        }

        /// <summary>
        /// Opens relay relayNumber on a device from _deviceList through _acTrack.Devs.GrantAccess,
        /// passing whether DtDevices marks the device for manual closing. Any exception, including
        /// one from a missing device entry, is logged and swallowed, so callers get no failure
        /// signal.
        /// </summary>
        public void GrantAccessDevice(String idDevice, int relayNumber)
        {
            try
            {
                DeviceConnections.DeviceConnection device = (DeviceConnections.DeviceConnection)_deviceList[idDevice];

                this._acTrack.Devs.GrantAccess(idDevice, device, relayNumber, Devices.IsManualClosing(this._acTrack.Devs.DtDevices, device.IdDevice),-1);
            
            }
            catch (Exception ex)
            {
                this._acTrack.AccessLogger.Error("Error GrantAccessDevice!!!!", ex);
            }
        
        }
    }
}
