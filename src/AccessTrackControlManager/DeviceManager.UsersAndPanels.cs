/*
 * Sends one employee's identity, credentials and schedule from the database to a connected
 * access-control device, and also holds small helpers, configuration readers and parking-panel
 * event handlers for the device manager. SetUserDevice finds the device in the shared _deviceList
 * and reads the employee, card, fingerprint and face rows. It then branches by device type:
 * Suprema devices only get a database link, while other types receive user info, templates and
 * time zones, and Torque devices can also receive multi-card door entries when InbioMultiCard is
 * set. Panel connection events walk the parking lots and call UpdatePanelsText, which switches
 * relays through _deviceList and writes occupancy text to the displays held in _panelsList. Many
 * steps catch exceptions and log them through _acTrack.AccessLogger instead of passing them to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using AccessLogic.AccessEntities;
using AccessLogic.AccessDevices;
using System.Data;
using System.Globalization;
using DeviceConnections;
using System.Timers;
using TCP_Messages;
using System.Windows.Forms;
using log4net;
using log4net.Config;
using SupremaServer;

using System.Configuration;
using PanelDeviceConnection;
using AccessLogic;
using System.Net;
using NetworkServerComunication;
using AccessTrackControlManager.VisitorsManager;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Returns true when the device accepted the user or needs no upload. Returns false when
        /// the device is unknown, the upload reported failure, or anything threw. doorsInBio picks
        /// the doors for the multi-card step and is also passed on to ScheduleToInBio.
        /// </summary>
        public bool SetUserDevice(string deviceID, int enrollNumber, bool hasPassword, bool hasCard, bool hasFingerPrint,
            bool hasFace, bool hasAccess, int previlege, int doorsInBio)
        {
            // Device ID "0" returns success at once, with no database or device work.
            if (deviceID == "0")
            {
                return true;
            }

            try
            {
                // An ID that is not in _deviceList skips the whole body and reaches the final
                // return false.
                if (_deviceList.ContainsKey(deviceID))
                {
                    DeviceConnection device = (DeviceConnection)_deviceList[deviceID];
                    Employees employ = new Employees();
                    DataTable dtinfo = employ.GetEmployeeFromNumber(enrollNumber, false);
                    // If no employee matches enrollNumber, Rows[0] throws, and the outer catch
                    // logs the error and returns false.
                    string employeeID = dtinfo.Rows[0]["idEmployees"].ToString();
                    // A Suprema device, matched by either type field, only gets the
                    // device-to-employee link recorded and reports success; no credentials are
                    // sent from here.
                    if (device.DeviceType == DeviceConnection.DevicesType.Suprema ||
                        device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.Suprema)
                    {
                        Devices deviceToUser = new Devices();
                        // Checking first keeps the link table from getting a duplicate row when
                        // the same user is sent again.
                        if (!deviceToUser.IsUserAlreadyInDevice(device.IdDevice, employeeID))
                        {
                            deviceToUser.AddUserToDevice(device.IdDevice, employeeID);

                        }
                        return true;
                    }
                    string userName = dtinfo.Rows[0]["devicename"].ToString();
                    int password = 0;
                    // A null or non-numeric password leaves 0, which is later sent as the string
                    // "0".
                    try
                    {
                        password = Convert.ToInt32(dtinfo.Rows[0]["password"]);
                    }
                    catch
                    { }

                    Cards employeeCard = new Cards();
                    // These defaults ("0", tag 0, customID 0) are what the device receives when
                    // hasCard is false, the employee has no card rows, or no card is active.
                    string cardString = "0";
                    uint tag = 0;
                    int customID = 0;
                    DataTable dtCards = employeeCard.GetEmployeeRFID_Card(employeeID);
                    if (dtCards != null && dtCards.Rows.Count > 0 && hasCard)
                    {
                        // Once any row is active, the number and customID are read from row 0 of
                        // dtCards.
                        bool userHaveActivatedCard = HasEmployeeActiveCard(dtCards);
                        if (userHaveActivatedCard)
                        {
                            cardString = dtCards.Rows[0]["number"].ToString();
                            try
                            {
                                ulong longTag = Convert.ToUInt64(dtCards.Rows[0]["number"]);
                                // A number at or above uint.MaxValue is replaced by the fixed tag
                                // 1, while cardString keeps the full number. For example,
                                // 5000000000 gives tag 1 and cardString "5000000000".
                                if (longTag >= uint.MaxValue)
                                {
                                    tag = 1;
                                }
                                else
                                {
                                    tag = Convert.ToUInt32(dtCards.Rows[0]["number"]);
                                }
                                // customID is read inside the same try, so a card number that
                                // fails to convert also leaves customID at 0. cardString has
                                // already been set by then.
                                customID = Convert.ToInt32(dtCards.Rows[0]["customID"]);
                            }
                            catch
                            {

                            }
                        }
                    }
                    try
                    {
                        // The tag comes from GetTagOfEmployee only for HK_EEP2010 devices, and
                        // only when no card tag was found above.
                        if (device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.HK_EEP2010 && tag == 0)
                        {
                            string genTag = "";
                            DataTable dtEmpl = employ.GetTagOfEmployee(employeeID);

                            if (dtEmpl != null && dtEmpl.Rows.Count > 0)
                            {
                                genTag = dtEmpl.Rows[0]["number"].ToString();
                                if (genTag.Length > 6)
                                {
                                    // Keeps the last six characters and parses them as
                                    // hexadecimal. For example, "00A1B2C3D4" becomes "B2C3D4",
                                    // which is 11715540. Six hex digits top out at 16777215, so
                                    // the int cannot overflow. A non-hex string throws, the error
                                    // is logged, and the tag stays 0.
                                    genTag = genTag.Substring(genTag.Length - 6, 6);
                                }
                                int decGenTag = Int32.Parse(genTag, NumberStyles.HexNumber);
                                tag = Convert.ToUInt32(decGenTag);

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _acTrack.AccessLogger.Error(ex.Message, ex);
                    }
                    FingerPrints fp = new FingerPrints();
                    DataTable dtfingers = fp.GetEmployeeFingerPrint(employeeID);
                    // An empty DataTable is used when fingerprints are not requested or none
                    // exist, so the later filtering and loop run over nothing.
                    if (dtfingers == null || !hasFingerPrint)
                    {
                        dtfingers = new DataTable();
                    }

                    Faces faces = new Faces();
                    DataTable dtFaces = faces.GetEmployeeFace(employeeID);
                    // The same empty-table fallback applies to faces. Face sending below is also
                    // gated on hasFace.
                    if (dtFaces == null || !hasFace)
                    {
                        dtFaces = new DataTable();
                    }

                    bool userUploaded = false;

                    // The device data is refreshed before the upload, again after SetUserInfo, and
                    // again after each fingerprint.
                    bool refreshOK = device.RefreshData();

                    bool emploSchedule = true;
                    // With the MSGroup setting true, the user is sent only if a schedule exists
                    // for this employee, device and the current time, or if the device is a time
                    // device. A missing setting reads as false through Convert.ToBoolean(null). A
                    // non-boolean value throws, and the method returns false.
                    if (Convert.ToBoolean(ConfigurationManager.AppSettings["MSGroup"]))
                    {
                        _acTrack.AccessLogger.Debug("MS Group, check if user has schedule to send: ");
                        emploSchedule = false;
                        AccessLogic.AccessEntities.Schedules timeZones = new AccessLogic.AccessEntities.Schedules();
                        DataTable dtTimeZoneDes = timeZones.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(employeeID,
                                        DateTime.Now, deviceID);
                        if (dtTimeZoneDes != null && dtTimeZoneDes.Rows.Count > 0)
                        {
                            _acTrack.AccessLogger.Debug("MS Group user has schedule");
                            emploSchedule = true;
                        }

                        if (!emploSchedule && device.IsTimeDevice)
                        {
                            emploSchedule = true;
                        }
                    }

                    //ReformatCardNumberTorque
                    string updatedCardNumber = "";
                    // For Torque devices, the card number sent is the employee's group parsed as
                    // an integer, otherwise the enrollment number. Group "12" gives "12"; group
                    // "A" with enrollment 25 gives "25". Other device types send an empty string.
                    if (device.DeviceType == DeviceConnection.DevicesType.Torque)
                    {
                        try
                        {
                            int customerID = -1;
                            if (int.TryParse(employ.GetEmployeeGroupFromNumber(enrollNumber), out customerID))
                            {
                                updatedCardNumber = customerID.ToString();
                            }
                            else
                            {
                                updatedCardNumber = enrollNumber.ToString();
                            }

                        }
                        catch (Exception ex)
                        {
                            _acTrack.AccessLogger.Error("", ex);
                        }
                    }
                    // Without a schedule under MSGroup, SetUserInfo is skipped and userUploaded
                    // stays false unless the Virdi/Nitgen branch below sets it.
                    if (emploSchedule)
                    {
                        _acTrack.AccessLogger.Debug("send user: " + enrollNumber + ", to device: " + userName);
                        // hasAccess is passed in two argument positions, and the password goes as
                        // its decimal string.
                        userUploaded = device.SetUserInfo(enrollNumber, userName, password.ToString(), previlege, hasAccess, cardString, hasAccess, updatedCardNumber);
                        _acTrack.AccessLogger.Debug("sucessSetingUserInfo " + userUploaded);
                        refreshOK = device.RefreshData();
                    }
                    else
                    {
                        _acTrack.AccessLogger.Debug("MSGroup, Employee does not have schedule");
                    }

                    Devices deviceToUser1 = new Devices();
                    // The link row is recorded whether or not the upload succeeded.
                    if (!deviceToUser1.IsUserAlreadyInDevice(device.IdDevice, employeeID))
                    {
                        deviceToUser1.AddUserToDevice(device.IdDevice, employeeID);
                    }

                    FingerPrints finger = new FingerPrints();
                    // Templates are filtered for this device type before the loop. arrList.Count
                    // is also the finger count given to SetCompleteUserInfo further down.
                    ArrayList arrList = finger.GetFilteredFingerPrintsList(dtfingers, device.DeviceType, employeeID);
                    for (int fingerCount = 0; fingerCount < arrList.Count; fingerCount++)
                    {
                        bool failSetEnroll = true;
                        FingerPrints detail = (FingerPrints)arrList[fingerCount];

                        // Suprema BioLite and Xpass devices also receive the raw TemplateBytes
                        // alongside the string form.
                        if (device.DeviceType == DeviceConnection.DevicesType.Suprema_BioLite ||
                            device.DeviceType == DeviceConnection.DevicesType.Suprema_xpass)
                        {
                            failSetEnroll = device.SetEnrollData(enrollNumber, detail.Index, 0 /*flag (finger duress)*/, detail.TemplateStr, Convert.ToInt32(detail.Password), detail.TemplateBytes);
                        }
                        else
                        {
                            // These device types get no per-finger upload, because their templates
                            // go in one block through SetCompleteUserInfo below. This list must
                            // stay identical to the one guarding that block. A type in this list
                            // only would lose its templates, and a type in that list only would
                            // get them twice.
                            if (device.DeviceType == DeviceConnection.DevicesType.VirdiFPModule_AC2K_2K7 ||
                                device.DeviceType == DeviceConnection.DevicesType.VirdiFPModule_AC4K ||
                                device.DeviceType == DeviceConnection.DevicesType.VirdiFPModule_AC5000 ||
                                device.DeviceType == DeviceConnection.DevicesType.VirdiFPModule_FM_2500 ||
                                device.DeviceType == DeviceConnection.DevicesType.Virdi_AC_4100W ||
                                device.DeviceType == DeviceConnection.DevicesType.Virdi_AC_9100W ||
                                 device.DeviceType == DeviceConnection.DevicesType.Virdi_AC_6100W ||
                                device.DeviceType == DeviceConnection.DevicesType.VirdiServer ||
                                device.DeviceType == DeviceConnection.DevicesType.Nitgen_Hamster_DXII ||
                                device.DeviceType == DeviceConnection.DevicesType.Virdi_Face_Station ||
                                device.DeviceType == DeviceConnection.DevicesType.Nitgen_Hamster_FXII )
                            {
                                failSetEnroll = false;
                            }
                            else
                            {
                                // Other types take the string template and the finger's password
                                // converted to int. A non-numeric password throws and ends the
                                // whole method in the outer catch.
                                failSetEnroll = device.SetEnrollData(enrollNumber, detail.Index, 0 /*flag (finger duress)*/, detail.TemplateStr, Convert.ToInt32(detail.Password));
                            }

                        }
                        device.RefreshData();
                    }

                    if (hasFace)
                    {
                        //face
                        Faces faceObj = new Faces();
                        // The face list is always built with the Virdi_Face type, whatever the
                        // target device is. Only the first face is sent, with the fixed value 50
                        // and the template string's length.
                        ArrayList faceArray = faceObj.BuildFaceList(enrollNumber.ToString(), dtFaces, Devices.DeviceType.Virdi_Face);
                        if (faceArray.Count > 0)
                        {
                            device.SetFace(device.MachineNumber, enrollNumber, 50, ((Faces)faceArray[0]).TemplateStr, ((Faces)faceArray[0]).TemplateStr.Length);
                        }
                    }

                    //Access parameters on bio
                    if (device.DeviceType == DeviceConnection.DevicesType.VirdiFPModule_AC2K_2K7 ||
                        device.DeviceType == DeviceConnection.DevicesType.VirdiFPModule_AC4K ||
                        device.DeviceType == DeviceConnection.DevicesType.VirdiFPModule_AC5000 ||
                        device.DeviceType == DeviceConnection.DevicesType.VirdiFPModule_FM_2500 ||
                        device.DeviceType == DeviceConnection.DevicesType.Virdi_AC_4100W ||
                        device.DeviceType == DeviceConnection.DevicesType.Virdi_AC_9100W ||
                        device.DeviceType == DeviceConnection.DevicesType.Virdi_AC_6100W ||
                        device.DeviceType == DeviceConnection.DevicesType.VirdiServer ||
                        device.DeviceType == DeviceConnection.DevicesType.Nitgen_Hamster_DXII ||
                        device.DeviceType == DeviceConnection.DevicesType.Virdi_Face_Station ||
                        device.DeviceType == DeviceConnection.DevicesType.Nitgen_Hamster_FXII)
                    {
                        // Each fingerprint takes a fixed slot of this many bytes in the block
                        // built by FingerprintsToBytes.
                        int fingerPrintByteSize = (int)VisitorsControl.DevicesFingerprintsIDs.kFingerprintIDAllFingersInOne;

                        int tempPassword = -1;
                        try
                        {
                            tempPassword = Convert.ToInt32(password);
                        }
                        catch
                        { }

                        // This default reaches the device whenever FCP is off, or whenever the
                        // schedule found under FCP reports a NumberTimeZones of 1.
                        int timeZone = (int)VisitorsControl.UserGroup.AllUserGroups; //always allow

                        bool emploScheduleFCP = true;
                        // Under the FCP setting, the time zone comes from the first row of the
                        // employee's current schedule for this device. Like MSGroup, a missing
                        // setting reads as false.
                        if (Convert.ToBoolean(ConfigurationManager.AppSettings["FCP"]))
                        {
                            emploScheduleFCP = false;
                            AccessLogic.AccessEntities.Schedules timeZones = new AccessLogic.AccessEntities.Schedules();
                            DataTable dtTimeZoneDes = timeZones.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(employeeID,
                                                DateTime.Now, deviceID);
                            if (dtTimeZoneDes != null && dtTimeZoneDes.Rows.Count > 0)
                            {
                                emploScheduleFCP = true;
                                AccessLogic.AccessEntities.AccessTimeZone acTimeZoneNumber = new AccessLogic.AccessEntities.AccessTimeZone();

                                acTimeZoneNumber.LoadAccessTimeZone(dtTimeZoneDes.Rows[0]["idTimeZones"].ToString());
                                if (acTimeZoneNumber.NumberTimeZones != 1) //Always allow
                                {
                                    timeZone = acTimeZoneNumber.NumberTimeZones;
                                }

                            }

                            // With no schedule, time devices get the fixed zone 8 and are still
                            // uploaded. Other devices are skipped, and userUploaded keeps the
                            // value left by SetUserInfo.
                            if (!emploScheduleFCP && device.IsTimeDevice)
                            {
                                timeZone = 8;
                                emploScheduleFCP = true;
                            }
                        }
                        if (emploScheduleFCP)
                        {
                            // userUploaded is overwritten here, so for these types the final
                            // result reflects SetCompleteUserInfo rather than SetUserInfo. The
                            // templates are packed into arrList.Count fixed slots, and an empty
                            // byte array fills the last argument.
                            userUploaded = device.SetCompleteUserInfo(enrollNumber, userName,
                                tempPassword, hasAccess,
                                previlege, tag, arrList.Count,
                                FingerprintsToBytes(arrList, fingerPrintByteSize),
                                customID, timeZone, new byte[0]);
                        }
                        else
                        {
                            _acTrack.AccessLogger.Debug("User does not have schedule: " + enrollNumber);
                        }
                    }

                    //end Access param
                    ScheduleToInBio(device, employeeID, enrollNumber, doorsInBio);
                    // With InbioMultiCard true and a Torque device, the multi-card entries for
                    // updatedCardNumber are deleted first and then added again for the doors
                    // chosen by doorsInBio. Errors in this step are logged and do not change the
                    // return value.
                    if (Convert.ToBoolean(ConfigurationManager.AppSettings["InbioMultiCard"]))
                    {
                        if (device.DeviceType == DeviceConnection.DevicesType.Torque)
                        {
                            try
                            {
                                device.deleteInbioMultiCard("", updatedCardNumber);

                                bool door1 = false;
                                bool door2 = false;
                                bool door3 = false;
                                bool door4 = false;

                                // doorsInBio works as a bit mask: 1 is door 1, 2 is door 2, 4 is
                                // door 3 and 8 is door 4. So 5 selects doors 1 and 3, and 12
                                // selects doors 3 and 4. Values outside 1 to 15 leave all four
                                // doors false, and nothing is added after the delete.
                                switch (doorsInBio)
                                {
                                    case 1:
                                        door1 = true;
                                        door2 = false;
                                        door3 = false;
                                        door4 = false;
                                        break;
                                    case 2:
                                        door1 = false;
                                        door2 = true;
                                        door3 = false;
                                        door4 = false;
                                        break;
                                    case 3:
                                        door1 = true;
                                        door2 = true;
                                        door3 = false;
                                        door4 = false;
                                        break;
                                    case 4:
                                        door1 = false;
                                        door2 = false;
                                        door3 = true;
                                        door4 = false;
                                        break;
                                    case 5:
                                        door1 = true;
                                        door2 = false;
                                        door3 = true;
                                        door4 = false;
                                        break;
                                    case 6:
                                        door1 = false;
                                        door2 = true;
                                        door3 = true;
                                        door4 = false;
                                        break;
                                    case 7:
                                        door1 = true;
                                        door2 = true;
                                        door3 = true;
                                        door4 = false;
                                        break;
                                    case 8:
                                        door1 = false;
                                        door2 = false;
                                        door3 = false;
                                        door4 = true;
                                        break;
                                    case 9:
                                        door1 = true;
                                        door2 = false;
                                        door3 = false;
                                        door4 = true;
                                        break;
                                    case 10:
                                        door1 = false;
                                        door2 = true;
                                        door3 = false;
                                        door4 = true;
                                        break;
                                    case 11:
                                        door1 = true;
                                        door2 = true;
                                        door3 = false;
                                        door4 = true;
                                        break;
                                    case 12:
                                        door1 = false;
                                        door2 = false;
                                        door3 = true;
                                        door4 = true;
                                        break;
                                    case 13:
                                        door1 = true;
                                        door2 = false;
                                        door3 = true;
                                        door4 = true;
                                        break;
                                    case 14:
                                        door1 = false;
                                        door2 = true;
                                        door3 = true;
                                        door4 = true;
                                        break;
                                    case 15:
                                        door1 = true;
                                        door2 = true;
                                        door3 = true;
                                        door4 = true;
                                        break;
                                }
                                // Each dependency row gets its own entry per door. The index joins
                                // indexNumber, updatedCardNumber, the dependency's number and a
                                // two-digit door suffix. For example, indexNumber "3", card "12"
                                // and number "45" give "3124501" for door 1.
                                DataTable dtDepsEmployees = employ.GetEmployeesDependencies(employeeID);
                                if (dtDepsEmployees != null && dtDepsEmployees.Rows.Count > 0)
                                {
                                    foreach (DataRow employeRow in dtDepsEmployees.Rows)
                                    {
                                        if (door1)
                                        {
                                            // Group one is the employee's card number and group
                                            // two the dependency's number. The door's
                                            // MultiCardOpenDoor parameter is set again on every
                                            // row.
                                            device.setInbioMultiCard(employeRow["indexNumber"].ToString() + updatedCardNumber + employeRow["number"].ToString() + "01", "1", updatedCardNumber, employeRow["number"].ToString(), "", "", "");
                                            device.setInbioParameters("Door1MultiCardOpenDoor=1");
                                        }

                                        if (door2)
                                        {
                                            device.setInbioMultiCard(employeRow["indexNumber"].ToString() + updatedCardNumber + employeRow["number"].ToString() + "02", "2", updatedCardNumber, employeRow["number"].ToString(), "", "", "");
                                            device.setInbioParameters("Door2MultiCardOpenDoor=1");
                                        }

                                        if (door3)
                                        {
                                            device.setInbioMultiCard(employeRow["indexNumber"].ToString() + updatedCardNumber + employeRow["number"].ToString() + "03", "3", updatedCardNumber, employeRow["number"].ToString(), "", "", "");
                                            device.setInbioParameters("Door3MultiCardOpenDoor=1");
                                        }
                                   
                                        if (door4)
                                        {
                                            device.setInbioMultiCard(employeRow["indexNumber"].ToString() + updatedCardNumber + employeRow["number"].ToString() + "04", "4", updatedCardNumber, employeRow["number"].ToString(), "", "", "");
                                            device.setInbioParameters("Door4MultiCardOpenDoor=1");
                                        }
                                    }
                                }
                                else
                                {
                                    // Without dependencies, the index is the enrollment number
                                    // plus a four-digit door suffix, with updatedCardNumber as the
                                    // only group. For example, enrollment 25 on door 2 gives
                                    // "250002".
                                    if (door1)
                                    {
                                        device.setInbioMultiCard(enrollNumber + "0001", "1", updatedCardNumber, "", "", "", "");
                                        device.setInbioParameters("Door1MultiCardOpenDoor=1");
                                    }
                                    if (door2)
                                    {
                                        device.setInbioMultiCard(enrollNumber + "0002", "2", updatedCardNumber, "", "", "", "");
                                        device.setInbioParameters("Door2MultiCardOpenDoor=1");
                                    }
                                    if (door3)
                                    {
                                        device.setInbioMultiCard(enrollNumber + "0003", "3", updatedCardNumber, "", "", "", "");
                                        device.setInbioParameters("Door3MultiCardOpenDoor=1");
                                    }
                                    if (door4)
                                    {
                                        device.setInbioMultiCard(enrollNumber + "0004", "4", updatedCardNumber, "", "", "", "");
                                        device.setInbioParameters("Door4MultiCardOpenDoor=1");
                                    }
                                }
                            }
                            catch(Exception ex)
                            {
                                _acTrack.AccessLogger.Error("", ex);
                            }
                        }
                    }
                    
                    // The per-user time zone is sent only when MSGroup is off or its schedule
                    // check passed, and only for these four device types.
                    if (emploSchedule)
                    {
                        if (device.DeviceType == DeviceConnection.DevicesType.Torque_64bits ||
                            device.DeviceType == DeviceConnection.DevicesType.Virdi_AC_2000W ||
                            device.DeviceType == DeviceConnection.DevicesType.Virdi_AC_2100W ||
                            device.DeviceType == DeviceConnection.DevicesType.ZKSoftware)
                        {
                            _acTrack.AccessLogger.Debug("check schedule to employee: ");
                            string TimeZone = "";
                            AccessLogic.AccessEntities.Schedules timeZones = new AccessLogic.AccessEntities.Schedules();
                            DataTable dtTimeZonePersonalize = timeZones.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(employeeID,
                                            DateTime.Now, deviceID);
                            if (dtTimeZonePersonalize != null && dtTimeZonePersonalize.Rows.Count > 0)
                            {
                                TimeZone = dtTimeZonePersonalize.Rows[0]["idTimeZones"].ToString();
                            }

                            // An empty TimeZone means no schedule matched the current time, so no
                            // zone is sent.
                            if (TimeZone != "")
                            {
                                _acTrack.AccessLogger.Debug("Employee has schedulee: " + TimeZone);
                                ArrayList devTimeZones = new ArrayList();
                                AccessLogic.AccessEntities.AccessTimeZone acTimeZoneNumber = new AccessLogic.AccessEntities.AccessTimeZone();
                                acTimeZoneNumber.LoadAccessTimeZone(TimeZone);
                                devTimeZones.Clear();
                                // The device receives a one-element list holding the zone's
                                // NumberTimeZones, not its database id.
                                devTimeZones.Add(acTimeZoneNumber.NumberTimeZones);

                                bool resultSetSchedule = device.SetUserTZ(enrollNumber, devTimeZones);
                                _acTrack.AccessLogger.Debug("Result set schedule: " + resultSetSchedule);
                            }
                        }
                    }

                    // Only a successful upload updates the employee's access flag in the database.
                    // The device link added earlier stays either way.
                    if (userUploaded)
                    {
                        Employees empl = new Employees();
                        empl.UpdateEmployee(employeeID.ToString(), hasAccess);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("SetUserDevice error: " + ex.Message, ex);
            }
            return false;
        }

        private bool HasEmployeeActiveCard(DataTable cardRFIDList)
        {
            // Needs a boolean column named "active". DataTable.Select returns an empty array when
            // no row matches, so the length check decides the result: true as soon as one card row
            // is active.
            DataRow[] activedCardRFIDList = cardRFIDList.Select("active = True");
            if (activedCardRFIDList == null)
            {
                return false;
            }
            if (activedCardRFIDList.Length == 0)
            {
                return false;
            }
            return true;
        }
        private byte[] FingerprintsToBytes(ArrayList fingerPrints, int maxSize)
        {
            // Builds fixed-size slots. For example, three fingerprints with maxSize 400 give a
            // 1200-byte array, with fingerprint i at offset i*400. Each TemplateBytes must hold at
            // least maxSize bytes or BlockCopy throws; longer templates are cut to maxSize.
            byte[] res = new byte[fingerPrints.Count * maxSize];

            for (int i = 0; i < fingerPrints.Count; i++)
            {
                FingerPrints fingerPrint = (FingerPrints)fingerPrints[i];
                Buffer.BlockCopy(fingerPrint.TemplateBytes, 0, res, i * maxSize, maxSize);
            }
            return res;
        }
        private void broadcastTCPMessage(byte[] message)
        {
            try
            {
                // Without a manager set through TCP_Manager, the message is dropped with no log.
                // Send errors are logged and not rethrown.
                if (_TCP_Manager != null)
                {
                    _TCP_Manager.BroadCastMessage(message);
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("broadcastTCPMessage error: " + ex.Message, ex);
            }
        }
        private Doors GetFirstDeviceDoor(string idDevice)
        {
            // Returns whichever door the Hashtable enumerates first, which is not insertion order.
            // An empty table logs a warning and yields a new Doors.
            Hashtable hashtableDoors = (Hashtable)_deviceDoors[idDevice];
            foreach (int doorId in hashtableDoors.Keys)
            {
                return (Doors)hashtableDoors[doorId];
            }
            _acTrack.AccessLogger.Warn("Get first device door - Device id :" + idDevice + " don't have any door! ");
            return new Doors();
        }

        private string GetFirstCardNumber(Hashtable hashtableTags)
        {
            // Uses the same first-key rule. "-1" comes back when the table has no keys, so callers
            // must treat it as "no card".
            foreach (string tagNumber in hashtableTags.Keys)
            {
                return tagNumber;
            }
            _acTrack.AccessLogger.Warn("Get first tag on hashTableTags! ");
            return "-1";
        }

        /// <summary>
        /// This setter is write-only; the value it stores is what broadcastTCPMessage sends
        /// through.
        /// </summary>
        public TCP_MessagesManager TCP_Manager
        {
            set { _TCP_Manager = value; }
        }

        /// <summary>
        /// Associar sensores a um par de sensores
        /// </summary>
        private void BuildPairsSensors()
        {
            // Stores both directions so either sensor finds its partner with one lookup. If the
            // two settings are equal, or both are missing (Convert.ToInt32(null) gives 0), the
            // second Add throws on the duplicate key. The error is logged and the table holds one
            // self-mapped entry.
            try
            {
                int sensor1_1 = Convert.ToInt32(ConfigurationManager.AppSettings["closeSensorPair1_1"]);
                int sensor1_2 = Convert.ToInt32(ConfigurationManager.AppSettings["closeSensorPair1_2"]);
                _pairsSensors = new Hashtable();
                _pairsSensors.Add(sensor1_1, sensor1_2);
                _pairsSensors.Add(sensor1_2, sensor1_1);

            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("Error Building pairs sensors!", ex);
            }
        }

        /// <summary>
        /// This and the readers below fall back to their built-in default when the setting is
        /// missing (int.Parse(null) throws) or is not a valid integer. A present value is returned
        /// unchecked, so zero or negative numbers pass through.
        /// </summary>
        public static int GetSensorsTimerTime()
        {
            int timerTime = 10000;
            try
            {
                timerTime = int.Parse(ConfigurationManager.AppSettings["sensorTimer"]);
            }
            catch
            {
                timerTime = 10000;
            }
            return timerTime;
        }

        public static int GetTimeOutCount()
        {
            int timeOut = 3;
            try
            {
                timeOut = int.Parse(ConfigurationManager.AppSettings["timeOutCounts"]);
            }
            catch
            {
                timeOut = 3;
            }
            return timeOut;
    }
        /// <summary>
        /// Follows the same fallback pattern. AppSettings is read on each call, so an edited value
        /// is picked up wherever configuration is reloaded.
        /// </summary>
        public static int GetCloseCancelaTimeOut()
        {
            int timeOut = 10000;
            try
            {
                timeOut = int.Parse(ConfigurationManager.AppSettings["cancelaCloseTimeOut"]);
            }
            catch
            {
                timeOut = 10000;
            }
            return timeOut;
        }
        public static int GetCloseCancelaCloseRelay()
        {
            int relayNumberCancelaClose = 3;
            try
            {
                relayNumberCancelaClose = int.Parse(ConfigurationManager.AppSettings["cancelaCloseRelay"]);
            }
            catch
            {
                relayNumberCancelaClose = 3;
            }
            return relayNumberCancelaClose;
        }

        public static int GetCloseCancelaCloseTime()
        {
            int relayCancelaCloseTime = 10;
            try
            {
                relayCancelaCloseTime = int.Parse(ConfigurationManager.AppSettings["cancelaCloseTime"]);
            }
            catch
            {
                relayCancelaCloseTime = 10;
            }
            return relayCancelaCloseTime;
        }

        /// <summary>
        /// A missing key makes AppSettings return null, ToString then throws, and the default file
        /// name is used instead.
        /// </summary>
        public static string GetEmergencyDoorSound()
        {
            string sound = "sound.wav";
            try
            {
                sound = ConfigurationManager.AppSettings["emergencyDoorSound"].ToString();
            }
            catch
            {
                sound = "sound.wav";
            }
            return sound;
        }

        /// <summary>
        /// Returns the id as a string, the same form used to key _deviceList.
        /// </summary>
        public static string GetEmergencyDoorIdDevice()
        {
            string idDevice = "3";
            try
            {
                idDevice = ConfigurationManager.AppSettings["emergencyDoorIdDevice"].ToString();
            }
            catch
            {
                idDevice = "3";
            }
            return idDevice;
        }

        /// <summary>
        /// Unlike the two emergency-door readers above it, this one parses the setting as an
        /// integer, so a non-numeric value also falls back to the default.
        /// </summary>
        public static int GetEmergencyDoorSensor()
        {
            int sensor = 3;
            try
            {
                sensor = int.Parse(ConfigurationManager.AppSettings["emergencyDoorSensor"]);
            }
            catch
            {
                sensor = 3;
            }
            return sensor;
        }
        /// <summary>
        /// Panel errors are only logged; no panel or device state changes here.
        /// </summary>
        void panel_OnError(object Sender, Exception ex)
        {
            _acTrack.AccessLogger.Error("Error on panel!", ex);
        }

        /// <summary>
        /// Disconnection is only logged. The endpoint is ignored, and nothing reconnects from this
        /// handler.
        /// </summary>
        void panel_OnDisconnect(object Sender, IPEndPoint EndPoint)
        {
            _acTrack.AccessLogger.Info("Panel disconected!");
        }

        void panel_OnConnect(object Sender)
        {
            try
            {
                _acTrack.AccessLogger.Info("Panel connected!!");
                ParkingLotsPanels panelDevices = new ParkingLotsPanels();
                // Every reconnect refreshes all panels, one distinct panel device at a time, each
                // with its parking lot loaded from the database.
                List<ParkingLotsPanels> distinctDevicePanelList = panelDevices.DB_GetDistinctPanelDevices();
                _acTrack.AccessLogger.Info("distinct list panel devices count : " + distinctDevicePanelList.Count);
                for (int i = 0; i < distinctDevicePanelList.Count; i++)
                {
                    ParkingLots pLot = new ParkingLots();
                    pLot.LoadParkingLotsData(distinctDevicePanelList[i].IdParkingLots);

                    // "-1" is passed as commonIdDevice, so UpdatePanelsText switches relays only
                    // if _deviceList has a "-1" key; otherwise only display text is sent. An
                    // exception stops the loop at that lot, and the catch does not log which one.
                    UpdatePanelsText(distinctDevicePanelList[i].IdDevices, "-1", pLot);

                }
            }
            catch
            {
                _acTrack.AccessLogger.Info("Error on Panel_OnConnect!!");
            }
        }

        /// <summary>
        /// A lot is full once ActualOcupation reaches MaxCapacity: with capacity 100, an occupation
        /// of 100 or more is full and 99 is free. Full panels get their relay switched on and red
        /// text. Free panels get their relay switched off and green text with FreeCount appended.
        /// </summary>
        private void UpdatePanelsText(string idDevice, string commonIdDevice, ParkingLots pLot)
        {
            try
            {
                if (pLot.ActualOcupation >= pLot.MaxCapacity)
                {
                    ParkingLotsPanels panels = new ParkingLotsPanels();
                    ParkingLotsPanelsCollection panelsCollection = new ParkingLotsPanelsCollection();
                    panelsCollection = panels.GetParkingLotsPanel(idDevice, pLot.IdParkingLots, ParkingLotsStates.State.Full);
                    _acTrack.AccessLogger.Debug("FULL : Parking lot " + pLot.Name + " panels count : " + panelsCollection.Count);
                    for (int i = 0; i < panelsCollection.Count; i++)
                    {
                        _acTrack.AccessLogger.Debug("FULL Unlock door relay number : " + panelsCollection[i].Relay.RelayNumber + "for idDevice : " + panelsCollection[i].IdDevices);
                        // The relay command goes through the common device, targeting the panel's
                        // own device id. An unknown commonIdDevice skips the relay but still
                        // updates the display.
                        if (_deviceList.ContainsKey(commonIdDevice))
                        {
                            ((DeviceConnection)_deviceList[commonIdDevice]).SwitchRelay(panelsCollection[i].IdDevices, panelsCollection[i].Relay.RelayNumber, true);
                        }


                        // Panels that are not in _panelsList are skipped without logging.
                        if (_panelsList.ContainsKey(panelsCollection[i].DisplayPanel.IdPanels))
                        {
                            _panelsList[panelsCollection[i].DisplayPanel.IdPanels].SendTextTodisplay(panelsCollection[i].InfoDisplay, TextColor.RedBar_ParkFull, true);
                        }
                    }
                }
                else
                {
                    ParkingLotsPanels panels = new ParkingLotsPanels();
                    ParkingLotsPanelsCollection panelsCollection = new ParkingLotsPanelsCollection();
                    panelsCollection = panels.GetParkingLotsPanel(idDevice, pLot.IdParkingLots, ParkingLotsStates.State.Free);
                    _acTrack.AccessLogger.Debug("FREE : Parking lot " + pLot.Name + " panels count : " + panelsCollection.Count);
                    for (int i = 0; i < panelsCollection.Count; i++)
                    {
                        _acTrack.AccessLogger.Debug("FREE Unlock door relay number : " + panelsCollection[i].Relay.RelayNumber + "for idDevice : " + panelsCollection[i].IdDevices);
                        if (_deviceList.ContainsKey(commonIdDevice))
                        {
                            ((DeviceConnection)_deviceList[commonIdDevice]).SwitchRelay(panelsCollection[i].IdDevices, panelsCollection[i].Relay.RelayNumber, false);
                        }

                        if (_panelsList.ContainsKey(panelsCollection[i].DisplayPanel.IdPanels))
                        {
                            // For example, InfoDisplay "Free" with FreeCount 7 shows "Free 7".
                            _panelsList[panelsCollection[i].DisplayPanel.IdPanels].SendTextTodisplay(panelsCollection[i].InfoDisplay + " " + pLot.FreeCount, TextColor.GreenBar_ParkVacancies, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("Error updating panel text!!", ex);
            }
        }
    

        /// <summary>
        /// Only Torque devices take multi-card entries. An unknown id or another device type
        /// returns false without contacting the device; otherwise the device's own result is
        /// returned. No exception is caught here.
        /// </summary>
        public bool AddInbioMultiCard(string idDevice, string index, string doorId, string group1, string group2, string group3, string group4, string group5)
        {
            if (!_deviceList.ContainsKey(idDevice))
            {
                return false;
            }
            DeviceConnection device = (DeviceConnection)_deviceList[idDevice];
            if (device.DeviceType != DeviceConnection.DevicesType.Torque)
            {
                return false;
            }
            else
            return device.setInbioMultiCard(index, doorId, group1, group2, group3, group4, group5);
        }
    }
}
