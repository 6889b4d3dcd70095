/*
 * Runs a TCP server that takes binary messages from client applications, turns them into device
 * operations on a DeviceManager, and writes the results back to the socket the request came in on.
 * The constructor starts listening at once, but the DeviceManager is set later through a setter.
 * Most handlers call it without a null check, so it must be assigned before messages arrive.
 * Ownership of devices is kept in a shared Hashtable keyed by device ID: CanCommandDevice claims a
 * device for a client connection, a disconnect drops that client's claims, and ReleaseAllDevices
 * clears them all. Replies that hold many rows go out as one message per row, with short sleeps
 * between sends and an end-of-list flag on the last one. A sentinel end-of-list message is added
 * whenever the last row sent did not carry that flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NetworkServerComunication;
using System.Net;
using System.Data;
using AccessLogic.AccessEntities;
using System.Configuration;
using AccessLogic.AccessDevices;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Holds one TCPServer at a time. A server error throws it away and builds a new one on the
    /// same port, while the ownership table and the DeviceManager reference stay as they were.
    /// </summary>
    public class TCP_MessagesManager
    {
        /// <summary>
        /// Replaced by StartTCPServer on every start, including the restart done from the error
        /// handler, so other methods always use the most recently built instance.
        /// </summary>
        private TCPServer _tcpServer = null;

        /// <summary>
        /// Does all the device work. It is set only through the DeviceManager property and stays
        /// null until then. SendStatusDevice is the only method here that checks it for null.
        /// </summary>
        private DeviceManager _deviceManager = null;
        /// <summary>
        /// Kept so that a restart after a server error listens on the same port as the first start.
        /// </summary>
        private int _tcpPort = 0;
        /// <summary>
        /// Maps a device ID string to the MessageAdministrator of the client connection that last
        /// claimed it. This is a non-generic Hashtable, so every read casts the value back to
        /// MessageAdministrator.
        /// </summary>
        private Hashtable _deviceOwners = null;
        private AccessControlManager _acm = null;

        private Logger.Logger _log = new Logger.Logger();

        /// <summary>
        /// Listening starts before the constructor returns, so a client can connect before the
        /// DeviceManager property has been assigned.
        /// </summary>
        public TCP_MessagesManager(int tcpPort, AccessControlManager acm)
        {

            _acm = acm;
            _tcpPort = tcpPort;
            _deviceOwners = new System.Collections.Hashtable();
            StartTCPServer();

        }

        /// <summary>
        /// Builds a new server, attaches the handlers, then listens. Handlers are attached before
        /// Listen so that no event on the new instance is missed. If listening fails, the error is
        /// logged and not thrown, which leaves the object without an active listener.
        /// </summary>
        private void StartTCPServer()
        {

            _tcpServer = new TCPServer();

            // Handlers must be attached to each new instance because the previous instance's
            // subscriptions do not carry over to it.
            registerEventsTCP();

            try
            {

                _tcpServer.CanListen = true;

                _tcpServer.Port = _tcpPort;

                _tcpServer.Listen();

            }
            catch (Exception ex)
            {
                // The exception is swallowed here, so neither the constructor nor the
                // error-handler restart learns that the port could not be opened.
                _log.Log.Error("StartTCPServer: cannot listen on port " + _tcpPort, ex);
            }

        }

        /// <summary>
        /// Clears CanListen before calling Stop, the same order the error handler uses when it
        /// shuts the server down.
        /// </summary>
        public void StopTCPServer()
        {

            _tcpServer.CanListen = false;
            _tcpServer.Stop();

        }

        /// <summary>
        /// Wires the four server events to this class: data, error, connect and disconnect.
        /// </summary>
        private void registerEventsTCP()
        {
            _tcpServer.OnDataReceived += new TCPServer.OnDataReceivedDelegate(tcpServer_OnDataReceived);
            _tcpServer.OnError += new TCPServer.OnErrorDelegate(tcpServer_OnError);
            _tcpServer.OnConnect += new TCPServer.OnConnectDelegate(tcpServer_OnConnect);
            _tcpServer.OnDisconnect += new TCPServer.OnDisconnectDelegate(_tcpServer_OnDisconnect);

        }

        /// <summary>
        /// Sends the same bytes to every connected client through TCPServer.Broadcast. A null
        /// message is logged at debug level and dropped, with nothing sent.
        /// </summary>
        public void BroadCastMessage(byte[] message)
        {

            if (message == null)
            {
                _log.Log.Debug("BroadCastMessage: message is NULL!");
                return;
            }

            _tcpServer.Broadcast(message);
         
        }

        // HANDLERS TCP
        private void tcpServer_OnError(object Sender, Exception Exception)
        {

            // Any error reported by the server stops it and builds a fresh one on the same port.
            // Device ownership claims are not touched, so claims made by earlier connections
            // survive the restart.
            _tcpServer.CanListen = false;
            _tcpServer.Stop();

            // If listening fails this time, StartTCPServer logs the failure and nothing here tries
            // again.
            StartTCPServer();

        }

        private void tcpServer_OnConnect(object Sender, EndPoint Client)
        {

            // Sets CanListen back to true each time a client connects, so the server keeps
            // accepting further connections.
            _tcpServer.CanListen = true;

        }


        private void tcpServer_OnDataReceived(object sender, byte[] data, TCPServer.StateObject clientState)
        {
            // Handles the message on the thread that raised the event. Sends and sleeps in the
            // handlers therefore hold that thread until the whole reply stream is done.
            processDataReceived(data, clientState);

        }

        /// <summary>
        /// Reads the message type from the raw bytes and handles only command messages and
        /// user-list messages. Any other type is ignored with no reply. The outer try/catch logs
        /// every exception, so a bad message never propagates back into the server's receive path.
        /// </summary>
        private void processDataReceived(byte[] data, TCPServer.StateObject clientState)
        {
            _log.Log.Debug("tcpServer_OnDataReceived: Start!");
            try
            {

                TCP_Messages.ClientToServerMessages.MessageType_CS messageType = new TCP_Messages.ClientToServerMessages.MessageType_CS();

                TCP_Messages.ClientToServerMessages.MessagesTypes_CS MsgType = messageType.GetMessageType(data);

                if (MsgType == TCP_Messages.ClientToServerMessages.MessagesTypes_CS.CommandMessage)
                {
                    // Comando
                    _log.Log.Debug("CommandMessage");

                    TCP_Messages.ClientToServerMessages.CommandMessage_CS _command = new TCP_Messages.ClientToServerMessages.CommandMessage_CS();

                    try
                    {
                        // The bytes are decoded into a command and dispatched. Errors in the
                        // command get their own catch, so the two Dispose calls below still run
                        // after a failed command.
                        ParseCommandMessage(_command.GetObjectFromBytes(data), clientState);

                    }
                    catch (Exception ex)
                    {
                        _log.Log.Error("Error in ParseCommandMessage!", ex);
                    }

                    messageType.Dispose();
                    _command.Dispose();


                }
                else if (MsgType == TCP_Messages.ClientToServerMessages.MessagesTypes_CS.SendUsersMessage)
                {
                    _log.Log.Debug("SendUsersMessage");

                    TCP_Messages.ClientToServerMessages.SendUsersMessage_CS _users = new TCP_Messages.ClientToServerMessages.SendUsersMessage_CS();
                    // The decoded object replaces the empty instance created just above, and its
                    // Users table is the payload.
                    _users = _users.GetObjectFromBytes(data);

                    // With no table the method returns without sending anything, so in this case
                    // the client gets no final end-of-list message.
                    if (_users.Users == null)
                        return;


                    // Each row is handled inside its own try. A row with a bad or missing value is
                    // logged, and the loop moves on to the next row.
                    for (int i = 0; i < _users.Users.Rows.Count; i++)
                    {
                        try
                        {
                            // Column names are read exactly as written, including "previlege".
                            // Convert.ToInt32 and Convert.ToBoolean throw on DBNull, so a row with
                            // an empty value fails at this point and is skipped.
                            string deviceID = _users.Users.Rows[i]["deviceId"].ToString();
                            int enrollNumber = Convert.ToInt32(_users.Users.Rows[i]["enrollNumber"]);

                            bool hasPassword = Convert.ToBoolean(_users.Users.Rows[i]["hasPassword"]);
                            bool hasCard = Convert.ToBoolean(_users.Users.Rows[i]["hasCard"]);
                            bool hasFingerPrint = Convert.ToBoolean(_users.Users.Rows[i]["hasFingerPrint"]);
                            bool hasFace = Convert.ToBoolean(_users.Users.Rows[i]["hasFace"]);
                            bool hasAccess = Convert.ToBoolean(_users.Users.Rows[i]["hasAccess"]);

                            int previlege = Convert.ToInt32(_users.Users.Rows[i]["previlege"]);
                            int doorsInBio = Convert.ToInt32(_users.Users.Rows[i]["doorsInBio"]);

                            // Rows with enroll number 0 are skipped silently and get no per-row
                            // reply. Only the final sentinel message below covers them.
                            if (enrollNumber != 0)
                            {
                                bool saved = false;

                                // Rows whose previlege is exactly 99 go to SetVisitorDevice and
                                // every other value goes to SetUserDevice. Both calls take the
                                // same arguments.
                                if (previlege == 99)
                                {
                                    saved = _deviceManager.SetVisitorDevice(deviceID, enrollNumber, hasPassword, hasCard,
                                        hasFingerPrint, hasFace, hasAccess, previlege, doorsInBio);

                                }
                                else
                                {
                                    saved = _deviceManager.SetUserDevice(deviceID, enrollNumber, hasPassword, hasCard,
                                        hasFingerPrint, hasFace, hasAccess, previlege, doorsInBio);
                                }
                                

                                // Each processed row gets one reply carrying its device ID, enroll
                                // number and saved result, with the end-of-list flag set to false.
                                if (saved)
                                {
                                    TCP_Messages.ServerToClientMessages.UserSavedInTerminal_SC _userSaved = new TCP_Messages.ServerToClientMessages.UserSavedInTerminal_SC(deviceID, enrollNumber, true, false);
                                    _tcpServer.Send(clientState.Socket, _userSaved.GetByteListFromObject());
                                    System.Threading.Thread.Sleep(10);
                                }
                                else
                                {
                                    TCP_Messages.ServerToClientMessages.UserSavedInTerminal_SC _userSaved = new TCP_Messages.ServerToClientMessages.UserSavedInTerminal_SC(deviceID, enrollNumber, false, false);
                                    _tcpServer.Send(clientState.Socket, _userSaved.GetByteListFromObject());
                                    System.Threading.Thread.Sleep(10);
                                }

                                // Together with the 10 ms sleep above, each processed row costs
                                // about 110 ms. For example, 50 rows delay the final message by
                                // about 5.5 seconds.
                                System.Threading.Thread.Sleep(100);

                            }
                        }
                        catch (Exception ex)
                        {
                             _log.Log.Error("Error send user to device!", ex);
                        }
                        
                    }

                    // The closing message uses device "0" and enroll number 0, with both flags
                    // true. It is sent even when every row was skipped or failed, so the client
                    // can stop waiting.
                    TCP_Messages.ServerToClientMessages.UserSavedInTerminal_SC _userSaved3 = new TCP_Messages.ServerToClientMessages.UserSavedInTerminal_SC("0", 0, true, true);
                    _tcpServer.Send(clientState.Socket, _userSaved3.GetByteListFromObject());
                    System.Threading.Thread.Sleep(10);

                  
                    messageType.Dispose();
                    _users.Dispose();

                }

            }
            catch (Exception ex)
            {
                // The same error is logged twice: first the message text alone, then the full
                // exception.
                _log.Log.Error("tcpServer_OnDataReceived: " + ex.Message);
                _log.Log.Error("tcpServer_OnDataReceived: ", ex);
            }
        }

        /// <summary>
        /// Drops every ownership claim whose owner's endpoint address equals the disconnecting
        /// client's address. Ports are not compared.
        /// </summary>
        void _tcpServer_OnDisconnect(object Sender, IPEndPoint Client)
        {
            // Keys are collected first and removed afterwards, because removing from a Hashtable
            // while enumerating its Keys makes the enumerator throw.
            ArrayList keysToRemove = new ArrayList();
            keysToRemove.Clear();

            foreach (string key in _deviceOwners.Keys)
            {
                // The cast holds because BuildMessageAdmin is the only code shown that writes
                // values into the table.
                TCPServer.StateObject adminUser = ((MessageAdministrator)_deviceOwners[key]).adminUser;
                if (adminUser.EndPoint.Address == Client.Address)
                {
                    keysToRemove.Add(key);
                }


            }

            foreach (string key in keysToRemove)
            {
                _deviceOwners.Remove(key);
            }



        }

        /// <summary>
        /// Parse Command Message
        /// </summary>
        private void ParseCommandMessage(TCP_Messages.ClientToServerMessages.CommandMessage_CS cmdMessage, TCPServer.StateObject client)
        {

            // Logs the command type before dispatching on it.
            _log.Log.Debug("ParseCommandMessage: " + cmdMessage.CommandType.ToString());

            // Parameters arrive packed into one string, split on ';' for some commands and on '|'
            // for others. Only GrantAccess and SetDeviceTimePeriods check the field count. In the
            // other cases a short parameter throws, and the exception is caught by the caller in
            // processDataReceived. Command types not listed here fall to default and get no reply.
            switch (cmdMessage.CommandType)
            {
                // The parameter is the device ID. Ownership of that device is claimed before the
                // offline log is read.
                case TCP_Messages.ClientToServerMessages.CommandType.GetOffLineLog:

                    string _devIDOFLog = cmdMessage.Parameter.ToString();


                    // If another client owns the device, an empty table is sent in place of the
                    // log, so the client still receives the sentinel end-of-list message.
                    if (CanCommandDevice(_devIDOFLog, client, cmdMessage.CommandType))
                    {
                        DataTable OfflineMoviments = _deviceManager.GetMovimentsOffLineDevice(_devIDOFLog);
                        // A null result from the DeviceManager becomes an empty table with the
                        // same columns. SendOffLineMoviments then sends only the sentinel.
                        if (OfflineMoviments == null)
                        {
                            _log.Log.Debug("dt IS NULL ");

                            DataTable dt = new DataTable();

                            // These column names and types must match the ones
                            // SendOffLineMoviments reads from each row.
                            dt.Columns.Add("dwEnrollNumber", typeof(string));
                            dt.Columns.Add("dwVerifyMode", typeof(int));
                            dt.Columns.Add("dwInOUTMode", typeof(int));
                            dt.Columns.Add("dwWorkCode", typeof(string));
                            dt.Columns.Add("dwDate", typeof(DateTime));
                            dt.Columns.Add("doorID", typeof(string));
                            dt.Columns.Add("tnaEvent", typeof(string));
                            dt.Columns.Add("eventType", typeof(string));



                            SendOffLineMoviments(dt, client);
                        }
                        else
                        {
                            _log.Log.Debug("dt: " + OfflineMoviments.Rows.Count);

                            SendOffLineMoviments(OfflineMoviments, client);
                        }


                    }
                    else
                    {
                        _log.Log.Debug("Cannot command device");

                        DataTable dt = new DataTable();

                        dt.Columns.Add("dwEnrollNumber", typeof(string));
                        dt.Columns.Add("dwVerifyMode", typeof(int));
                        dt.Columns.Add("dwInOUTMode", typeof(int));
                        dt.Columns.Add("dwWorkCode", typeof(string));
                        dt.Columns.Add("dwDate", typeof(DateTime));
                        dt.Columns.Add("doorID", typeof(string));
                        dt.Columns.Add("tnaEvent", typeof(string));
                        dt.Columns.Add("eventType", typeof(string));


                        SendOffLineMoviments(dt, client);

                    }
                    break;

                // The parameter is the device ID, and there is no ownership check. The reply
                // carries the delete result, with its last flag set to true.
                case TCP_Messages.ClientToServerMessages.CommandType.DeleteAdmin:

                    string _adminDeviceID = cmdMessage.Parameter;

                    bool deleted1 = _deviceManager.DeleteAdmin(_adminDeviceID);
                    if (deleted1)
                    {
                        TCP_Messages.ServerToClientMessages.AdminDeletedFromTerminal_SC _adminDeleted = new TCP_Messages.ServerToClientMessages.AdminDeletedFromTerminal_SC(_adminDeviceID, true, true);
                        _tcpServer.Send(client.Socket, _adminDeleted.GetByteListFromObject());
                    }
                    else
                    {
                        TCP_Messages.ServerToClientMessages.AdminDeletedFromTerminal_SC _adminDeleted = new TCP_Messages.ServerToClientMessages.AdminDeletedFromTerminal_SC(_adminDeviceID, false, true);
                        _tcpServer.Send(client.Socket, _adminDeleted.GetByteListFromObject());
                    }

                    System.Threading.Thread.Sleep(100);

                    break;

                // The parameter has the form "deviceID;enrollNumber". For example, "5;120" deletes
                // enroll number 120 on device "5". Enroll number 0 does nothing and sends no
                // reply.
                case TCP_Messages.ClientToServerMessages.CommandType.DeleteUsers:

                    string[] datad = cmdMessage.Parameter.Split(';');
                    string _deviceID3 = datad[0].ToString();
                    int _enrollNumber3 = Convert.ToInt32(datad[1]);

                    if (_enrollNumber3 != 0)
                    {

                        _log.Log.Debug("DeleteUsers: deviceID: " + _deviceID3 + ", enrollNumber: " + _enrollNumber3);

                        bool deleted2 = false;
                        deleted2 = _deviceManager.DeleteUsers(_deviceID3, _enrollNumber3);

                        if (deleted2)
                        {
                            TCP_Messages.ServerToClientMessages.UserDeletedFromTerminal_SC _userDeleted = new TCP_Messages.ServerToClientMessages.UserDeletedFromTerminal_SC(_deviceID3, _enrollNumber3, true, true);
                            _tcpServer.Send(client.Socket, _userDeleted.GetByteListFromObject());
                        }
                        else
                        {
                            TCP_Messages.ServerToClientMessages.UserDeletedFromTerminal_SC _userDeleted = new TCP_Messages.ServerToClientMessages.UserDeletedFromTerminal_SC(_deviceID3, _enrollNumber3, false, true);
                            _tcpServer.Send(client.Socket, _userDeleted.GetByteListFromObject());
                        }

                        System.Threading.Thread.Sleep(100);
                    }
                    break;

                // The parameter is the device ID, and there is no ownership check. A reply is sent
                // even when enrolment returns nothing.
                case TCP_Messages.ClientToServerMessages.CommandType.StartEnroll:
                    string _devID = cmdMessage.Parameter.ToString();

                    byte[] template = _deviceManager.StartEnroll(_devID);

                    if (template == null)
                    {
                        // A null template is replaced by a zero-filled array whose length is the
                        // numeric value of that enum member, so the client always receives a
                        // template of some length.
                        template = new byte[(int)VisitorsManager.VisitorsControl.DevicesFingerprintsIDs.kFingerprintIDAllFingersInOne];
                    }

                    TCP_Messages.ServerToClientMessages.UserEnrollInTerminal_SC _userEnrolled = new TCP_Messages.ServerToClientMessages.UserEnrollInTerminal_SC(template);
                    _tcpServer.Send(client.Socket, _userEnrolled.GetByteListFromObject());
                    System.Threading.Thread.Sleep(10);

                    break;

                case TCP_Messages.ClientToServerMessages.CommandType.ReadCard:

                    // The ReadCard result is passed straight into the reply without any check, and
                    // this command skips the ownership check.
                    _devID = cmdMessage.Parameter.ToString();

                    TCP_Messages.ServerToClientMessages.ReadCardInTerminal_SC _readCard = new TCP_Messages.ServerToClientMessages.ReadCardInTerminal_SC(_deviceManager.ReadCard(_devID));
                    _tcpServer.Send(client.Socket, _readCard.GetByteListFromObject());
                    System.Threading.Thread.Sleep(10);

                    break;

                case TCP_Messages.ClientToServerMessages.CommandType.GetUsersOnTerminal:

                    // The parameter has the form "deviceID;doorsInBio". The second field must
                    // parse as an integer.
                    string[] data = cmdMessage.Parameter.Split(';');
                    _devID = data[0].ToString();
                    int _doorsInBio = Convert.ToInt32(data[1]);

                    if (CanCommandDevice(_devID, client, cmdMessage.CommandType))
                    {
                        _log.Log.Debug("if (CanCommandDevice(devID, client, cmdMessage.CommandType)) ");

                        DataTable UsersOnTerminal = _deviceManager.GetUsersOnDevice(_devID, _doorsInBio);
                        // When the DeviceManager returns no table, an empty one is produced by the
                        // device's own connection object, looked up in DeviceList by the same ID.
                        if (UsersOnTerminal == null)
                            UsersOnTerminal = ((DeviceConnections.DeviceConnection)_deviceManager.DeviceList[_devID]).GenerateUserInformationTable();
                        SendUsersOnTerminal(UsersOnTerminal, client, ((DeviceConnections.DeviceConnection)_deviceManager.DeviceList[_devID]).DeviceType);
                    }
                    else
                    {
                        _log.Log.Debug("Cannot command device");
                        // A refused client gets an empty table with the ten columns
                        // SendUsersOnTerminal reads. That method then adds its placeholder row, so
                        // the client receives a single end-of-list message.
                        DataTable dt = new DataTable();

                        dt.Columns.Add("dwEnrollNumber", typeof(string));
                        dt.Columns.Add("name", typeof(string));
                        dt.Columns.Add("password", typeof(string));
                        dt.Columns.Add("privilege", typeof(int));
                        dt.Columns.Add("enabled", typeof(bool));
                        dt.Columns.Add("card", typeof(string));
                        dt.Columns.Add("fingers", typeof(DataTable));
                        dt.Columns.Add("hasAccess", typeof(bool));
                        dt.Columns.Add("customID", typeof(int));
                        dt.Columns.Add("faces", typeof(DataTable));
                        // The device type is still read from DeviceList here, because it decides
                        // how each reply is serialised.
                        SendUsersOnTerminal(dt, client, ((DeviceConnections.DeviceConnection)_deviceManager.DeviceList[_devID]).DeviceType);

                    }

                    break;

                case TCP_Messages.ClientToServerMessages.CommandType.ServerRestart:

                    // Returns straight out of the handler. No action is taken and no reply is
                    // sent.
                    return;

                // Connect and disconnect act only when this client can claim the device. A refusal
                // is silent.
                case TCP_Messages.ClientToServerMessages.CommandType.ConnectTerminal:

                    _devID = cmdMessage.Parameter.ToString();

                    if (CanCommandDevice(_devID, client, cmdMessage.CommandType))
                    {
                        _deviceManager.ConnectDevice(_devID);
                    }
                    break;

                case TCP_Messages.ClientToServerMessages.CommandType.DisconnectTerminal:

                    _devID = cmdMessage.Parameter.ToString();

                    if (CanCommandDevice(_devID, client, cmdMessage.CommandType))
                    {
                        _deviceManager.DisconnectDevice(_devID);
                    }
                    break;

                case TCP_Messages.ClientToServerMessages.CommandType.ReleaseAllDevices:

                    // Clears every claim on every device, whichever client sends this command.
                    _deviceOwners.Clear();

                    break;

                case TCP_Messages.ClientToServerMessages.CommandType.GrantAccess:

                    // The parameter has the form "deviceID|door". With fewer than two fields the
                    // command is dropped silently. No reply is sent in either case.
                    string[] data2 = cmdMessage.Parameter.Split('|');

                    if (data2.Length < 2)
                        return;

                    string _devicesID = data2[0].ToString();
                    int door = Convert.ToInt32(data2[1]);

                    if (CanCommandDevice(_devicesID, client, cmdMessage.CommandType))
                    {
                        _deviceManager.GrantAccessDevice(_devicesID, door);
                    }
                    break;

                case TCP_Messages.ClientToServerMessages.CommandType.GetStatusDevice:

                    SendStatusDevice(cmdMessage.Parameter.ToString(), client);
                    break;

                // The parameter has the form "deviceID|periods". There is no ownership check and
                // no reply.
                case TCP_Messages.ClientToServerMessages.CommandType.SetDeviceTimePeriods:

                    string[] data4 = cmdMessage.Parameter.Split('|');

                    if (data4.Length < 2)
                        return;

                    string _devID4 = data4[0].ToString();
                    string _timePeriods = data4[1];

                    // The six bounds start as DateTime.MinValue and are then filled through ref by
                    // GetTimePeriods before being passed to SetAccessTime.
                    DateTime FirstPeriodStart = DateTime.MinValue;
                    DateTime FirstPeriodEnd = DateTime.MinValue;

                    DateTime SecondPeriodStart = DateTime.MinValue;
                    DateTime SecondPeriodEnd = DateTime.MinValue;

                    DateTime ThirdPeriodStart = DateTime.MinValue;
                    DateTime ThirdPeriodEnd = DateTime.MinValue;

                    DevicesSchedules.GetTimePeriods(_timePeriods, ref FirstPeriodStart, ref FirstPeriodEnd,
                        ref SecondPeriodStart, ref SecondPeriodEnd, ref ThirdPeriodStart, ref ThirdPeriodEnd);


                    _deviceManager.SetAccessTime(_devID4, FirstPeriodStart, FirstPeriodEnd,
                        SecondPeriodStart, SecondPeriodEnd, ThirdPeriodStart, ThirdPeriodEnd);

                    break;

                // An acknowledgement with a fixed text is sent only when the clock sync succeeds.
                // A failure sends nothing back.
                case TCP_Messages.ClientToServerMessages.CommandType.SyncDeviceTime:

                    _devID = cmdMessage.Parameter.ToString();
                    string _ackM = "Relogio sincronizado com sucesso.";

                    if (_deviceManager.SetDeviceTime(_devID))
                    {
                        TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC _resp_ack = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(_devID, _ackM);
                        _tcpServer.Send(client.Socket, _resp_ack.GetByteListFromObject());
                        _resp_ack.Dispose();
                    }

                    break;

                // Follows the same pattern as clock sync: an acknowledgement on success and
                // silence on failure. The _ackM variable is reused with new text.
                case TCP_Messages.ClientToServerMessages.CommandType.DeleteAtt:

                    _devID = cmdMessage.Parameter.ToString();
                    _ackM = "Movimentos apagados com sucesso.";

                    if (_deviceManager.DelLog(_devID))
                    {
                        TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC _resp_ack = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(_devID, _ackM);
                        _tcpServer.Send(client.Socket, _resp_ack.GetByteListFromObject());
                        _resp_ack.Dispose();
                    }

                    break;

                // The parameter has the form "deviceID|timezone". The SetSchedule result travels
                // inside the status message, so a reply is sent whether or not the schedule was
                // set.
                case TCP_Messages.ClientToServerMessages.CommandType.SetTimezone:

                    string[] _data = cmdMessage.Parameter.Split('|');
                    _devID = _data[0].ToString();
                    string _Timezone = _data[1].ToString();

                    TCP_Messages.ServerToClientMessages.TimezoneStatus_SC _settZone = new TCP_Messages.ServerToClientMessages.TimezoneStatus_SC(_devID, _Timezone, _deviceManager.SetSchedule(_devID, _Timezone));
                    _tcpServer.Send(client.Socket, _settZone.GetByteListFromObject());
                    _settZone.Dispose();


                    break;

                case TCP_Messages.ClientToServerMessages.CommandType.SetTimezoneUser:

                    // The field order here is enroll number first, then timezone ID. This is the
                    // reverse of the commands that start with a device ID.
                    string[] _data1 = cmdMessage.Parameter.Split('|');
                    string enrollNumber = _data1[0].ToString();
                    string timezoneId = _data1[1].ToString();
                    TCP_Messages.ServerToClientMessages.UserTimezoneStatus_SC _settZoneU = null;

                    List<String> deviceIDS = _deviceManager.SetUserSchedule(timezoneId, enrollNumber);

                    // One status message is sent for each device ID returned, with one second
                    // between them. For example, three devices delay the closing message with
                    // device "0" and its final flag by about three seconds.
                    foreach (string devID in deviceIDS)
                    {
                        _settZoneU = new TCP_Messages.ServerToClientMessages.UserTimezoneStatus_SC(devID, enrollNumber, timezoneId, false);
                        _tcpServer.Send(client.Socket, _settZoneU.GetByteListFromObject());
                        _settZoneU.Dispose();
                        System.Threading.Thread.Sleep(1000);
                    }

                    _settZoneU = new TCP_Messages.ServerToClientMessages.UserTimezoneStatus_SC("0", enrollNumber, timezoneId, true);
                    _tcpServer.Send(client.Socket, _settZoneU.GetByteListFromObject());
                    _settZoneU.Dispose();
                    break;

                // The parameter has the form "deviceID|timezoneNumber". A text acknowledgement is
                // sent for both success and failure.
                case TCP_Messages.ClientToServerMessages.CommandType.SetDeviceTimezone:

                    string[] _data2 = cmdMessage.Parameter.Split('|');
                    _devID = _data2[0].ToString();
                    string timezoneNumber = _data2[1].ToString();

                    bool ok = _deviceManager.ChangeDeviceTimezone(_devID, timezoneNumber);
                    string _mess = "";

                    if (ok)
                        _mess = "Horário atribuído ao terminal com sucesso";
                    else
                        _mess = "Não foi possível atribuir o horário ao terminal.";


                    TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC _response_ack = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(_devID, _mess);
                    _tcpServer.Send(client.Socket, _response_ack.GetByteListFromObject());
                    _response_ack.Dispose();

                    break;

                // Follows the same reply pattern as SetDeviceTimezone. The second field is passed
                // on unparsed.
                case TCP_Messages.ClientToServerMessages.CommandType.ChangeInbioParameters:

                    string[] _data5 = cmdMessage.Parameter.Split('|');
                    _devID = _data5[0].ToString();
                    string parameters = _data5[1].ToString();

                    ok = _deviceManager.ChangeInbioDeviceParameters(_devID, parameters);

                    _mess = "";

                    if (ok)
                        _mess = "Dados alterados com sucesso";
                    else
                        _mess = "Não foi possível alterar dados";

                    _response_ack = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(_devID, _mess);
                    _tcpServer.Send(client.Socket, _response_ack.GetByteListFromObject());
                    _response_ack.Dispose();

                    break;

                // The parameter has the form "deviceID|events". The result goes back as a success
                // or failure text acknowledgement.
                case TCP_Messages.ClientToServerMessages.CommandType.AddInbioEvents:

                    string[] _data6 = cmdMessage.Parameter.Split('|');
                    _devID = _data6[0].ToString();
                    string events = _data6[1].ToString();

                    ok = _deviceManager.AddInbioDeviceEvents(_devID, events);

                    _mess = "";

                    if (ok)
                        _mess = "Evento enviado com sucesso";
                    else
                        _mess = "Não foi possível sincronizar evento";

                    _response_ack = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(_devID, _mess);
                    _tcpServer.Send(client.Socket, _response_ack.GetByteListFromObject());
                    _response_ack.Dispose();
                    break;

                // The result is stored in ok but no reply is sent, so the client gets no
                // confirmation of the delete.
                case TCP_Messages.ClientToServerMessages.CommandType.DeleteInbioEvents:

                    string[] _data7 = cmdMessage.Parameter.Split('|');
                    _devID = _data7[0].ToString();
                    events = _data7[1].ToString();

                    ok = _deviceManager.DeleteInbioDeviceEvents(_devID, events);

                    break;


                case TCP_Messages.ClientToServerMessages.CommandType.AddInbioMulticard:


                    // Eight '|' fields are expected: device, index, door and five group values.
                    // Fewer fields throw before anything is sent to the device.
                    string[] _data12 = cmdMessage.Parameter.Split('|');
                    _devID = _data12[0].ToString();
                    string index = _data12[1].ToString();
                    string doorId = _data12[2].ToString();
                    string group1 = _data12[3].ToString();
                    string group2 = _data12[4].ToString();
                    string group3 = _data12[5].ToString();
                    string group4 = _data12[6].ToString();
                    string group5 = _data12[7].ToString();

                    ok = _deviceManager.AddInbioMultiCard(_devID, index, doorId, group1, group2, group3, group4, group5);

                    _mess = "";

                    if (ok)
                        _mess = "Configuração enviada com sucesso";
                    else
                        _mess = "Não foi possível sincronizar a configuração";

                    _response_ack = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(_devID, _mess);
                    _tcpServer.Send(client.Socket, _response_ack.GetByteListFromObject());
                    _response_ack.Dispose();
                    break;

                // The parameter has the form "deviceID|index". As with DeleteInbioEvents, the
                // result is not reported back.
                case TCP_Messages.ClientToServerMessages.CommandType.DeleteInbioMulticard:

                    string[] _data13 = cmdMessage.Parameter.Split('|');
                    _devID = _data13[0].ToString();
                    index = _data13[1].ToString();

                    ok = _deviceManager.DeleteInbioMultiCard(_devID, index);

                    break;

                case TCP_Messages.ClientToServerMessages.CommandType.ReadSystemInfo:

                    _devID = cmdMessage.Parameter.ToString();

                    // The second constructor argument is 0 here and 1 for ReadConfigInfo. It tells
                    // the client which of the two reads produced the payload.
                    TCP_Messages.ServerToClientMessages.ReadInfo_SC _readinfo = new TCP_Messages.ServerToClientMessages.ReadInfo_SC(_deviceManager.ReadSystemInfo(_devID), 0);
                    _tcpServer.Send(client.Socket, _readinfo.GetByteListFromObject());
                    System.Threading.Thread.Sleep(10);

                    break;

                case TCP_Messages.ClientToServerMessages.CommandType.ReadConfigInfo:

                    _devID = cmdMessage.Parameter.ToString();

                    _readinfo = new TCP_Messages.ServerToClientMessages.ReadInfo_SC(_deviceManager.ReadConfig(_devID), 1);
                    _tcpServer.Send(client.Socket, _readinfo.GetByteListFromObject());
                    System.Threading.Thread.Sleep(10);

                    break;

                case TCP_Messages.ClientToServerMessages.CommandType.SetSystemInfo:

                    // The parameter has the form "deviceID|info". The reply text reports whether
                    // SetSystemInfo succeeded.
                    string[] _data8 = cmdMessage.Parameter.Split('|');
                    _devID = _data8[0].ToString();
                    string info = _data8[1].ToString();

                    ok = _deviceManager.SetSystemInfo(_devID, info);



                    _mess = "";

                    if (ok)
                        _mess = "Configuração enviada com sucesso";
                    else
                        _mess = "Não foi possível alterar a configuração!";

                    _response_ack = new TCP_Messages.ServerToClientMessages.ResponseAcknowledge_SC(_devID, _mess);
                    _tcpServer.Send(client.Socket, _response_ack.GetByteListFromObject());
                    _response_ack.Dispose();
                    break;
                default:
                    break;


            }
        }

        /// <summary>
        /// Reports whether the device is connected. When no DeviceManager has been assigned yet,
        /// nothing is sent and the client gets no reply.
        /// </summary>
        private void SendStatusDevice(string deviceID, TCPServer.StateObject client)
        {
            if (_deviceManager != null)
            {
                bool status = _deviceManager.IsDeviceConnected(deviceID);

                TCP_Messages.ServerToClientMessages.StatusDevice_SC _statusDevice = new TCP_Messages.ServerToClientMessages.StatusDevice_SC(deviceID, status);
                _tcpServer.Send(client.Socket, _statusDevice.GetByteListFromObject());
                _statusDevice.Dispose();
            }

        }


        /// <summary>
        /// Grants the device when nobody owns it or when the stored owner is this same client
        /// state. Each grant overwrites the record with the current command type and time. For
        /// example, if client A claims "7", client B is refused for "7", while A is granted again
        /// and its timestamp is refreshed.
        /// </summary>
        private bool CanCommandDevice(string deviceID, TCPServer.StateObject adminUser, TCP_Messages.ClientToServerMessages.CommandType messageType)
        {
            // The lock makes the ownership check and the write below happen as one step, so two
            // clients cannot both claim the same free device at once.
            lock (_deviceOwners.SyncRoot)
            {
                if (_deviceOwners.ContainsKey(deviceID) && ((MessageAdministrator)_deviceOwners[deviceID]).adminUser != adminUser)
                {
                    return false;
                }

                _deviceOwners[deviceID] = BuildMessageAdmin(adminUser, messageType);
            }

            return true;

        }

        /// <summary>
        /// Removes a claim only when the caller is the current owner. In every other case,
        /// including a device nobody owns, the caller gets an ErrorDevice message with
        /// Error_FreeDevice and false is returned.
        /// </summary>
        private bool CanReleaseDevice(string deviceID, TCPServer.StateObject adminUser)
        {
            if (_deviceOwners.ContainsKey(deviceID))
            {
                MessageAdministrator deviceOwner = (MessageAdministrator)_deviceOwners[deviceID];

                if (adminUser == deviceOwner.adminUser)
                {
                    _deviceOwners.Remove(deviceID);

                    return true;
                }
                else
                {

                    TCP_Messages.ServerToClientMessages.ErrorDevice_SC _error = new TCP_Messages.ServerToClientMessages.ErrorDevice_SC(deviceID, ErrorsTray.Error_FreeDevice);
                    _tcpServer.Send(adminUser.Socket, _error.GetByteListFromObject());
                    _error.Dispose();

                    return false;
                }
            }
            else
            {

                TCP_Messages.ServerToClientMessages.ErrorDevice_SC _error = new TCP_Messages.ServerToClientMessages.ErrorDevice_SC(deviceID, ErrorsTray.Error_FreeDevice);
                _tcpServer.Send(adminUser.Socket, _error.GetByteListFromObject());
                _error.Dispose();

                return false;
            }
        }

        private MessageAdministrator BuildMessageAdmin(TCPServer.StateObject adminUser, TCP_Messages.ClientToServerMessages.CommandType messageType)
        {

            // lastMessage uses local time and is set again on every successful claim.
            return new MessageAdministrator() { adminUser = adminUser, messageType = messageType, lastMessage = DateTime.Now };
        }

        /// <summary>
        /// Sends one message per row. The counter i counts every row, including skipped ones, so
        /// the end-of-list flag is set only on the table's last row. For example, with three rows
        /// whose third enroll number has ten digits, rows one and two go out with the flag false,
        /// and the sentinel below closes the list.
        /// </summary>
        private void SendOffLineMoviments(DataTable OfflineMoviments, TCPServer.StateObject adminUser)
        {
            int i = 1;

            TCP_Messages.ServerToClientMessages.OfflineMoviments_SC offM = null;

            try
            {
                _log.Log.Debug("SendOffLineMoviments: OfflineMoviments.Rows count: " + OfflineMoviments.Rows.Count);

                foreach (DataRow r in OfflineMoviments.Rows)
                {
                    // Rows whose enroll number text has ten or more characters are skipped.
                    // Shorter numeric values always fit in Int32, whose maximum has ten digits.
                    if (r["dwEnrollNumber"].ToString().Length < 10)
                    {
                        int enrollNum = Convert.ToInt32(r["dwEnrollNumber"]);
                        int dwVerifyMode = Convert.ToInt32(r["dwVerifyMode"]);
                        int dwInOUTMode = Convert.ToInt32(r["dwInOUTMode"]);
                        string dwWorkCode = r["dwWorkCode"].ToString();
                        // The date goes out as text in a fixed year-month-day and 24-hour time
                        // format.
                        string dwDate = Convert.ToDateTime(r["dwDate"]).ToString("yyyy-MM-dd HH:mm:ss");
                        string doorID = r["doorID"].ToString();
                        string tnaEvent = r["tnaEvent"].ToString();
                        string eventType = r["eventType"].ToString();



                        bool endOfList;

                        if (i != OfflineMoviments.Rows.Count)
                        {
                            endOfList = false;

                        }
                        else
                        {
                            endOfList = true;
                        }

                        offM = new TCP_Messages.ServerToClientMessages.OfflineMoviments_SC(
                            enrollNum, dwVerifyMode, dwInOUTMode, dwWorkCode, dwDate, endOfList, doorID, tnaEvent, eventType);

                        _tcpServer.Send(adminUser.Socket, offM.GetByteListFromObject());
                        System.Threading.Thread.Sleep(10);
                    }
                    i++;


                }

                // The sentinel uses enroll number -1 and "-1" text fields. It is sent when the
                // table is empty, when every row was skipped, or when the last message sent lacked
                // the end flag.
                if (OfflineMoviments.Rows.Count == 0 || offM == null || !offM.EndOfList)
                {
                    offM = new TCP_Messages.ServerToClientMessages.OfflineMoviments_SC(-1, 0, 0, "0", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), true, "-1", "-1", "-1");

                    _tcpServer.Send(adminUser.Socket, offM.GetByteListFromObject());
                }


            }
            catch (Exception ex)
            {
                // If a row fails partway through, rows already sent stay sent, and the sentinel
                // still goes out so the client stops waiting.
                _log.Log.Error("Error send offline moviments: " + ex.Message, ex);

                offM = new TCP_Messages.ServerToClientMessages.OfflineMoviments_SC(-1, 0, 0, "0", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), true, "-1", "-1", "-1");

                _tcpServer.Send(adminUser.Socket, offM.GetByteListFromObject());
            }

        }


        /// <summary>
        /// Streams one message per user row, about 100 ms apart. For example, 200 users take at
        /// least 20 seconds. An empty table first gets a placeholder row, which becomes the only
        /// message and carries the end flag.
        /// </summary>
        private void SendUsersOnTerminal(DataTable UsersOnTerminal, TCPServer.StateObject adminUser, DeviceConnections.DeviceConnection.DevicesType devType)
        {
            int i = 1;

            TCP_Messages.ServerToClientMessages.UsersOnTerminal_SC user = null;

            if (UsersOnTerminal.Rows.Count == 0)
            {
                // Values are added by position in the ten-column order used for the refusal table.
                // Any table passed in must therefore have its columns in that same order.
                UsersOnTerminal.Rows.Add(-1, string.Empty, "0", 1, false, string.Empty, new DataTable(), false, -1, new DataTable());
            }


            foreach (DataRow r in UsersOnTerminal.Rows)
            {

                int enrollNumber = Convert.ToInt32(r["dwEnrollNumber"]);
                string name = r["name"].ToString();

                string password = r["password"].ToString();
                int privilege = Convert.ToInt32(r["privilege"]);
                bool enabled = Convert.ToBoolean(r["enabled"]);
                string card = r["card"].ToString();
                // This cast throws when the fingers cell is not a DataTable. That exception is not
                // caught in this method and ends the stream.
                DataTable fingers = (DataTable)r["fingers"];
                int rfidCustomID = 0;
                try
                {
                    // Both a failed conversion and an exception give a custom ID of 0.
                    rfidCustomID = AccessLogic.AccessCore.CommonMethods.ConvertToInt32(r["customID"], 0);
                }
                catch
                {
                    rfidCustomID = 0;
                }

                bool endOfList;

                if (i != UsersOnTerminal.Rows.Count)
                {
                    endOfList = false;

                }
                else
                {
                    endOfList = true;
                }

                // The faces cell must hold a DataTable. When it has no rows, a new table without
                // any columns is sent in its place.
                DataTable faces = (DataTable)r["faces"];

                if (faces.Rows.Count == 0)
                {
                    faces = new DataTable();
                }


                
                try
                {
                    // An empty name is looked up first among employees and then among visitors by
                    // enroll number. A database error is logged and leaves the name empty.
                    if (name == "")
                    {
                        Employees emp = new Employees();

                        DataTable dtEmp = emp.GetEmployeeFromNumber(enrollNumber, false);

                        if (dtEmp != null && dtEmp.Rows.Count > 0)
                        {
                            name = dtEmp.Rows[0]["name"].ToString();
                        }
                        else
                        {
                            Visitors visitor = new Visitors();
                            DataTable dtVisitor = visitor.GetVisitorFromNumber(enrollNumber);

                            if (dtVisitor != null && dtVisitor.Rows.Count > 0)
                            {
                                name = dtVisitor.Rows[0]["name"].ToString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Log.Error("Error getting name of employee/visitor from database: " + ex.Message, ex);
                }

                _log.Log.Debug("new UsersOnTerminal_SC(enrollNumber, name, password, privilege, enable, card, fingers, lastUser, rfidCustomID);");

                _log.Log.Debug("enrollNumber: " + enrollNumber);
                _log.Log.Debug("name: " + name);
                _log.Log.Debug("password: " + (string.IsNullOrEmpty(password) ? "" : "***"));
                _log.Log.Debug("privilege: " + privilege);
                _log.Log.Debug("enable: " + enabled);
                _log.Log.Debug("enable: " + enabled);
                _log.Log.Debug("card: " + card);
                _log.Log.Debug("fingers: " + fingers);
                _log.Log.Debug("lastUser: " + endOfList);
                _log.Log.Debug("rfidCustomID: " + rfidCustomID);


                // A missing FCP setting makes Convert.ToBoolean return false. When the setting is
                // true and the name is still empty, the user is queued for deletion and no message
                // is sent for that row.
                if (name == "" && Convert.ToBoolean(ConfigurationManager.AppSettings["FCP"]))
                {
                    _log.Log.Debug("FCP: Employees does not exists or is not enabled in database, delete from devices");
                    Employees emp = new Employees();

                    emp.AddEmployeesToDelete(enrollNumber);
                }
                else
                {
                    user = new TCP_Messages.ServerToClientMessages.UsersOnTerminal_SC(enrollNumber, name, password, privilege, enabled, card, fingers, endOfList, rfidCustomID, faces);
                    _log.Log.Debug("user: " + user);
                    _log.Log.Debug("adminUser.Socket: " + adminUser.Socket);
                    _log.Log.Debug("devType: " + devType);

                    _tcpServer.Send(adminUser.Socket, user.GetByteListFromObject(devType));
                    _log.Log.Debug("Send success");
                }

                // The sleep runs for every row, whether or not it was sent, and i advances so
                // later rows still get the right end flag.
                System.Threading.Thread.Sleep(100);
                i++;

            }

            // The sentinel covers the case where the last row was queued for deletion. In that
            // case user still holds an earlier message without the end flag, or no message at all.
            if (user == null || !user.EndOfList)
            {
                user = new TCP_Messages.ServerToClientMessages.UsersOnTerminal_SC(-1, string.Empty, "0", 1, false, string.Empty, new DataTable(), true, -1, new DataTable());
                _tcpServer.Send(adminUser.Socket, user.GetByteListFromObject(devType));
            }

        }

        public void ReleaseAllDevices()
        {
            // Has the same effect as the ReleaseAllDevices command, but is called directly by
            // other code.
            _deviceOwners.Clear();
        }

        /// <summary>
        /// Write-only. It must be set before the first client command, because most handlers use
        /// the DeviceManager without checking it.
        /// </summary>
        public DeviceManager DeviceManager
        {
            set { _deviceManager = value; }
        }

    }
}
