/*
 * Handles ticket-terminal buttons, UHF tag reads and scheduled gate control for a partial
 * DeviceManager. A terminal button press either records an emergency alert or prints a barcode
 * ticket, registers a visitor for it and advances a stored last ticket number;
 * calculateBarcodeCheckDigit supplies the final digit. The Inbio and UHF schedule handlers read
 * each gate's database row and call checkIfNeedToProcessSchedule to learn whether now falls inside
 * today's opening window. During the window they open the gate; afterwards they record a close.
 * The gate row's lastOpen and lastClose columns are the state shared between handlers: the tag
 * handler sets lastOpen when it grants access, and the schedule handlers compare lastOpen plus
 * openTime against now to close the gate again.
 */
using System;

using System.Collections;
using System.Data;

using DeviceConnections;
using AccessLogic;
using AccessLogic.AccessDevices;
using PanelDeviceConnection;
using ThermalDotNet;
using AccessLogic.AccessEntities;
using TCP_Messages.ServerToClientMessages;
using TCP_Messages.ClientToServerMessages;
using log4net;


namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Reacts to a button press on a ticketing terminal and needs a ticket configuration row
        /// for the device; without one it only logs an error. The button value is a string of
        /// powers of ten: "1", "10" and "100" pick the printers of buttons one to three, "1000"
        /// records an emergency alert and stops, and any other value falls back to the button one
        /// printer. Any exception is logged by the outer catch, so the event source never sees it.
        /// </summary>
        private void _device_OnKimaldiButtonClick(object sender, CardVerifyKimaldiButtonClickEventArgs e)
        {
            try
            {
                Visitors visitors = new Visitors();

                Devices devices = new Devices();

                _acTrack.AccessLogger.Debug("_device_OnKimaldiButtonClick started ");

                string ButtonClicked = e.ButtonClicked;

                string IdDevice = e.IdDevice;

                _acTrack.AccessLogger.Debug("ButtonClicked:  " + ButtonClicked);
                _acTrack.AccessLogger.Debug("IdDevice:  " + IdDevice);

                // Only the first row of this table is read; further rows are ignored.
                DataTable deviceTickets = devices.getDevicesTickets(IdDevice);

                if (deviceTickets != null
                    && deviceTickets.Rows.Count > 0)
                {
                    string printerDriver = deviceTickets.Rows[0]["printerDriver"].ToString();
                    // Default printer for button codes that match none of the branches below, so
                    // an unmapped value still prints.
                    string printerName = deviceTickets.Rows[0]["printerNameButton1"].ToString();
                    if (ButtonClicked == "1")
                    {
                        printerName = deviceTickets.Rows[0]["printerNameButton1"].ToString();
                    }
                    else if (ButtonClicked == "10")
                    {
                        printerName = deviceTickets.Rows[0]["printerNameButton2"].ToString();
                    }
                    else if (ButtonClicked == "100")
                    {
                        printerName = deviceTickets.Rows[0]["printerNameButton3"].ToString();
                    }
                    else if (ButtonClicked == "1000")
                    {
                        // The alert text carries the device name and the current time and date.
                        // The return after it skips printing, numbering and visitor creation
                        // entirely, so the ticket counter is untouched.
                        String deviceName = devices.getDeviceName(IdDevice);
                        devices.InsertDeviceAlert(IdDevice,
                                    "Foi ativada a chave de emergência no terminal " + deviceName + " às " + System.DateTime.Now.ToString("HH:mm") + " do dia " + System.DateTime.Now.ToString("dd-MM-yyyy") + "!",
                        System.DateTime.Now);
                        return;
                    }
                    string templateLocation = deviceTickets.Rows[0]["templateLocation"].ToString();

                    _acTrack.AccessLogger.Debug("printerDriver:  " + printerDriver);
                    _acTrack.AccessLogger.Debug("printerName:  " + printerName);
                    _acTrack.AccessLogger.Debug("templateLocation:  " + templateLocation);

                    string barcodeValue = "";

                    bool hasSavedVisitorsPrintTicketsLastNumber = true;

                    // The last issued ticket number is read from storage. Whether a row came back
                    // decides, at the end of the method, whether that row is updated or inserted
                    // for the first time.
                    DataTable visitorsPrintTicketsLastNumber = visitors.GetVisitorsPrintTicketsLastNumber();

                    if (visitorsPrintTicketsLastNumber != null
                        && visitorsPrintTicketsLastNumber.Rows.Count > 0)
                    {
                        // Numbers saved by this method include the check digit as a thirteenth
                        // character, so cutting to twelve removes it before incrementing. For
                        // example, a stored 1234567890128 becomes 123456789012 and then
                        // 123456789013, which gets a fresh check digit.
                        barcodeValue = visitorsPrintTicketsLastNumber.Rows[0]["ticketNumber"].ToString();

                        if (barcodeValue.Length > 12)
                        {
                            barcodeValue = barcodeValue.Substring(0, 12);
                        }
                        // Left-pads shorter stored values with zeros to twelve characters before
                        // parsing.
                        while (barcodeValue.Length < 12)
                        {
                            barcodeValue = "0" + barcodeValue;
                        }

                        // Convert.ToInt64 throws on non-digit content; that ends in the outer
                        // catch before anything is printed.
                        Int64 barcodeValueNumber = Convert.ToInt64(barcodeValue);

                        barcodeValueNumber = barcodeValueNumber + 1;

                        barcodeValue = barcodeValueNumber.ToString();
                    }
                    else
                    {
                        // Seed used when no last number has been stored yet. The flag makes the
                        // end of the method insert the counter row instead of updating it.
                        barcodeValue = "560000000000";
                        hasSavedVisitorsPrintTicketsLastNumber = false;
                    }

                    //calculate check digit
                    barcodeValue = calculateBarcodeCheckDigit(barcodeValue);


                    _acTrack.AccessLogger.Debug("barcodeValue:  " + barcodeValue);

                    // Printing comes before every database write, so a print failure aborts before
                    // any visitor, ticket or counter record is written.
                    PrintObject po = new PrintObject(0);

                    po.printTicketToTicketing(barcodeValue, printerDriver, printerName, templateLocation);

                    int visitorNumber = visitors.GetNextVisitorNumber();

                    _acTrack.AccessLogger.Debug("GetNextVisitorNumber:  " + visitorNumber);

                    int idState = 1;

                    // The new barcode is passed as the second argument together with the next
                    // visitor number. The returned id links the ticket record written next.
                    string idVisitor = visitors.AddOrUpdateVisitor(visitorNumber, barcodeValue, string.Empty, idState.ToString(), Parameters.oidDocuments, string.Empty, string.Empty, string.Empty,
                                                                    true, true, Parameters.oidUsers, true, 0, Parameters.oidVisitors, Parameters.oidCardProfile,
                                                                    0, DateTime.Now.AddYears(-10), "", "", "", "", "", "", "", "", "", "", DateTime.Now, "", "", "", "", "",
                                                                    "", "", "", DateTime.Now, DateTime.Now, DateTime.Now, "", false);

                    _acTrack.AccessLogger.Debug("idVisitor:  " + idVisitor);

                    // Records the ticket against the device and the new visitor, using the current
                    // time.
                    visitors.AddVisitorsPrintTickets(barcodeValue, IdDevice, idVisitor, DateTime.Now);

                    // Updates the counter row when one was read earlier and inserts it when the
                    // seed was used. The saved value includes the check digit, which is why the
                    // next press truncates to twelve.
                    if (hasSavedVisitorsPrintTicketsLastNumber)
                    {
                        visitors.UpdateVisitorsPrintTicketsLastNumber(barcodeValue);
                    }
                    else
                    {
                        visitors.AddVisitorsPrintTicketsLastNumber(barcodeValue);
                    }
                }
                else
                {
                    _acTrack.AccessLogger.Error("There is no device tickets configuration in database for device with id " + IdDevice);
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("error process button click on kimaldi: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Appends a check digit computed over the first twelve characters with alternating weights
        /// 1 and 3, as in EAN-13. The string must be at least twelve characters long and those
        /// characters must all be decimal digits; otherwise indexing or int.Parse throws.
        /// Characters past the twelfth are kept in the result but are not weighted.
        /// </summary>
        private string calculateBarcodeCheckDigit(string code)
        {
            int[] codeArray = new int[12];

            codeArray[0] = int.Parse(code[0].ToString());
            codeArray[1] = int.Parse(code[1].ToString()) * 3;
            codeArray[2] = int.Parse(code[2].ToString());
            codeArray[3] = int.Parse(code[3].ToString()) * 3;
            codeArray[4] = int.Parse(code[4].ToString());
            codeArray[5] = int.Parse(code[5].ToString()) * 3;
            codeArray[6] = int.Parse(code[6].ToString());
            codeArray[7] = int.Parse(code[7].ToString()) * 3;
            codeArray[8] = int.Parse(code[8].ToString());
            codeArray[9] = int.Parse(code[9].ToString()) * 3;
            codeArray[10] = int.Parse(code[10].ToString());
            codeArray[11] = int.Parse(code[11].ToString()) * 3;

            int sumTotal = codeArray[0] + codeArray[1] + codeArray[2] + codeArray[3] + codeArray[4] + codeArray[5]
                + codeArray[6] + codeArray[7] + codeArray[8] + codeArray[9] + codeArray[10] + codeArray[11];

            // Example: 123456789012 weighs to 1+6+3+12+5+18+7+24+9+0+1+6 = 92, 92 % 10 = 2, so the
            // digit is 8 and the result is 1234567890128. The outer modulo turns a sum already
            // divisible by ten into 0 rather than 10; for example, a sum of 90 gives (10-0)%10 =
            // 0.
            int checkDigit = (10 - (sumTotal % 10)) % 10;
            return code + checkDigit;
        }

        /// <summary>
        /// Decides whether now lies inside today's opening window for the gate row. When today is
        /// marked open, hasSchedule becomes true and the out dates hold today's open and close
        /// times. Example: a day marked open with times 08:00 and 18:00 gives true at 12:00 and
        /// false at 19:00, with hasSchedule true in both cases.
        /// </summary>
        private bool checkIfNeedToProcessSchedule(DataRow gateRow, out DateTime startDate, out DateTime endDate, out bool hasSchedule)
        {
            // These midnight defaults make the final range test fail whenever today is not an open
            // day or the row could not be read, since now cannot be both after and before the same
            // instant.
            startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
            endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
            hasSchedule = false;

            try
            {
                // All seven day flags and all fourteen time columns are converted before the day
                // is chosen. A bad value in any day's column therefore throws even on a different
                // day, and the catch then leaves the midnight defaults in place.
                bool openMonday = Convert.ToBoolean(gateRow["openMonday"]);
                bool openTuesday = Convert.ToBoolean(gateRow["openTuesday"]);
                bool openWednesday = Convert.ToBoolean(gateRow["openWednesday"]);
                bool openThursday = Convert.ToBoolean(gateRow["openThursday"]);
                bool openFriday = Convert.ToBoolean(gateRow["openFriday"]);
                bool openSaturday = Convert.ToBoolean(gateRow["openSaturday"]);
                bool openSunday = Convert.ToBoolean(gateRow["openSunday"]);

                DateTime openGateTimeMonday = Convert.ToDateTime(gateRow["openGateTimeMonday"]);
                DateTime closeGateTimeMonday = Convert.ToDateTime(gateRow["closeGateTimeMonday"]);
                DateTime openGateTimeTuesday = Convert.ToDateTime(gateRow["openGateTimeTuesday"]);
                DateTime closeGateTimeTuesday = Convert.ToDateTime(gateRow["closeGateTimeTuesday"]);
                DateTime openGateTimeWednesday = Convert.ToDateTime(gateRow["openGateTimeWednesday"]);
                DateTime closeGateTimeWednesday = Convert.ToDateTime(gateRow["closeGateTimeWednesday"]);
                DateTime openGateTimeThursday = Convert.ToDateTime(gateRow["openGateTimeThursday"]);
                DateTime closeGateTimeThursday = Convert.ToDateTime(gateRow["closeGateTimeThursday"]);
                DateTime openGateTimeFriday = Convert.ToDateTime(gateRow["openGateTimeFriday"]);
                DateTime closeGateTimeFriday = Convert.ToDateTime(gateRow["closeGateTimeFriday"]);
                DateTime openGateTimeSaturday = Convert.ToDateTime(gateRow["openGateTimeSaturday"]);
                DateTime closeGateTimeSaturday = Convert.ToDateTime(gateRow["closeGateTimeSaturday"]);
                DateTime openGateTimeSunday = Convert.ToDateTime(gateRow["openGateTimeSunday"]);
                DateTime closeGateTimeSunday = Convert.ToDateTime(gateRow["closeGateTimeSunday"]);

                // Only the hour, minute and second of the stored times are used; their date part
                // is replaced with today's date.
                switch (DateTime.Now.DayOfWeek)
                {
                    case DayOfWeek.Monday:
                        if (openMonday)
                        {
                            hasSchedule = true;
                            startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, openGateTimeMonday.Hour, openGateTimeMonday.Minute, openGateTimeMonday.Second);
                            endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, closeGateTimeMonday.Hour, closeGateTimeMonday.Minute, closeGateTimeMonday.Second);
                        }
                        break;
                    case DayOfWeek.Tuesday:
                        if (openTuesday)
                        {
                            hasSchedule = true;
                            startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, openGateTimeTuesday.Hour, openGateTimeTuesday.Minute, openGateTimeTuesday.Second);
                            endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, closeGateTimeTuesday.Hour, closeGateTimeTuesday.Minute, closeGateTimeTuesday.Second);
                        }
                        break;
                    case DayOfWeek.Wednesday:
                        if (openWednesday)
                        {
                            hasSchedule = true;
                            startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, openGateTimeWednesday.Hour, openGateTimeWednesday.Minute, openGateTimeWednesday.Second);
                            endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, closeGateTimeWednesday.Hour, closeGateTimeWednesday.Minute, closeGateTimeWednesday.Second);
                        }
                        break;
                    case DayOfWeek.Thursday:
                        if (openThursday)
                        {
                            hasSchedule = true;
                            startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, openGateTimeThursday.Hour, openGateTimeThursday.Minute, openGateTimeThursday.Second);
                            endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, closeGateTimeThursday.Hour, closeGateTimeThursday.Minute, closeGateTimeThursday.Second);
                        }
                        break;
                    case DayOfWeek.Friday:
                        if (openFriday)
                        {
                            hasSchedule = true;
                            startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, openGateTimeFriday.Hour, openGateTimeFriday.Minute, openGateTimeFriday.Second);
                            endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, closeGateTimeFriday.Hour, closeGateTimeFriday.Minute, closeGateTimeFriday.Second);
                        }
                        break;
                    case DayOfWeek.Saturday:
                        if (openSaturday)
                        {
                            hasSchedule = true;
                            startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, openGateTimeSaturday.Hour, openGateTimeSaturday.Minute, openGateTimeSaturday.Second);
                            endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, closeGateTimeSaturday.Hour, closeGateTimeSaturday.Minute, closeGateTimeSaturday.Second);
                        }
                        break;
                    case DayOfWeek.Sunday:
                        if (openSunday)
                        {
                            hasSchedule = true;
                            startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, openGateTimeSunday.Hour, openGateTimeSunday.Minute, openGateTimeSunday.Second);
                            endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, closeGateTimeSunday.Hour, closeGateTimeSunday.Minute, closeGateTimeSunday.Second);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("Error getting timeToKeepDoorOpen from config.", ex);
            }

            // Both bounds are exclusive, so at exactly the open time or exactly the close time the
            // result is false.
            if (DateTime.Now > startDate && DateTime.Now < endDate)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks every device and applies its gate's schedule to those that are enabled and of type
        /// Inbio160, using the first gate row found for each. Disabled devices, devices of other
        /// types and devices without a gate row are skipped.
        /// </summary>
        private void _device_OnInbioReaderSchedule(object state)
        {
            foreach (String id in _acTrack.Devs.AllDevices.Keys)
            {
                DeviceConnection device = (DeviceConnection)_acTrack.Devs.AllDevices[id];

                if (!device.Enable)
                {
                    continue;
                }

                if (device.DeviceType == DeviceConnection.DevicesType.Inbio160)
                {
                    Gates gates = new Gates();
                    DataTable gateRows = gates.GetGatesDetailsByDevice(device.IdDevice);
                    if (gateRows != null && gateRows.Rows.Count > 0)
                    {
                        DataRow gateRow = gateRows.Rows[0];

                        string idDeviceOpen = gateRow["idDeviceOpen"].ToString();
                        string relayOpenString = gateRow["relayOpen"].ToString();
                        // Maps the relay column to relay number 1–4 by comparing it with the
                        // configured relay ids; a value that matches none of them leaves 0.
                        int relayOpen = 0;
                        if (relayOpenString == Parameters.oidRelay1)
                        {
                            relayOpen = 1;
                        }
                        else if (relayOpenString == Parameters.oidRelay2)
                        {
                            relayOpen = 2;
                        }
                        else if (relayOpenString == Parameters.oidRelay3)
                        {
                            relayOpen = 3;
                        }
                        else if (relayOpenString == Parameters.oidRelay4)
                        {
                            relayOpen = 4;
                        }
                        string idDeviceClose = gateRow["idDeviceClose"].ToString();
                        string relayCloseString = gateRow["relayClose"].ToString();
                        bool openHolidays = Convert.ToBoolean(gateRow["openHolidays"]);
                        // A missing or unconvertible lastOpen, such as a database null, falls back
                        // to one day ago. With an open time under a day, the gate then counts as
                        // opened long enough ago for the close tests below.
                        DateTime lastOpen = DateTime.Now.AddDays(-1);
                        try
                        {
                            lastOpen = Convert.ToDateTime(gateRow["lastOpen"]);
                        }
                        catch
                        {
                            lastOpen = DateTime.Now.AddDays(-1);
                        }
                        DateTime lastClose = DateTime.Now.AddDays(-1);
                        try
                        {
                            lastClose = Convert.ToDateTime(gateRow["lastClose"]);
                        }
                        catch
                        {
                            lastClose = DateTime.Now.AddDays(-1);
                        }
                        // openTime is a number of seconds, since it is later added with
                        // AddSeconds.
                        int openTime = Convert.ToInt32(gateRow["openTime"]);

                        DateTime startDate = DateTime.Now;
                        DateTime endDate = DateTime.Now;
                        bool hasSchedule = false;
                        // hasSchedule tells whether today is an open day at all; the return value
                        // tells whether now is inside the window. endDate is today's close time.
                        bool isMidSchedule = checkIfNeedToProcessSchedule(gateRow, out startDate, out endDate, out hasSchedule);

                        bool processCloseOpen = true;

                        // Inside the window, the gate is opened again and lastOpen is set to now
                        // on every pass. processCloseOpen is cleared so that no close is recorded
                        // while the window lasts.
                        if (isMidSchedule)
                        {
                            processCloseOpen = false;

                            gates.UpdateGatesLastOpen(gateRow["idGates"].ToString(), DateTime.Now);

                            DeviceConnection device1 = (DeviceConnection)_deviceList[idDeviceOpen];
                            // Opens the gate through the connection held in _deviceList under the
                            // gate's open device id. The last argument here is 35, where the UHF
                            // handlers pass -1.
                            _acTrack.Devs.GrantAccess(idDeviceOpen, device1, relayOpen, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDeviceOpen), 35);
                        }

                        // After the window on an open day, a close is recorded once openTime
                        // seconds have passed since the last open. Two more conditions apply: the
                        // last close must lie before today's close time, and the gate must be
                        // recorded as open (lastClose earlier than lastOpen). Only the database
                        // timestamp changes here; no relay is driven.
                        if (!isMidSchedule && hasSchedule)
                        {
                            if (lastOpen.AddSeconds(openTime) < DateTime.Now && lastClose < endDate)
                            {
                                if (lastClose < lastOpen)
                                {
                                    gates.UpdateGatesLastClose(gateRow["idGates"].ToString(), DateTime.Now);
                                }
                            }
                        }

                        // Runs whenever the gate is not inside its window, with the same
                        // conditions except the endDate bound. On days without a schedule, a gate
                        // opened elsewhere is therefore still marked closed once openTime has
                        // elapsed.
                        if (processCloseOpen)
                        {
                            if (lastOpen.AddSeconds(openTime) < DateTime.Now)
                            {
                                if (lastClose < lastOpen)
                                {
                                    gates.UpdateGatesLastClose(gateRow["idGates"].ToString(), DateTime.Now);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies one gate's schedule when the UHF reader for that device raises its schedule
        /// event; events from the two listed device ids are dropped before any lookup. Unlike the
        /// Inbio path, this handler drives both relays: the open relay at the start of the window
        /// and the close relay once the gate has been open for openTime seconds. Exceptions are
        /// logged by the catch.
        /// </summary>
        private void _device_OnUHFReaderSchedule(object sender, UHFReaderSchedule e)
        {
            try
            {
                if (e.IdDevice == "eb6ee364-2a31-4285-bc0f-3130361bd346" || e.IdDevice == "156a16be-c65e-4ee0-8d41-ed0d81ece2c2")
                {
                    return;
                }

                Gates gates = new Gates();
                DataTable gateRows = gates.GetGatesDetailsByDevice(e.IdDevice);
                if (gateRows != null && gateRows.Rows.Count > 0)
                {
                    DataRow gateRow = gateRows.Rows[0];

                    string idDeviceOpen = gateRow["idDeviceOpen"].ToString();
                    string relayOpenString = gateRow["relayOpen"].ToString();
                    int relayOpen = 0;
                    if (relayOpenString == Parameters.oidRelay1)
                    {
                        relayOpen = 1;
                    }
                    else if (relayOpenString == Parameters.oidRelay2)
                    {
                        relayOpen = 2;
                    }
                    else if (relayOpenString == Parameters.oidRelay3)
                    {
                        relayOpen = 3;
                    }
                    else if (relayOpenString == Parameters.oidRelay4)
                    {
                        relayOpen = 4;
                    }
                    string idDeviceClose = gateRow["idDeviceClose"].ToString();
                    string relayCloseString = gateRow["relayClose"].ToString();
                    // Close relay mapping, by the same rule as the open relay: an unmatched value
                    // leaves 0.
                    int relayClose = 0;
                    if (relayCloseString == Parameters.oidRelay1)
                    {
                        relayClose = 1;
                    }
                    else if (relayCloseString == Parameters.oidRelay2)
                    {
                        relayClose = 2;
                    }
                    else if (relayCloseString == Parameters.oidRelay3)
                    {
                        relayClose = 3;
                    }
                    else if (relayCloseString == Parameters.oidRelay4)
                    {
                        relayClose = 4;
                    }
                    bool openHolidays = Convert.ToBoolean(gateRow["openHolidays"]);
                    DateTime lastOpen = DateTime.Now.AddDays(-1);
                    try
                    {
                        lastOpen = Convert.ToDateTime(gateRow["lastOpen"]);
                    }
                    catch
                    {
                        lastOpen = DateTime.Now.AddDays(-1);
                    }
                    DateTime lastClose = DateTime.Now.AddDays(-1);
                    try
                    {
                        lastClose = Convert.ToDateTime(gateRow["lastClose"]);
                    }
                    catch
                    {
                        lastClose = DateTime.Now.AddDays(-1);
                    }
                    int openTime = Convert.ToInt32(gateRow["openTime"]);

                    DateTime startDate = DateTime.Now;
                    DateTime endDate = DateTime.Now;
                    bool hasSchedule = false;
                    bool isMidSchedule = checkIfNeedToProcessSchedule(gateRow, out startDate, out endDate, out hasSchedule);

                    bool processCloseOpen = true;

                    if (isMidSchedule)
                    {
                        processCloseOpen = false;

                        // Opens only once per window. The branch runs when the last open predates
                        // today's start time or the gate has been recorded closed since then.
                        // Example: window 08:00–18:00, lastOpen yesterday; the first event after
                        // 08:00 opens the gate and sets lastOpen to now, so later events in the
                        // same window skip this branch.
                        if (lastOpen < startDate || lastOpen < lastClose)
                        {
                            gates.UpdateGatesLastOpen(gateRow["idGates"].ToString(), DateTime.Now);

                            DeviceConnection device = (DeviceConnection)_deviceList[idDeviceOpen];
                            _acTrack.Devs.GrantAccess(idDeviceOpen, device, relayOpen, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDeviceOpen), -1);
                        }
                    }

                    // After today's window, if the gate has been open longer than openTime and its
                    // last close is before today's close time, the close relay fires.
                    // processCloseOpen is then cleared so the general close below does not fire a
                    // second time in the same event.
                    if (!isMidSchedule && hasSchedule)
                    {
                        if (lastOpen.AddSeconds(openTime) < DateTime.Now && lastClose < endDate)
                        {
                            if (lastClose < lastOpen)
                            {
                                processCloseOpen = false;
                                gates.UpdateGatesLastClose(gateRow["idGates"].ToString(), DateTime.Now);

                                DeviceConnection device = (DeviceConnection)_deviceList[idDeviceClose];
                                _acTrack.Devs.GrantAccess(idDeviceClose, device, relayClose, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDeviceClose), -1);
                            }
                        }
                    }

                    // General close, which also covers gates opened outside a schedule, such as by
                    // a tag read. Once lastOpen plus openTime has passed and no close has been
                    // recorded since, it records the close and drives the close relay. Example:
                    // openTime 10 and lastOpen 09:00:00 with an older lastClose; an event at
                    // 09:00:11 closes the gate, while one at 09:00:09 does not.
                    if (processCloseOpen)
                    {
                        if (lastOpen.AddSeconds(openTime) < DateTime.Now)
                        {
                            if (lastClose < lastOpen)
                            {
                                gates.UpdateGatesLastClose(gateRow["idGates"].ToString(), DateTime.Now);

                                DeviceConnection device = (DeviceConnection)_deviceList[idDeviceClose];
                                _acTrack.Devs.GrantAccess(idDeviceClose, device, relayClose, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDeviceClose), -1);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("Error process schedule UHF", ex);
            }
        }

        /// <summary>
        /// Returns false on Saturdays, Sundays and dates found in the holiday table, and true
        /// otherwise. The holiday table is reloaded on every call. Its keys must be dates at
        /// midnight, since they are matched against DateTime.Now.Date.
        /// </summary>
        private bool checkSchedule()
        {
            DateTime writeDateTime = DateTime.Now;

            if (writeDateTime.DayOfWeek == DayOfWeek.Saturday || writeDateTime.DayOfWeek == DayOfWeek.Sunday)
            {
                _acTrack.AccessLogger.Debug("Weekend, does not process schedule");
                return false;
            }

            Holidays holidays = new Holidays();
            holidays.LoadAllHolidays();

            if (holidays.AllHolidays.ContainsKey(DateTime.Now.Date))
            {
                _acTrack.AccessLogger.Debug("Holiday, does not process schedule");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handles a UHF tag read at a gate device. It resolves the tag to an employee, checks
        /// access, opens the gate when access is granted, and broadcasts a movement message for
        /// each outcome. When the device has no gate row, nothing is opened or broadcast.
        /// </summary>
        private void _device_OnTagUHFReceived(object sender, TagUHFReceived e)
        {
            try
            {
                Gates gates = new Gates();
                DataTable gateRows = gates.GetGatesDetailsByDevice(e.IdDevice);
                if (gateRows != null && gateRows.Rows.Count > 0)
                {
                    DataRow gateRow = gateRows.Rows[0];

                    string idDeviceOpen = gateRow["idDeviceOpen"].ToString();
                    string relayOpenString = gateRow["relayOpen"].ToString();
                    int relayOpen = 0;
                    if (relayOpenString == Parameters.oidRelay1)
                    {
                        relayOpen = 1;
                    }
                    else if (relayOpenString == Parameters.oidRelay2)
                    {
                        relayOpen = 2;
                    }
                    else if (relayOpenString == Parameters.oidRelay3)
                    {
                        relayOpen = 3;
                    }
                    else if (relayOpenString == Parameters.oidRelay4)
                    {
                        relayOpen = 4;
                    }

                    string tag = e.TagNumber;

                    _acTrack.AccessLogger.Debug("Process tag: " + tag);

                    OnlineMoviments_SC omsg;

                    Employees employees = new Employees();
                    // An unknown tag and a tag whose employee row is missing both end in an
                    // access-denied message with employee number -1.
                    DataTable tagRows = employees.GetEmployeeTag(tag);

                    if (tagRows != null && tagRows.Rows.Count > 0)
                    {
                        DataTable employeeRows = employees.GetEmployee(tagRows.Rows[0]["idEmployees"].ToString(), false);

                        if (employeeRows != null && employeeRows.Rows.Count > 0)
                        {
                            int empNumber = Convert.ToInt32(employeeRows.Rows[0]["number"]);
                            Doors doors = new Doors();
                            Hashtable doorsGroupsHash = new Hashtable();
                            // Door data for this device is loaded into a table keyed by device id.
                            // The -1 entry of the inner table is passed to the access check; if
                            // the device has no entry, the lookup throws into the catch.
                            doorsGroupsHash = doors.GetDeviceDoors(doorsGroupsHash, e.IdDevice);
                            // The decision uses the global holiday, vacation, absence and
                            // tolerance parameters together with the current time and this device.
                            bool hasAccess = employees.HasEmployeeAccess(empNumber, e.IdDevice, DateTime.Now, 1, (Doors)((Hashtable)doorsGroupsHash[e.IdDevice])[-1], _acTrack.Param.AllowAccessOnHolidays, _acTrack.Param.AllowAccessOnVacations, _acTrack.Param.AllowAccessOnAbsences, false, _acTrack.Param.ToleranceEntry, _acTrack.Param.ToleranceOut, true, true, -1, -1, -1, -1, "-1");
                            if (hasAccess)
                            {
                                // Setting lastOpen here is what lets the UHF schedule handler
                                // close the gate again after openTime seconds.
                                gates.UpdateGatesLastOpen(gateRow["idGates"].ToString(), DateTime.Now);

                                _acTrack.AccessLogger.Debug("Acesso garantido ao utilizador: ");
                                DeviceConnection device = (DeviceConnection)_deviceList[idDeviceOpen];
                                _acTrack.Devs.GrantAccess(idDeviceOpen, device, relayOpen, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDeviceOpen), -1);

                                // The movement type, direction and info text come from
                                // employees.EmpMoviments as it stands after the access check.
                                omsg = new OnlineMoviments_SC(DateTime.Now.ToString(
                                            "yyyy-MM-dd HH:mm:ss"),
                                            empNumber.ToString(), employeeRows.Rows[0]["name"].ToString(), Moviments.GetMovimentTypeStr(((Moviments)employees.EmpMoviments).MovimentType),
                                            e.DeviceName, "", Moviments.GetMovimentDirectionStr(((Moviments)employees.EmpMoviments).MovimentsDirectionType),
                                            ((Moviments)employees.EmpMoviments).InfoString, ((Moviments)employees.EmpMoviments).MovimentType.ToString(),
                                            "");


                            }
                            else
                            {
                                _acTrack.AccessLogger.Debug("Utilizador sem permissão de acesso: ");
                                // A denied read keeps the direction and info text from
                                // EmpMoviments but forces the access-denied type text. The type
                                // code passed near the end still comes from EmpMoviments.
                                omsg = new OnlineMoviments_SC(DateTime.Now.ToString(
                                            "yyyy-MM-dd HH:mm:ss"),
                                            empNumber.ToString(), employeeRows.Rows[0]["name"].ToString(), Moviments.GetMovimentTypeStr(Parameters.oidMovimentsTypeAccessDenied),
                                            e.DeviceName, "", Moviments.GetMovimentDirectionStr(((Moviments)employees.EmpMoviments).MovimentsDirectionType), ((Moviments)employees.EmpMoviments).InfoString, ((Moviments)employees.EmpMoviments).MovimentType.ToString(),
                                            "");
                            }
                        }
                        else
                        {
                            _acTrack.AccessLogger.Debug("Utilizador não reconhecido: ");
                            // Unrecognised employee: fixed values are sent, with entry direction
                            // and the unknown info text.
                            omsg = new OnlineMoviments_SC(DateTime.Now.ToString(
                                        "yyyy-MM-dd HH:mm:ss"),
                                        "-1", "DESCONHECIDO", Moviments.GetMovimentTypeStr(Parameters.oidMovimentsTypeAccessDenied),
                                        e.DeviceName, "", Moviments.GetMovimentDirectionStr(Parameters.oidMovimentsDirectionEntry), Moviments.GetMovInfoString(Moviments.MovInfoString.Unknown), Parameters.oidMovimentsTypeAccessDenied.ToString(),
                                        "");
                        }
                    }
                    else
                    {
                        _acTrack.AccessLogger.Debug("Tag não reconhecida: ");
                        omsg = new OnlineMoviments_SC(DateTime.Now.ToString(
                                                        "yyyy-MM-dd HH:mm:ss"),
                                                        "-1", "DESCONHECIDO", Moviments.GetMovimentTypeStr(Parameters.oidMovimentsTypeAccessDenied),
                                                        e.DeviceName, "", Moviments.GetMovimentDirectionStr(Parameters.oidMovimentsDirectionEntry),
                                                        Moviments.GetMovInfoString(Moviments.MovInfoString.Unknown), Parameters.oidMovimentsTypeAccessDenied.ToString(),
                                                        "");
                    }
                    // omsg is assigned in every branch above, so each read that reaches a gate row
                    // produces one broadcast unless an exception intervenes.
                    broadcastTCPMessage(omsg.GetByteListFromObject());
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("Error process tag UHF", ex);
            }
        }
    }
}
