/*
 * Connects the configured access devices and display panels at startup and routes each device's
 * events to handlers here. The constructor first creates the lookup tables, then calls
 * BuildDeviceList, BuildPanelsList and BuildPairsSensors, and only then creates the entry/exit
 * sensor sequence. BuildDeviceList skips disabled devices and picks the event handlers through
 * RegisterEvents. It then connects each device over Ethernet or COM, and initializes the biometric
 * SDK once for all SDK-based readers. Key presses from a Kimaldi keyboard reader go to that
 * device's KeyboardManager in _device_OnKimaldiKey. The manager's result event reaches
 * keyManag_OnResultKeyboard, which turns the credentials into a user id and records the movement
 * through ProcessNewMoviment.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using AccessTrackControlManager;
using AccessLogic;
using DeviceConnections;
using System.Configuration;
using TCP_Messages.ClientToServerMessages;
using System.Net.Sockets;
using System.Diagnostics;
using PanelDeviceConnection;
using TCP_Messages.ServerToClientMessages;
using TCP_Messages;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using System.Threading;
using System.Data;
using SupremaServer;
using VirdiServer;
using KimaldiKeyboardManager;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        #region local variables

        /// <summary>
        /// Shared by every INBIO reader and created at most once, by the first INBIO reader whose
        /// gate query returns rows; it first fires after 5000 ms and then every 30000 ms.
        /// </summary>
        System.Threading.Timer timerTagInbioSchedule;
        /// <summary>
        /// Maps IdDevice to its DeviceConnection for the devices BuildDeviceList registers;
        /// Hashtable.Add throws ArgumentException if the same IdDevice is added twice, and keyboard
        /// results look up their device here.
        /// </summary>
        private Hashtable _deviceList;
        /// <summary>
        /// Door tables from Doors.GetDeviceDoors, keyed by device id (read back as string) and then
        /// by int door number; each call passes the current table in and stores the returned one
        /// back here.
        /// </summary>
        private Hashtable _deviceDoors;
        private TCP_MessagesManager _TCP_Manager;
        /// <summary>
        /// One KeyboardManager per Kimaldi keyboard device id, created in BuildDeviceList or lazily
        /// on the first key event, and looked up again when a keyboard result arrives.
        /// </summary>
        private Hashtable _devicesKeyManagers;
        /// <summary>
        /// One ReadedTagsManager per desktop or entry reader id, started as soon as the reader's
        /// events are registered.
        /// </summary>
        private Hashtable _deviceReadedTagManag;
        private AccessTrack _acTrack;
        /// <summary>
        /// Card number that card-mode keyboard authentication pairs with the typed password; a
        /// single field shared by all keyboard devices, starting at "0" and reset to "0" by the
        /// Cancel key.
        /// </summary>
        private string _readedCardNumber;
        private string _idCancelaDevice;
        private Hashtable _pairsSensors;
        private int _passedSensorNumber;
        private int _timeOutsCount;
        private IN_OUT_SensorsSequence _in_Out_Sequence;
        private Dictionary<string, PanelConnection> _panelsList;
        /// <summary>
        /// Last movement direction per device id; BuildDeviceList seeds each enabled device with
        /// Undefined, and ContainsKey stops a repeated build from adding it twice.
        /// </summary>
        private Dictionary<string, AccessLogic.AccessDevices.Doors.DoorMovType> _currentMovimentDevice;
        /// <summary>
        /// Per-device tables of digital inputs, keyed by device id.
        /// </summary>
        private Dictionary<string, Hashtable> _deviceDigitalInputs;
        private Dictionary<string, SirenePlayer> _devicesSirenes;
        private DateTime _lastVisitorProcess;

        #endregion

        /// <summary>
        /// Set once the Suprema log-event handler has been attached, so only the first SDK-type
        /// device with a non-null _supremaServer attaches it.
        /// </summary>
        private bool supremaEvent = false;

        #region laucher methods

        public Hashtable DeviceList
        {
            get { return _deviceList; }
        }

        /// <summary>
        /// _currentMovimentDevice, _deviceList, _deviceDoors, _devicesKeyManagers and
        /// _deviceReadedTagManag must exist before BuildDeviceList runs, because that method and
        /// RegisterEvents write into them. A null table there would throw before any device
        /// connects.
        /// </summary>
        public DeviceManager(AccessTrack acTrackRef)
        {
            _acTrack = acTrackRef;
            _deviceDigitalInputs = new Dictionary<string, Hashtable>();
            _deviceList = new Hashtable();
            _deviceDoors = new Hashtable();
            _devicesKeyManagers = new Hashtable();
            _deviceReadedTagManag = new Hashtable();
            _passedSensorNumber = 0;
            _idCancelaDevice = "0";
            _timeOutsCount = 0;
            _currentMovimentDevice = new Dictionary<string, AccessLogic.AccessDevices.Doors.DoorMovType>();
            _readedCardNumber = "0";
            BuildDeviceList();
            BuildPanelsList();
            BuildPairsSensors();
            // Created after the build calls, so nothing run by them can use the sequence; it
            // starts in the In_ direction and logs through the shared AccessLogger.
            _in_Out_Sequence = new IN_OUT_SensorsSequence(
                        AccessLogic.AccessEntities.Moviments.MovDirectionType.In_,
                        new ParkingLotSensors(),
                        _acTrack.AccessLogger);
            // Also created after the build calls, so the sirene table is empty while devices are
            // being connected.
            _devicesSirenes = new Dictionary<string, SirenePlayer>();
        }

        /// <summary>
        /// Reads the barrier close delay in milliseconds from the timeCancelaClose setting. A
        /// missing setting makes int.Parse throw on null, and a non-numeric value throws a format
        /// error. Either way the catch returns the 2000 default: "1500" gives 1500, while "abc"
        /// gives 2000.
        /// </summary>
        private int GetTimeCloseCancela()
        {
            int time = 2000;
            try
            {
                time = int.Parse(ConfigurationManager.AppSettings["timeCancelaClose"]);
            }
            catch { time = 2000; }
            return time;
        }

        /// <summary>
        /// Builds one PanelConnection per distinct panel id and connects only panels that answer a
        /// ping. The panel collection is read before the try, so a failure while loading it
        /// propagates to the constructor instead of being logged.
        /// </summary>
        private void BuildPanelsList()
        {
            AccessLogic.AccessEntities.ParkingLotsPanels paneis = new AccessLogic.AccessEntities.ParkingLotsPanels();
            AccessLogic.ParkingLotsPanelsCollection panelsCollection = paneis.GetAllParkingLotsPanelsColl();
            _panelsList = new Dictionary<string, PanelDeviceConnection.PanelConnection>();

            try
            {

                #region add panels in the list

                // When two rows share an IdPanels, the first row's IP and port win and later rows
                // are skipped.
                for (int x = 0; x < panelsCollection.Count; x++)
                {
                    if (!_panelsList.ContainsKey(panelsCollection[x].DisplayPanel.IdPanels))
                    {
                        _panelsList.Add(panelsCollection[x].DisplayPanel.IdPanels,
                              new PanelConnection(panelsCollection[x].DisplayPanel.IpAdress, panelsCollection[x].DisplayPanel.Port));
                    }
                }

                #endregion

                #region set panel connections and try to connect

                // Handlers are attached before ConnectPanel so that connect, disconnect and error
                // events from the first attempt are already caught.
                foreach (PanelConnection pConn in _panelsList.Values)
                {
                    pConn.OnConnect += new PanelConnection.OnConnectDelegate(panel_OnConnect);
                    pConn.OnDisconnect += new PanelConnection.OnDisconnectDelegate(panel_OnDisconnect);
                    pConn.OnError += new PanelConnection.OnErrorDelegate(panel_OnError);
                    // A panel that does not answer the ping only gets a warning and is never
                    // connected here. An exception for one panel ends the loop, so the remaining
                    // panels are not connected either.
                    if (!pConn.Ping())
                    {
                        _acTrack.AccessLogger.Warn("Cant pinging panel ip : " + pConn.IpPanel + "!!");
                    }
                    else
                    {
                        _acTrack.AccessLogger.Info("Ping for panel ip : " + pConn.IpPanel + " success!!");
                        pConn.ConnectPanel();
                    }
                }

                #endregion
            }

            catch (Exception erro)
            {
                _acTrack.AccessLogger.Error("Error building panels List!!!", erro);
            }
        }

        /// <summary>
        /// Walks every device in _acTrack.Devs.AllDevices, skips disabled ones, registers handlers
        /// by type and connects each device. The two flags below make some work happen once per
        /// build instead of once per device.
        /// </summary>
        public void BuildDeviceList()
        {
            _acTrack.AccessLogger.Debug("BuildDeviceList 1");
            // With UDP communication enabled, only the first enabled Kimaldi controller card
            // registers events, enters _deviceList and opens the Ethernet connection; later cards
            // are just marked Connected.
            bool kimaldiUdpActivated = false;
            // Ensures InitSDK runs only for the first enabled device of the SDK-based reader types
            // listed below.
            bool virdiActivated = false;

            // For each device id in the hash access device hash table get a instance for your device and add it to the instance hash
            foreach (string idDev in _acTrack.Devs.AllDevices.Keys)
            {
                DeviceConnection devConn = (DeviceConnection)_acTrack.Devs.AllDevices[idDev];
                
                if (!devConn.Enable)
                {
                    _acTrack.AccessLogger.Info("Device is disabled, ignored connection. id dev : " + idDev);
                    continue;
                }
                // The database device type chosen here, not devConn.DeviceType, decides which case
                // RegisterEvents takes.
                AccessLogic.AccessDevices.Devices.DeviceType devType = AccessLogic.AccessDevices.Devices.GetDeviceType(_acTrack.Devs.DtDevices, devConn.IdDevice);

                #region initialize device last Mov from database

                try
                {
                    if (!_currentMovimentDevice.ContainsKey(idDev))
                    {
                        _acTrack.AccessLogger.Info("Adding mov device item for id dev : " + idDev);
                        _currentMovimentDevice.Add(idDev, AccessLogic.AccessDevices.Doors.DoorMovType.Undefined);
                    }
                }
                catch (Exception erro)
                {
                    _acTrack.AccessLogger.Error("Error adding current mov device!", erro);
                }
                
                #endregion

                #region if device is a ControlCardKimaldi set register events

                if (devConn.DeviceType == DeviceConnection.DevicesType.ControlCardKimaldi)
                {
                    if (!devConn.Enable)
                    {
                        _acTrack.AccessLogger.Info("DeviceConnection.DevicesType.ControlCardKimaldi disabled  id dev : " + idDev);
                        continue;
                    }

                    // Convert.ToBoolean returns false for a missing (null) setting, so each card
                    // then takes the per-device branch; a value other than true or false throws
                    // FormatException out of this method.
                    if (Convert.ToBoolean(ConfigurationManager.AppSettings["kimaldiUdpCommunication"]))
                    {
                        if (!kimaldiUdpActivated)
                        {
                            #region initialize kimaldi UDP event
                            RegisterEvents(devConn, devType);
                            kimaldiUdpActivated = true;
                            // Only this first UDP card is stored in _deviceList, so keyboard
                            // results and other lookups by IdDevice find no entry for the cards
                            // merely marked Connected below.
                            _deviceList.Add(devConn.IdDevice, devConn);
                            devConn.ConnectEthernet();
                            #endregion
                        }
                        else
                        {
                            _acTrack.AccessLogger.Info("Set device connected : " + devConn.IdDevice);
                            devConn.Connected = true;
                        }
                    }
                    else
                    {
                        RegisterEvents(devConn, devType);
                        _deviceList.Add(devConn.IdDevice, devConn);
                        devConn.ConnectEthernet();
                    }

                    #region get device doors from database

                    AccessLogic.AccessDevices.Doors doorsAC = new AccessLogic.AccessDevices.Doors();

                    _acTrack.AccessLogger.Debug("Getting device id " + idDev + " doors!");
                    // GetDeviceDoors takes the current door table and returns the updated one, so
                    // the logging loop below prints the doors of every device loaded so far, not
                    // only this one.
                    _deviceDoors = doorsAC.GetDeviceDoors(_deviceDoors, idDev);

                    foreach (string key in _deviceDoors.Keys)
                    {
                        Hashtable deviceDoors = (Hashtable)_deviceDoors[key];
                        foreach (int doorNumber in deviceDoors.Keys)
                        {
                            AccessLogic.AccessDevices.Doors door = (AccessLogic.AccessDevices.Doors)deviceDoors[doorNumber];
                            _acTrack.AccessLogger.Debug("door for id Device : " + key + " doorType : " + door.DoorTypeName + " idDoorType : " + door.IdDoor);
                        }
                    }
                    
                    #endregion

                }
                
                #endregion

                #region if device is a Kimaldi Keyboard Reader init keyManager

                else if (devConn.DeviceType == DeviceConnection.DevicesType.ControlCardKimaldiKeyboard)
                {
                    #region get device doors from database

                    AccessLogic.AccessDevices.Doors doorsAC = new AccessLogic.AccessDevices.Doors();
                    _deviceDoors = doorsAC.GetDeviceDoors(_deviceDoors, devConn.IdDevice);

                    #endregion 

                    #region add device to the nonSocket device list and register events

                    if (_devicesKeyManagers == null)
                    {
                        _devicesKeyManagers = new Hashtable();
                    }

                    // The manager is created only once per device id. Key listening starts at once
                    // unless the authentication type is Card; in Card mode listening starts later
                    // in the flow.
                    if (!_devicesKeyManagers.ContainsKey(devConn.IdDevice))
                    {
                        AccessLogic.AccessDevices.Devices dev = new AccessLogic.AccessDevices.Devices();
                        KimaldiKeyboardManager.KeyboardManager keyManag = new KimaldiKeyboardManager.KeyboardManager(devConn,
                            dev.GetAutenticationType(devConn.IdDevice));
                        keyManag.OnResultKeyboard += new KimaldiKeyboardManager.OnResultKeyboardEventHandler(keyManag_OnResultKeyboard);
                        if(dev.GetAutenticationType(devConn.IdDevice) != KeyboardManager.AutenticationType.Card)
                        {
                            keyManag.StartKeysListen();
                        }
                        _devicesKeyManagers.Add(devConn.IdDevice, keyManag);
                    }

                    // Unlike the controller-card branch, this adds the device before
                    // RegisterEvents is called.
                    _deviceList.Add(devConn.IdDevice, devConn);
                    RegisterEvents(devConn, devType);

                    #endregion                 
                }
                
                #endregion

                #region register events for equipment not in Kimaldi Keyboard Reader nor ControlCardKimaldi

                else
                {
                    _deviceList.Add(devConn.IdDevice, devConn);
                    RegisterEvents(devConn, devType);
                }

                #endregion

                #region start events and register dpi attempts

                if (devConn.Enable)
                {
                    //for VIRDI or Suprema equipment call init only one time, not for each device
                    if (devConn.DeviceType == DeviceConnection.DevicesType.XPY520 ||
                        devConn.DeviceType == DeviceConnection.DevicesType.BIO_VIRDI ||
                        devConn.DeviceType == DeviceConnection.DevicesType.BIO_STATION_2 ||
                        devConn.DeviceType == DeviceConnection.DevicesType.BIOSTATION_2 ||
                        devConn.DeviceType == DeviceConnection.DevicesType.XPD_T_DS_160 ||
                        devConn.DeviceType == DeviceConnection.DevicesType.BIOSTATION_T2 ||
                        devConn.DeviceType == DeviceConnection.DevicesType.BIO_VIRDI_BottomLeft ||
                        devConn.DeviceType == DeviceConnection.DevicesType.BIO_STATION ||
                        devConn.DeviceType == DeviceConnection.DevicesType.BIO_ENTRY_PASS ||
                        devConn.DeviceType == DeviceConnection.DevicesType.FaceStation)
                    {
                        if (!virdiActivated)
                        {
                            devConn.InitSDK();
                            virdiActivated = true;
                        }
                    }

                    //monitor events on the usb device
                    if (devType == AccessLogic.AccessDevices.Devices.DeviceType.READER_DESKTOP)
                    {
                        // Desktop readers connect over COM and start real-time reads instead of
                        // using Ethernet.
                        devConn.ConnectCOM();
                        devConn.StartRealTimeReads();
                    }
                    //set time and start to monitoring E-Lock3 Device
                    else if (devConn.DeviceType != DeviceConnection.DevicesType.ControlCardKimaldi)
                    {
                        devConn.ConnectEthernet();
                        // The argument 99 is passed to SetDeviceTime as it stands.
                        devConn.SetDeviceTime(99);
                        if (devConn.DeviceType == DeviceConnection.DevicesType.REX_BIO_H)
                        {
                            devConn.StartRealTimeReads();
                        }
                    }

                    // A device that fails to connect is only logged with its last error; it stays
                    // in _deviceList with its handlers attached.
                    if (!devConn.Connected)
                    {
                        _acTrack.AccessLogger.Error("Cannot connect to device : " + devConn.Name + "!" + devConn.LastErrorString);
                    }
                }

                #endregion


            }
        }

        /// <summary>
        /// Attaches the event handlers for one device according to its database device type. Every
        /// subscription uses +=, so calling this twice for the same device makes each handler run
        /// twice per event.
        /// </summary>
        private void RegisterEvents(DeviceConnection _device, AccessLogic.AccessDevices.Devices.DeviceType devType)
        {
            #region register events for the specified device

            _acTrack.AccessLogger.Debug("Going to register events for device : " + _device.Name + " devtype : " + _device.DeviceType);
            switch (devType)
            {
                #region DESKTOP READER

                case AccessLogic.AccessDevices.Devices.DeviceType.READER_DESKTOP:
                case AccessLogic.AccessDevices.Devices.DeviceType.READER_ENTRY:
                    // Desktop and entry readers share this case; both also get a
                    // ReadedTagsManager.
                    _device.OnErrorConnectingDevice +=
                        new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                    _device.OnConnect +=
                       new ConnectDevice(_device_OnConnect);
                    _device.OnDisconnect +=
                        new DisconnectDevice(_device_OnDisconnect);
                    _device.onReceiveNewMembersCumulativeListActiveTag +=
                        new ActiveCumulativeListNewRecievedEventHandler(_device_onReceiveNewMembersCumulativeListActiveTag);
                    if (_deviceReadedTagManag == null)
                    {
                        _deviceReadedTagManag = new Hashtable();
                    }
                    // Hashtable.Add throws if a reader with the same IdDevice was already
                    // registered; the manager starts at once, before the device is connected.
                    _deviceReadedTagManag.Add(_device.IdDevice, new ReadedTagsManager(_device, _acTrack));
                    ((ReadedTagsManager)_deviceReadedTagManag[_device.IdDevice]).StartManager();

                    // These three subscriptions only write debug log lines with the tag numbers
                    // received.
                    _device.onReceiveNewActiveTag += 
                        (o, e) => _acTrack.AccessLogger.Debug("-- Test onReceiveNewActiveTag -- Tag: " + e.Number);
                    _device.onReceiveNewCumulativeListActiveTag += (o, e) => 
                        {
                            foreach (DictionaryEntry entry in e.CumulativeList)
                            {
                                _acTrack.AccessLogger.Debug("-- Test onReceiveNewCumulativeListActiveTag -- Tag: " + entry.Key);
                            }
                        };

                    _device.onReceiveUpdatesMembersCumulativeListActiveTag += (o, e) =>
                        {
                            foreach (DictionaryEntry entry in e.UpdateMemberscumulativeList)
                            {
                                _acTrack.AccessLogger.Debug("-- Test onReceiveUpdatesMembersCumulativeListActiveTag -- Tag: " + entry.Key);
                            }
                        };
                    break;
                #endregion

                #region KIMALDI_CONTROLLER CARD

                case AccessLogic.AccessDevices.Devices.DeviceType.KIMALDI_CONTROLLER_CARD:

                    _device.OnErrorConnectingDevice +=
                        new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                    _device.OnVerifyCardKimaldi +=
                        new DeviceConnections.CardVerifyKimaldiEventHandler(_device_OnCardVerifyKimaldi);
                    _device.OnKimaldiButtonClick +=
                        new DeviceConnections.CardVerifyKimaldiButtonClickEventHandler(_device_OnKimaldiButtonClick);
                    // Digital-input events are wired only for controllers that the device table
                    // marks as parking-lot controllers.
                    if (AccessLogic.AccessDevices.Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, _device.IdDevice))
                    {
                        _device.OnKimaldiDigitalInput += new KimaldiOnDigitalInputEventHandler(_device_OnKimaldiDigitalInput);
                    }

                    _device.OnConnect += new ConnectDevice(_device_OnConnect);
                    _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);
                    break;
                #endregion

                #region KIMALDI KEYBOARD READER

                case AccessLogic.AccessDevices.Devices.DeviceType.ControlCardKimaldiKeyboard:

                    _device.OnErrorConnectingDevice +=
                        new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                    _device.OnVerifyCardKimaldi +=
                        new DeviceConnections.CardVerifyKimaldiEventHandler(_device_OnCardVerifyKimaldi);
                    // Besides card verification, keyboard readers forward each key press to
                    // _device_OnKimaldiKey.
                    _device.OnKimaldiKey += new KimaldiOnKeyEventHandler(_device_OnKimaldiKey);

                    _device.OnConnect += new ConnectDevice(_device_OnConnect);
                    _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);
                    break;
                #endregion 

                #region E-LOCK3-E / E-LOCK3-CW

                case AccessLogic.AccessDevices.Devices.DeviceType.E_LOCK3_CW:
                case AccessLogic.AccessDevices.Devices.DeviceType.E_LOCK3_E:
                case AccessLogic.AccessDevices.Devices.DeviceType.KIMALDI_4_ETH:
                case AccessLogic.AccessDevices.Devices.DeviceType.KIMALDI_4_WIDE:
                case AccessLogic.AccessDevices.Devices.DeviceType.FINGERPRINT_READER:
                case AccessLogic.AccessDevices.Devices.DeviceType.FINGERPRINT_READER_ETH:
                    // These lock and fingerprint types are the only ones here that also report
                    // door status changes.
                    _device.OnDoorStatusChanged +=
                        new DeviceConnections.DoorStatusHandler(_device_DoorStatusHandler);
                    _device.OnVerifyUser +=
                        new DeviceConnections.UserVerifyEventHandler(_device_OnVerifyUser);
                    _device.OnErrorConnectingDevice +=
                        new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                    _device.OnConnect +=
                       new ConnectDevice(_device_OnConnect);
                    _device.OnDisconnect +=
                        new DisconnectDevice(_device_OnDisconnect);
                    break;

                #endregion

                #region BIOMETRIC INBIO
                case AccessLogic.AccessDevices.Devices.DeviceType.INBIO_READER:
                    _device.OnVerifyUser +=
                        new DeviceConnections.UserVerifyEventHandler(_device_OnVerifyUser);
                    _device.OnErrorConnectingDevice +=
                        new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                    _device.OnConnect +=
                       new ConnectDevice(_device_OnConnect);
                    _device.OnDisconnect +=
                        new DisconnectDevice(_device_OnDisconnect);
                    // Later INBIO readers skip this block once the timer exists. A reader whose
                    // gate query returns null or no rows creates no timer, which leaves the next
                    // INBIO reader free to create it.
                    if (timerTagInbioSchedule == null)
                    {
                        Gates gates = new Gates();
                        DataTable gateRows = gates.GetGatesDetailsByDevice(_device.IdDevice);
                        if (gateRows != null && gateRows.Rows.Count > 0)
                        {
                            TimerCallback timerCallback = new TimerCallback(_device_OnInbioReaderSchedule);
                            // The timer state is null, so _device_OnInbioReaderSchedule does not
                            // learn from it which reader triggered the tick.
                            timerTagInbioSchedule = new Timer(timerCallback, null, 5000, 30000);
                        }
                    }
                    break;
                #endregion



                #region FINGER READER UHF
                // UHF readers get only tag and schedule events; no connect, disconnect or error
                // handlers are attached for them.
                case AccessLogic.AccessDevices.Devices.DeviceType.FINGER_READER_UHF:
                    _device.OnTagUHFReceived += new TagUHFReceivedHandler(_device_OnTagUHFReceived);                 
                    _device.OnUHFReaderSchedule += new UHFReaderScheduleHandler(_device_OnUHFReaderSchedule);
                    break;
                #endregion
                #region READER IP XPY520
                case AccessLogic.AccessDevices.Devices.DeviceType.XPY520:
                case AccessLogic.AccessDevices.Devices.DeviceType.BIO_VIRDI:
                case AccessLogic.AccessDevices.Devices.DeviceType.BIOSTATION_2:
                case AccessLogic.AccessDevices.Devices.DeviceType.BIO_STATION_2:
                case AccessLogic.AccessDevices.Devices.DeviceType.XPD_T_DS_160:
                case AccessLogic.AccessDevices.Devices.DeviceType.BIO_STATION:
                case AccessLogic.AccessDevices.Devices.DeviceType.BIO_ENTRY_PASS:
                case AccessLogic.AccessDevices.Devices.DeviceType.BIOSTATION_T2:
                case AccessLogic.AccessDevices.Devices.DeviceType.FaceStation:
                case AccessLogic.AccessDevices.Devices.DeviceType.BIO_VIRDI_BottomLeft:
                    // The Suprema log handler is attached once, for the first device here whose
                    // _supremaServer is non-null; the per-device verify and connection handlers
                    // are attached for every device of these types.
                    if(!supremaEvent && _device._supremaServer != null)
                    {
                        _device._supremaServer.OnLogEvent += new SupremaServer.LogEventHandler(_device_OnLogEvent);
                        supremaEvent = true;
                    }
                    _device.OnVerifyUser += new UserVerifyEventHandler(_device_OnVerifyUser);
                    _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                    _device.OnConnect += new ConnectDevice(_device_OnConnect);
                    _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);
                    break;

                #endregion
                #region VEHICLE LPR

                // LPR devices get only user verification and no connection-state handlers.
                case AccessLogic.AccessDevices.Devices.DeviceType.VEHICLE_LPR:
                    _device.OnVerifyUser += new UserVerifyEventHandler(_device_OnVerifyUser);
                    break;
                #endregion
                #region DESKTOP ANVIZ

                // Anviz desktop devices report users through a separate Anviz-specific verify
                // event.
                case AccessLogic.AccessDevices.Devices.DeviceType.DESKTOP_ANVIZ:
                    _device.OnVerifyUserAnviz += new UserVerifyAnvizEventHandler(_device_OnVerifyUserAnviz);
                    break;
                #endregion

                #region VIRDI SERVER
                // Only the Virdi server's log event is subscribed for this type.
                case AccessLogic.AccessDevices.Devices.DeviceType.VirdiServer:
                    _device._virdiServer.OnLogEvent += new VirdiServer.LogEventHandler(_device_OnLogEventVirdi);
                    break;
                #endregion

                #region ANY OTHER DEVICE TYPE
                // Any type without its own case gets the standard verify, error, connect and
                // disconnect handlers.
                default:
                    _device.OnVerifyUser +=
                        new DeviceConnections.UserVerifyEventHandler(_device_OnVerifyUser);
                    _device.OnErrorConnectingDevice +=
                        new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                    _device.OnConnect += new ConnectDevice(_device_OnConnect);
                    _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);
                    break;

                #endregion
            }
            #endregion
        }

        /// <summary>
        /// Handles one key press from a Kimaldi keyboard reader. It makes sure the device has a
        /// KeyboardManager, drops keys in Card_Only mode, and restarts the manager's timer for
        /// every other key. Digits are collected, Enter submits them and Cancel clears the input.
        /// </summary>
        private void _device_OnKimaldiKey(object sender, KimaldiOnKeyEventArgs e)
        {
            #region process Kimaldi Keyboard Reader key

            #region parameters treatment

            if (sender == null)
            {
                _acTrack.AccessLogger.Error("Error -> sender of _device_OnKimaldiKey"); return;
            }


            DeviceConnection device = (DeviceConnection)sender;
            try
            {
                if (_devicesKeyManagers == null)
                {
                    _devicesKeyManagers = new Hashtable();
                }

                // Same lazy creation as in BuildDeviceList, so a device registered before its
                // manager existed still gets one on its first key press.
                if (!_devicesKeyManagers.ContainsKey(device.IdDevice))
                {
                    AccessLogic.AccessDevices.Devices dev = new AccessLogic.AccessDevices.Devices();
                    KimaldiKeyboardManager.KeyboardManager keyManag = new KimaldiKeyboardManager.KeyboardManager(device,
                        dev.GetAutenticationType(device.IdDevice));
                    keyManag.OnResultKeyboard += new KimaldiKeyboardManager.OnResultKeyboardEventHandler(keyManag_OnResultKeyboard);
                    if (dev.GetAutenticationType(device.IdDevice) != KeyboardManager.AutenticationType.Card)
                    {
                        keyManag.StartKeysListen();
                    }
                    _devicesKeyManagers.Add(device.IdDevice, keyManag);
                }
            }
            catch (Exception erro)
            {
                _acTrack.AccessLogger.Error("Error geting sender (DeviceConnection) on _device_OnKimaldiKey", erro);
                return;
            }

            if (_devicesKeyManagers == null)
            {
                _acTrack.AccessLogger.Error("_devicesKeyManagers is null!! can't process received key!!");
                return;
            }

            KimaldiKeyboardManager.KeyboardManager keyMan =
                (KimaldiKeyboardManager.KeyboardManager)_devicesKeyManagers[device.IdDevice];

            KimaldiKeyboardManager.KeyboardManager.AutenticationType aType = keyMan.AutType;

            // In Card_Only mode key presses are ignored entirely, without restarting the timer or
            // clearing the input.
            if (aType == KeyboardManager.AutenticationType.Card_Only)
            {
                return;
            }
            #endregion

            // Stopping before starting restarts the timer from zero on every accepted key,
            // including the ignored asterisk and grid keys.
            keyMan.StopTimer();
            keyMan.StartTimer();

            #region add keys
            switch (e.Key)
            {
                // Each digit D0 to D9 is appended to the manager's input; the other keys below
                // never add anything.
                case DeviceConnection.KimaldiKey.D0:
                    keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.D1:
                    keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.D2:
                    keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.D3:
                    keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.D4:
                    keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.D5:
                    keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.D6:
                    keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.D7:
                    keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.D8:
                    keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.D9:
                    keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.Asterisco:
                    break;
                case DeviceConnection.KimaldiKey.GridLeft:
                    break;
                case DeviceConnection.KimaldiKey.GridUp:
                    break;
                case DeviceConnection.KimaldiKey.GridRight:
                    break;
                // EnterCommand hands the collected input to the manager, which reports back
                // through OnResultKeyboard to keyManag_OnResultKeyboard.
                case DeviceConnection.KimaldiKey.Enter:
                    keyMan.EnterCommand();
                    break;
                // Cancel clears the typed input, restores the default LCD text and, in Card mode,
                // stops listening until the next card. It also resets the shared card number,
                // which affects every keyboard device.
                case DeviceConnection.KimaldiKey.Cancel:
                    keyMan.ResetInfoListen();
                    keyMan.WriteToLCDDefaultMessage();
                    if (keyMan.AutType == KeyboardManager.AutenticationType.Card)
                    {
                        keyMan.StopKeysListen();
                    }
                    _readedCardNumber = "0";
                    break;
            }
            #endregion

            #endregion
        }

        /// <summary>
        /// Turns a finished keyboard entry into a user id and records a movement. The id starts at
        /// -1 and stays -1 when nothing matches, including for authentication types other than Card
        /// and User_Password. ProcessNewMoviment is still called in that case.
        /// </summary>
        private void keyManag_OnResultKeyboard(object sender, KeyboardInfoEventArgs e)
        {
            #region process final user input in the Kimaldi keyboard Reader

            int userID = -1;
            AccessLogic.AccessEntities.CardRequisition cardRequisiton = new AccessLogic.AccessEntities.CardRequisition();
            Employees emp = new Employees();
            KimaldiKeyboardManager.KeyboardManager keyMan = (KimaldiKeyboardManager.KeyboardManager)sender;

            #region verify employee user/password for card autentication
            // The device must be in _deviceList: the Hashtable indexer returns null for a missing
            // key, and reading _devConnection.Ip below would then throw.
            DeviceConnection _devConnection = (DeviceConnection)_deviceList[e.IdDevice];
            if (keyMan.AutType == KeyboardManager.AutenticationType.Card)
	        {
                ((KimaldiKeyboardManager.KeyboardManager)_devicesKeyManagers[e.IdDevice]).StopKeysListen();
                // Card mode pairs the last read card number with the typed password. If a card
                // reads 1234 and the password matches employee 57, userID becomes 57; if no
                // employee matches, the visitor lookup below runs.
                userID = emp.GetIdEmployee(_readedCardNumber, e.Password);
                if (userID == -1)
                {
                    #region search by visitor requisition
                    // Loads the visitor requisition for the card, and the visitor's password is
                    // checked against the requisition's VisitorNumber. The filled requisition is
                    // later passed to ProcessNewMoviment.
                    cardRequisiton.GetVisitorCardRequisition(_readedCardNumber, false);
                    AccessLogic.AccessEntities.Visitors visitor = new Visitors();
                    if (visitor.ConfirmVisitorPassword(cardRequisiton.VisitorNumber, e.Password))
                    {
                        userID = cardRequisiton.VisitorNumber;
                    }
                    #endregion
                }
	        }
            #endregion

            #region verify employee user/password for user/password autentication
            else if (keyMan.AutType == KeyboardManager.AutenticationType.User_Password)
            {
                { 
                    // In User_Password mode the typed user number is the id itself. It is accepted
                    // first as an employee number, then as a visitor number, when the password
                    // matches.
                    if (emp.EmployeeExists(e.UserNumber, e.Password))
                    {
                        userID = e.UserNumber;
                    }
                    if (userID == -1)
                    {
                        #region search by visitor requisition
                        AccessLogic.AccessEntities.Visitors visitor = new Visitors();
                        if (visitor.ConfirmVisitorPassword(e.UserNumber, e.Password))
                        {
                            userID = e.UserNumber;
                        }
                        #endregion
                    }
                }
            }
            #endregion
            #region process moviment insert and bio log
            // The movement is recorded against the device's first door with the current time and
            // the device name from DtDevices. The requisition object is passed even when it was
            // never filled, which happens in User_Password mode.
            AccessLogic.AccessDevices.Doors firstDoor = GetFirstDeviceDoor(e.IdDevice);
            ProcessNewMoviment(0, userID, e.IdDevice, _devConnection.Ip,
                DateTime.Now,
                AccessLogic.AccessDevices.Devices.GetDeviceName(_acTrack.Devs.DtDevices, e.IdDevice),
                1, firstDoor, true, cardRequisiton, new Hashtable(), e.CommonIdDevice, -1, -1, -1, "-1");
            #endregion

            #endregion
        }

        /// <summary>
        /// Wraps the failing device's id and error text in an ErrorDevice_SC message and passes its
        /// byte form to broadcastTCPMessage.
        /// </summary>
        private void _device_OnErrorConnectingDevice(object sender, DeviceConnErrorEventArgs e)
        {
            #region show broadcast message for error on connecting device

            ErrorDevice_SC tempMessage = new ErrorDevice_SC(e.IdDevice, e.Error);
            broadcastTCPMessage(tempMessage.GetByteListFromObject());
            #endregion
        }

        #endregion
    }
}
