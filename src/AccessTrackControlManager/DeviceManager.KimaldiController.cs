/*
 * Handles events from card-reader controllers: card reads, digital-input changes and door-status
 * changes. What happens to a card read depends on configuration and on the device's authentication
 * type. It is either validated externally, checked against stored visitor tickets, or matched to
 * an employee or visitor and handed to ProcessNewMoviment. Digital-input events keep a per-device
 * snapshot in _deviceDigitalInputs, drive the sirens and the emergency-door sound, and feed the
 * shared _in_Out_Sequence, which decides whether a parking lot's occupation goes up or down.
 * Occupation and door changes go to connected clients through broadcastTCPMessage.
 */
using System;
using System.Collections;
using System.Data;
using DeviceConnections;
using PanelDeviceConnection;
using AccessLogic;
using AccessLogic.AccessCore;
using AccessLogic.AccessEntities;
using AccessLogic.AccessDevices;
using KimaldiKeyboardManager;
using SupremaServer;
using VirdiServer;
using TCP_Messages.ServerToClientMessages;
using log4net;
using System.Configuration;
using System.IO.Ports;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {

        /// <summary>
        /// Handles one card read. When _acTrack.validateExternal is set, the ticket goes to
        /// validateWebServiceTicket and then to ProcessExternalMoviment, whatever the device's
        /// authentication type. Otherwise Card and CardPass devices get the visitor-ticket check
        /// (when enabled) and then the employee/visitor lookup. Fingerprint devices ignore the
        /// read, and FingerprintPass devices start a keypad password prompt. Any other
        /// authentication type does nothing.
        /// </summary>
        void _device_OnCardVerifyKimaldi(object sender, CardVerifyKimaldiEventArgs e)
        {

            Devices aDevice = new Devices();
            CardRequisition aCard = new CardRequisition();
            // -1 means no user was found; it stays -1 if neither the employee lookup nor the
            // visitor card requisition supplies a number.
            int idUserFromCard = -1;

            // Read before the external branch but only used in the else branch.
            KeyboardManager.AutenticationType deviceAuthType = aDevice.GetAutenticationType(e.IdDevice);

            if (_acTrack.validateExternal)
            {
                string allCardInfo = e.AllCardInfo;                
                bool validateCard = _acTrack.validateWebServiceTicket(allCardInfo);
                _acTrack.AccessLogger.Debug("_device_OnCardVerifyKimaldi: e.IdDevice: " + e.IdDevice + "  e.DoorType: " + (int)e.DoorType);
                // _deviceDoors holds one Hashtable per device, keyed by door type as an int; the
                // event's door type picks the Doors object this read belongs to.
                Doors aDoor = (Doors)((Hashtable)_deviceDoors[e.IdDevice])[(int)e.DoorType];
                // The web-service result is passed in as a flag rather than acted on here, so
                // granting or denying is left to ProcessExternalMoviment.
                ProcessExternalMoviment(validateCard, allCardInfo, e.IdDevice, e.IpAddressDevice, DateTime.Now, Devices.GetDeviceName(_acTrack.Devs.DtDevices, e.IdDevice), (int)Moviments.MovMaterializationType.MovCard, aDoor, true, aCard, ((DeviceConnection)_acTrack.Devs.AllDevices[e.IdDevice]).DigitalInput, e.CommonIdDevice);
            }
            else
            {
                if (deviceAuthType == KeyboardManager.AutenticationType.CardPass || deviceAuthType == KeyboardManager.AutenticationType.Card) //just card number or Card + Code
                {
                    Doors aDoor = (Doors)((Hashtable)_deviceDoors[e.IdDevice])[(int)e.DoorType];

                    // Convert.ToBoolean of a missing setting gives false, so the visitor-ticket
                    // check runs only when VerifyQualeno is configured as true.
                    if (Convert.ToBoolean(ConfigurationManager.AppSettings["VerifyQualeno"]) == true)
                    {
                       

                        // Only card strings starting with "560" are looked up as printed visitor
                        // tickets. Any other card, or a "560" card with no ticket row, falls
                        // through to the employee lookup further down.
                        if (e.AllCardInfo.StartsWith("560"))
                        {
                            Visitors aV = new Visitors();
                            _acTrack.AccessLogger.Debug("Barcode number, check permissions direct in dailly table");

                            // All ticket fields below are read from the first row only.
                            DataTable dt = aV.GetVisitorsTickets(e.AllCardInfo);

                            if (dt != null && dt.Rows.Count > 0)
                            {
                                _acTrack.AccessLogger.Debug("Ticket exist, number: " + e.AllCardInfo);

                                //verificar permissões no dia e horario actual
                                _acTrack.AccessLogger.Debug("VerifyQualeno");

                                // dtNow is captured once and used for the day, month, year and
                                // time of every VisitorMoviments record written in this branch;
                                // the time-window checks read the clock again.
                                DateTime dtNow = DateTime.Now;// current datetime
                                DateTime datePrint = Convert.ToDateTime(dt.Rows[0]["datePrint"]);

                                string cardNumber = e.AllCardInfo;
                                string idVisitorsPrintTickets = dt.Rows[0]["idVisitorsPrintTickets"].ToString();
                                string idDevicePrint = dt.Rows[0]["idDevices"].ToString();
                                string idDevice = e.IdDevice;
                                string idVisitors = dt.Rows[0]["idVisitors"].ToString();
                                bool alreadyEnter = Convert.ToBoolean(dt.Rows[0]["alreadyEnter"]);
                                bool alreadyExit = Convert.ToBoolean(dt.Rows[0]["alreadyExit"]);

                                VisitorMoviments vM = new VisitorMoviments();
     

                                _acTrack.AccessLogger.Debug("DateTime.Now.Date: " + dtNow.ToString("yyyy-MM-dd HH:mm:ss"));
                                _acTrack.AccessLogger.Debug("datePrint: " + datePrint.ToString("yyyy-MM-dd HH:mm:ss"));
                                _acTrack.AccessLogger.Debug("aDoor.DoorMovimentType: " + aDoor.DoorMovimentType);
                                _acTrack.AccessLogger.Debug("idDevice: " + idDevice);
                                _acTrack.AccessLogger.Debug("idDevicePrint: " + idDevicePrint);
                                _acTrack.AccessLogger.Debug("idVisitors: " + idVisitors);
                                _acTrack.AccessLogger.Debug("cardNumber: " + cardNumber);
                                _acTrack.AccessLogger.Debug("alreadyEnter: " + alreadyEnter);
                                _acTrack.AccessLogger.Debug("alreadyExit: " + alreadyExit);

                                //entrada
                                if (DateTime.Now > datePrint.AddMinutes(15) && (aDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeEntry || aDoor.DoorMovimentType == Parameters.oidMovimentsDirectionEntry))
                                {
                                    // Reached when an entry door is used more than 15 minutes
                                    // after the ticket was printed. Example: printed at 10:00, an
                                    // entry at 10:10 passes, an entry at 10:20 is denied here with
                                    // MovInfoString30.
                                    _acTrack.AccessLogger.Debug("Access Denied because of entry after 15min");
                                    // Each denial follows the same pattern: record an AccessDenied
                                    // visitor movement with its own MovInfoString code, log it,
                                    // and return before any relay is driven.
                                    vM = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Parameters.oidMovimentsTypeAccessDenied, idDevice,  String.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.MovInfoString30), aDoor, aDoor.DoorMovimentType, cardNumber);
                                    vM.AddMoveDB(false);
                                    _acTrack.AccessLogger.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + " expired: idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);
                                    return;
                                }

                                //existe ticket na daily e esta entre os horarios validos
                                if (DateTime.Now > datePrint.AddMinutes(60))
                                {
                                    // Applies to entry and exit doors alike, although entries are
                                    // already stopped by the 15-minute check. Example: printed at
                                    // 10:00, an exit at 10:50 passes, an exit at 11:05 is denied
                                    // with MovInfoString29.
                                    _acTrack.AccessLogger.Debug("Access Denied because of card expired");
                                    vM = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Parameters.oidMovimentsTypeAccessDenied, idDevice, String.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.MovInfoString29), aDoor, aDoor.DoorMovimentType, cardNumber);
                                    vM.AddMoveDB(false);
                                    _acTrack.AccessLogger.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + " expired: idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);
                                    return;
                                }
                                //Caso access denied pois o visitante tentou usar 2x a entrada
                                if (alreadyEnter && (aDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeEntry || aDoor.DoorMovimentType == Parameters.oidMovimentsDirectionEntry))
                                {
                                    // alreadyEnter comes from the ticket row and is set when an
                                    // entry is granted, so a second entry on the same ticket is
                                    // refused with MovInfoString28.
                                    _acTrack.AccessLogger.Debug("Access Denied because of dual entry");
                                    vM = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Parameters.oidMovimentsTypeAccessDenied, idDevice, String.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.MovInfoString28), aDoor, aDoor.DoorMovimentType, cardNumber);
                                    vM.AddMoveDB(false);
                                    _acTrack.AccessLogger.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + ": idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);
                                    return;
                                }

                                //Caso access denied pois o visitante tentou sair sem primeiro ter entrado
                                if (alreadyEnter == false && (aDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeExit || aDoor.DoorMovimentType == Parameters.oidMovimentsDirectionExit))
                                {
                                    // An exit is refused with MovInfoString27 unless an entry was
                                    // granted first on this ticket.
                                    _acTrack.AccessLogger.Debug("Access Denied because no entry before exit");
                                    vM = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Parameters.oidMovimentsTypeAccessDenied, idDevice, String.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.MovInfoString27), aDoor, aDoor.DoorMovimentType, cardNumber);
                                    vM.AddMoveDB(false);
                                    _acTrack.AccessLogger.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + ": idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);
                                    return;
                                }
                                //Caso access denied pois o visitante tentou sair com exit ja realizado
                                if (alreadyExit && (aDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeExit || aDoor.DoorMovimentType == Parameters.oidMovimentsDirectionExit))
                                {
                                    // An exit is allowed once per ticket; a repeat is refused with
                                    // MovInfoString26.
                                    _acTrack.AccessLogger.Debug("Access Denied because of dual exit");
                                    vM = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Parameters.oidMovimentsTypeAccessDenied, idDevice, String.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.MovInfoString26), aDoor, aDoor.DoorMovimentType, cardNumber);
                                    vM.AddMoveDB(false);
                                    _acTrack.AccessLogger.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + ": idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);
                                    return;
                                }

                                //caso para validar se o visitante tentou entrar em um aparelho diferente do onde fez o primeiro print do ticket
                                if (aDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeEntry || aDoor.DoorMovimentType == Parameters.oidMovimentsDirectionEntry)
                                {
                                    // Entry must happen at the device that printed the ticket. The
                                    // ids are compared as plain strings, so any difference in case
                                    // or format counts as a different device.
                                    if (idDevice != idDevicePrint)
                                    {
                                        _acTrack.AccessLogger.Debug("Access Denied because visitors does not print ticket on this device");
                                        vM = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Parameters.oidMovimentsTypeAccessDenied, idDevice, String.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.MovInfoString13), aDoor, aDoor.DoorMovimentType, cardNumber);
                                        vM.AddMoveDB(false);
                                        _acTrack.AccessLogger.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + ": idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);
                                        return;
                                    }
                                }

                                // caso para verificar se o visitante se encontra no parque corretamente
                                bool canAccess = true;
                                // canAccess starts true, so only exit doors are checked here. An
                                // exit is denied only when the printing device belongs to one of
                                // the hard-coded device groups below and the exit device is
                                // outside that group. A ticket printed on a device in none of the
                                // groups can leave at any exit door.
                                if (aDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeExit || aDoor.DoorMovimentType == Parameters.oidMovimentsDirectionExit)
                                {
                                    _acTrack.AccessLogger.Debug("id device visitor is in: " + idDevicePrint);


                                    // First group of two device ids. A ticket printed on either
                                    // one may exit only at either of the same two devices; every
                                    // other device, listed or not, is denied.
                                    if (idDevicePrint == "d3ccff05-4988-43a9-994c-926d6b1c3940" || idDevicePrint == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e")
                                    {
                                        _acTrack.AccessLogger.Debug("Visitor is on PRAGAL");
                                        // The debug messages name the device being used so the log
                                        // shows which group refused the exit.
                                        if (idDevice == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e" || idDevice == "d3ccff05-4988-43a9-994c-926d6b1c3940")
                                        {
                                            _acTrack.AccessLogger.Debug("Visitor try to exit on PRAGAL. Permit Access!");
                                            canAccess = true;
                                        }
                                        else if (idDevice == "2b0d4069-7583-4add-8b11-dcd6edf49043" || idDevice == "f7638c8a-424c-4635-9408-664eb1612e81")
                                        {
                                            _acTrack.AccessLogger.Debug("Visitor try to exit on FOGUETEIRO. Denied Access!");
                                            canAccess = false;
                                        }
                                        else if (idDevice == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                        {
                                            _acTrack.AccessLogger.Debug("Visitor try to exit on CORROIOS. Denied Access!");
                                            canAccess = false;
                                        }
                                        else
                                        {
                                            _acTrack.AccessLogger.Debug("Visitor try to exit on ID DEVICE NOT RECOGNIZED. Denied Access!");
                                            canAccess = false;
                                        }
                                    }

                                    // Second group of two device ids, with the same rule: exit
                                    // only at one of these two devices.
                                    if (idDevicePrint == "2b0d4069-7583-4add-8b11-dcd6edf49043" || idDevicePrint == "f7638c8a-424c-4635-9408-664eb1612e81")
                                    {
                                        _acTrack.AccessLogger.Debug("Visitor is on FOGUETEIRO");
                                        //pode sair no fogueteito
                                        if (idDevice == "2b0d4069-7583-4add-8b11-dcd6edf49043" || idDevice == "f7638c8a-424c-4635-9408-664eb1612e81")
                                        {
                                            _acTrack.AccessLogger.Debug("Visitor try to exit on FOGUETEIRO. Permit Access!");
                                            canAccess = true;
                                        }
                                        else if (idDevice == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e" || idDevice == "d3ccff05-4988-43a9-994c-926d6b1c3940")
                                        {
                                            _acTrack.AccessLogger.Debug("Visitor try to exit on PRAGAL. Denied Access!");
                                            canAccess = false;
                                        }
                                        else if (idDevice == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                        {
                                            _acTrack.AccessLogger.Debug("Visitor try to exit on CORROIOS. Denied Access!");
                                            canAccess = false;
                                        }
                                        else
                                        {
                                            _acTrack.AccessLogger.Debug("Visitor try to exit on ID DEVICE NOT RECOGNIZED. Denied Access!");
                                            canAccess = false;
                                        }

                                    }

                                    // Third group, a single device: a ticket printed there may
                                    // exit only at that same device.
                                    if (idDevicePrint == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                    {
                                        _acTrack.AccessLogger.Debug("Visitor is on CORROIOS");
                                        if (idDevice == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                        {
                                            _acTrack.AccessLogger.Debug("Visitor try to exit on CORROIOS. Permit Access!");
                                            canAccess = true;
                                        }
                                        else if (idDevice == "2b0d4069-7583-4add-8b11-dcd6edf49043" || idDevice == "f7638c8a-424c-4635-9408-664eb1612e81")
                                        {
                                            _acTrack.AccessLogger.Debug("Visitor try to exit on FOGUETEIRO. Denied Access!");
                                            canAccess = false;
                                        }
                                        else if (idDevice == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e" || idDevice == "d3ccff05-4988-43a9-994c-926d6b1c3940")
                                        {
                                            _acTrack.AccessLogger.Debug("Visitor try to exit on PRAGAL. Denied Access!");
                                            canAccess = false;
                                        }
                                        else
                                        {
                                            _acTrack.AccessLogger.Debug("Visitor try to exit on ID DEVICE NOT RECOGNIZED. Denied Access!");
                                            canAccess = false;
                                        }

                                    }


                                }

                                // Any group mismatch records AccessDenied with MovInfoString14 and
                                // returns without opening the relay.
                                if (canAccess == false)
                                {
                                    vM = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Parameters.oidMovimentsTypeAccessDenied, idDevice, String.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.MovInfoString14), aDoor, aDoor.DoorMovimentType, cardNumber);
                                    vM.AddMoveDB(false);
                                    _acTrack.AccessLogger.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " is not in device: idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);
                                    return;
                                }
                                // From here the read is granted. The ticket's flags are updated
                                // first, then the granted movement is recorded, then the relay is
                                // opened.
                                _acTrack.AccessLogger.Debug("VerifyQualeno: Discount card ");

                                if (aDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeEntry || aDoor.DoorMovimentType == Parameters.oidMovimentsDirectionEntry)
                                {
                                    // Setting alreadyEnter before the relay opens means a later
                                    // read of the same ticket at an entry door is stopped by the
                                    // dual-entry check.
                                    aV.UpdateVisitorsPrintTicketsAlreadyEnter(idVisitorsPrintTickets);
                                }
                                else if (aDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeExit || aDoor.DoorMovimentType == Parameters.oidMovimentsDirectionExit)
                                {
                                    // Setting alreadyExit here makes a later exit on this ticket
                                    // fail the dual-exit check.
                                    aV.UpdateVisitorsPrintTicketsAlreadyExit(idVisitorsPrintTickets);
                                }



                                // Granted movements carry MovInfoStringEmpty as their info text.
                                vM = new VisitorMoviments(idVisitors, dtNow.Day, dtNow.Month, dtNow.Year, dtNow, Parameters.oidMovimentsTypeAccessGranted, idDevice, String.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.MovInfoStringEmpty), aDoor, aDoor.DoorMovimentType, cardNumber);
                                vM.AddMoveDB(false);
                                _acTrack.AccessLogger.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " access on parking lot device " + idDevice + "  idDoor : " + aDoor.IdDoor);

                                // The connection used to drive the relay is looked up by
                                // e.CommonIdDevice, while the device id passed is e.IdDevice.
                                // Manual-closing mode is read from the devices table for that id.
                                _acTrack.Devs.GrantAccess(idDevice, (DeviceConnection)_deviceList[e.CommonIdDevice], aDoor.RelayNumber, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDevice), -1);


                                // Returning here keeps a granted ticket from also going through
                                // the employee lookup below.
                                return;
                            }
                        }
                        
                    }




                    Employees aEmpl = new Employees();
                    // The card string is first matched against employee RFID cards; -1 means no
                    // employee holds it.
                    idUserFromCard = aEmpl.GetEmployeeEnrollEmployeeByRfidCard(e.AllCardInfo);

                    //Esta parte do cracha só é feita caso nao exista nenhum utilizador associado ao cartao para      aceder ao dispositivo
                    _acTrack.AccessLogger.Debug("User number from card kimaldi : " + idUserFromCard);

                    if (idUserFromCard == -1)
                    {
                        // With no employee match, the visitor card requisition for this card is
                        // loaded into aCard and its visitor number is used. aCard is passed on to
                        // ProcessNewMoviment in both cases.
                        aCard.GetVisitorCardRequisition(e.AllCardInfo, false);
                        idUserFromCard = aCard.VisitorNumber;

                    }

                    _acTrack.AccessLogger.Debug("_device_OnCardVerifyKimaldi: e.IdDevice: " + e.IdDevice + "  e.DoorType: " + (int)e.DoorType);

                    _acTrack.AccessLogger.Debug("aDoor:  " + aDoor.RelayNumber);
                    // Hands the read to ProcessNewMoviment with card as the materialization type,
                    // the door chosen above and the device's digital input; the trailing -1 and
                    // "-1" values are passed exactly as written.
                    ProcessNewMoviment(0, idUserFromCard, e.IdDevice, e.IpAddressDevice, DateTime.Now, Devices.GetDeviceName(_acTrack.Devs.DtDevices, e.IdDevice), (int)Moviments.MovMaterializationType.MovCard, aDoor, true, aCard, ((DeviceConnection)_acTrack.Devs.AllDevices[e.IdDevice]).DigitalInput, e.CommonIdDevice, -1, -1, -1, "-1");


                }
                else if (deviceAuthType == KeyboardManager.AutenticationType.Fingerprint) //Just Fingerprint
                {
                    // Fingerprint-only devices ignore card reads.
                    return;
                }
                else if (deviceAuthType == KeyboardManager.AutenticationType.FingerprintPass) //Fingerprint + Code
                {
                    ((KeyboardManager)_devicesKeyManagers[e.IdDevice]).StartKeysListen();
                    // The card number is stored in _readedCardNumber, a class field, so it
                    // outlives this handler while the keypad listens. After that the LCD shows the
                    // password prompt and the keypad manager's timer is stopped and started again.
                    _readedCardNumber = e.CardNumber.ToString();

                    ((DeviceConnection)_deviceList[e.IdDevice]).WriteToLCD(0, 0, "Introduza Password: ");
                    ((KeyboardManager)_devicesKeyManagers[e.IdDevice]).StopTimer();
                    ((KeyboardManager)_devicesKeyManagers[e.IdDevice]).StartTimer();
                }

            }

        }


        /// <summary>
        /// Handles a change of a device's digital inputs in three separate try blocks: logging,
        /// then per-device state and alarms, then parking-lot counting. A failure in one block
        /// doesn't stop the next, but the third block reads the snapshot the second one stores.
        /// </summary>
        void _device_OnKimaldiDigitalInput(object sender, KimaldiOnDigitalInputEventArgs e)
        {

            // Hashtable returns null for a missing key, so a device reporting fewer than four
            // inputs throws on ToString. The catch turns that into a debug message.
            try
            {
                _acTrack.AccessLogger.Debug("entry on _device_OnKimaldiDigitalInput! idDevice : " + e.IdDevice);
                _acTrack.AccessLogger.Debug("digital input 1 : " + e.DigitalInputs[1].ToString());
                _acTrack.AccessLogger.Debug("digital input 2 : " + e.DigitalInputs[2].ToString());
                _acTrack.AccessLogger.Debug("digital input 3 : " + e.DigitalInputs[3].ToString());
                _acTrack.AccessLogger.Debug("digital input 4 : " + e.DigitalInputs[4].ToString());
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Debug("error loging digital inputs on device", ex);
            }


   

            try
            {
                // The first event for a device adds an entry. Every event, including the first,
                // then replaces it with a copy of the reported inputs.
                if (_deviceDigitalInputs.ContainsKey(e.IdDevice) == false)
                {
                    _deviceDigitalInputs.Add(e.IdDevice, e.DigitalInputs);
                }
               
                // CopyHash gives the stored snapshot its own table instead of the event's
                // instance; on a copy error it falls back to the event's table.
                _deviceDigitalInputs[e.IdDevice] = CopyHash(e.DigitalInputs);
                // Order: manual opening first, then siren stop, then emergency door. The two alarm
                // checks get the event's raw inputs, while PrepareManualOpenning gets only the
                // ids.
                PrepareManualOpenning(e.IdDevice, e.CommonIdDevice);
                TryStopSirene(e.IdDevice, e.DigitalInputs);
                TryPlayEmergencyDoor(e.IdDevice, e.DigitalInputs);

            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("Digital input error!", ex);
            }

            try
            {
                // _in_Out_Sequence is a single field shared by all devices. A new sequence is
                // built only when its performed sequence is empty; otherwise the existing sequence
                // and its parking lot are used for this event.
                if (_in_Out_Sequence.PerformedSequence.Count == 0)
                {
                    ParkingLotSensors aNewSensor = new ParkingLotSensors();

                    // GetSensorsSequence fills aNewSensor by ref from the stored snapshot. A false
                    // result means no sensor is active, and nothing is counted.
                    if (aNewSensor.GetSensorsSequence(_deviceDigitalInputs[e.IdDevice], e.IdDevice, ref aNewSensor) == false)
                    {
                        _acTrack.AccessLogger.Info("No one sensor is active");
                        return;
                    }
                    else
                    {
                        _in_Out_Sequence = new IN_OUT_SensorsSequence(aNewSensor.MovDirection ,aNewSensor, _acTrack.AccessLogger);
                    }
                }


                ParkingLots aP = new ParkingLots();
            
                // The parking lot comes from the sequence's sensors, not from the event's device.
                aP.LoadParkingLotsData(_in_Out_Sequence.PLotSensors.IdParkingLots);

                // At full capacity an entry is only logged; the increment below still runs.
                if (aP.ActualOcupation == aP.MaxCapacity && _in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Entry)
                {
                    _acTrack.AccessLogger.Debug("Parking Lot actual ocupation " + aP.ActualOcupation + " > " + aP.MaxCapacity);
                }

                // An exit at occupation 0 returns before decrementing, so this path never takes
                // the count below zero.
                if (aP.ActualOcupation == 0 && _in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Exit)
                {
                    _acTrack.AccessLogger.Debug("Parking Lot actual ocupation " + aP.ActualOcupation + " == 0");
                    return;
                }

                if (_in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Entry)
                {
                    // Increment, then persist with UpdateActualOcupation, then broadcast. Example:
                    // capacity 100 and occupation 42; an entry makes it 43, and clients receive
                    // the lot id, 100 and 43.
                    aP.IncrementActualOcupation();
                    aP.UpdateActualOcupation();

                    ParkingLotCount_SC aPLSC = new ParkingLotCount_SC(aP.IdParkingLots, aP.MaxCapacity, aP.ActualOcupation);
                    broadcastTCPMessage(aPLSC.GetByteListFromObject());

     

                }else if (_in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Exit)
                {
                    // Mirror of the entry case: occupation 43 becomes 42, is persisted and
                    // broadcast. Movement types other than Entry or Exit change nothing.
                    aP.DecrementActualOcupation();
                    aP.UpdateActualOcupation();

          

                   
                    ParkingLotCount_SC aPLSC = new ParkingLotCount_SC(aP.IdParkingLots, aP.MaxCapacity, aP.ActualOcupation);
                    broadcastTCPMessage(aPLSC.GetByteListFromObject());
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Fatal("Error on digital input!!", ex);
            }
   
        }

        /// <summary>
        /// Turns a door event into a DoorStatus_SC carrying the device and door ids, with Opened
        /// mapped to true and Closed to false, and broadcasts it to clients.
        /// </summary>
        void _device_DoorStatusHandler(object sender, DoorStatusEventArgs e)
        {
            DoorStatus_SC aS = null;
            switch (e.DoorStatus)
            {
                case DeviceConnection.DoorStatusType.Opened:
                    aS = new DoorStatus_SC(e.IdDevice, e.IdDoor, true);
                    break;
                case DeviceConnection.DoorStatusType.Closed:
                    aS = new DoorStatus_SC(e.IdDevice, e.IdDoor, false);
                    break;
            }

            broadcastTCPMessage(aS.GetByteListFromObject());
        }

        /// <summary>
        /// Builds a shallow copy of a Hashtable with int keys; the values are the same objects in
        /// both tables. A non-int key makes the foreach cast throw, and the original table is then
        /// returned instead of a copy.
        /// </summary>
        private Hashtable CopyHash(Hashtable hash)
        {
            Hashtable aNewHash = new Hashtable();

            try
            {

                foreach (int n in hash.Keys)
                {
                    if (aNewHash.ContainsKey(n) == false)
                    {
                        aNewHash.Add(n, hash[n]);
                    }
                    
                }

            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("Error copying hash!!!", ex);
                return hash;
            }

            return aNewHash;
        }

        /// <summary>
        /// Calls Play(true) on the device's siren only when the siren sensor reads 1 and the device
        /// has an entry in _currentMovimentDevice. Any exception is logged as a warning and not
        /// rethrown.
        /// </summary>
        private void TryPlaySirene(string idDevice, Hashtable digitalInputs)
        {
            try
            {
                if (IsSireneSensorActive(digitalInputs))
                {
                    if (_currentMovimentDevice.ContainsKey(idDevice))
                    {
                        _acTrack.AccessLogger.Info("IsSireneSensorActive");
                        _acTrack.AccessLogger.Info("Ii goint out, play sirene");
               
                        _devicesSirenes[idDevice].Play(true);
                    }
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Warn("Error trying to play sirene!!!", ex);
            }

        }

        /// <summary>
        /// Stops the siren only when the siren sensor is not active and the stop sensor reads 1.
        /// Example: siren input 0 and stop input 1 stops it; both inputs at 1 leave it playing.
        /// </summary>
        private void TryStopSirene(string idDevice, Hashtable digitalInputs)
        {
            try
            {
                if (!IsSireneSensorActive(digitalInputs) && IsSireneSensorStopActive(digitalInputs))
                {
                    _acTrack.AccessLogger.Info("Need stop playing");
                    _devicesSirenes[idDevice].StopPlaying();
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Warn("Error trying to play sirene!!!", ex);
            }
        }


        /// <summary>
        /// Acts only when the event comes from the device configured as the emergency door. Sensor
        /// value 1 plays the configured sound and broadcasts "open"; 0 broadcasts "closed". Since
        /// Convert.ToInt32(null) is 0, a missing sensor key is reported as closed.
        /// </summary>
        private void TryPlayEmergencyDoor(string idDevice, Hashtable digitalInputs)
        {
            _acTrack.AccessLogger.Debug(">>entry on try play emergency door");

            try
            {
                if (idDevice == GetEmergencyDoorIdDevice() && Convert.ToInt32(digitalInputs[GetEmergencyDoorSensor()]) == 1)
                {
                    _acTrack.AccessLogger.Info(">>EMERGENCY DOOR IS OPEN!!");

                    // The sound is built from the configured emergency-door sound and played from
                    // the configured sound directory.
                    Sounds aSound = new Sounds(GetEmergencyDoorSound());

                    SoundManager aSoundManager = new SoundManager(aSound);
                    aSoundManager.PlaySound(GetSoundDirectory());
                    DoorStatus_SC aS = null;
                    // The message puts "0" where DoorStatus_SC takes a device id and the emergency
                    // device id where it takes a door id.
                    aS = new DoorStatus_SC("0", GetEmergencyDoorIdDevice(), true);

                    broadcastTCPMessage(aS.GetByteListFromObject());

                }
                else if (idDevice == GetEmergencyDoorIdDevice() && Convert.ToInt32(digitalInputs[GetEmergencyDoorSensor()]) == 0)
                {
                    _acTrack.AccessLogger.Info(">>EMERGENCY DOOR IS CLOSED!!");
                    DoorStatus_SC aS = null;
                    aS = new DoorStatus_SC("0", GetEmergencyDoorIdDevice(), false);

                    broadcastTCPMessage(aS.GetByteListFromObject());
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("Error Try to play emergency door sound", ex);
            }
            _acTrack.AccessLogger.Debug(">>out of try play emergency door");
        }

        /// <summary>
        /// Convert.ToInt32 of the null returned for a missing key is 0, so a missing sensor reads
        /// as inactive. A value that can't be converted throws and also yields false.
        /// </summary>
        private bool IsSireneSensorActive(Hashtable digitalInputs)
        {
            try
            {
                if (Convert.ToInt32(digitalInputs[GetSireneSensor()]) == 1)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("Error on IsSireneSensorActive", ex);
                return false;
            }
        }

        /// <summary>
        /// Same rule as IsSireneSensorActive, applied to the input named by sensorStopSirene.
        /// </summary>
        private bool IsSireneSensorStopActive(Hashtable digitalInputs)
        {
            try
            {
                if (Convert.ToInt32(digitalInputs[GetSireneSensorStop()]) == 1)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("Error on IsSireneSensorActive", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the stop-sensor input number from the sensorStopSirene setting. A missing or
        /// non-numeric setting makes int.Parse throw, and input 1 is used instead. Example: "3"
        /// gives 3, and a missing setting gives 1.
        /// </summary>
        private int GetSireneSensorStop()
        {
            try
            {
                return int.Parse(ConfigurationManager.AppSettings["sensorStopSirene"]);
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("Error getting stop sirene sensor!", ex);
                return 1;
            }
        }

    }
}
