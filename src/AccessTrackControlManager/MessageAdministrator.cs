/*
 * Groups a TCPServer.StateObject, a client-to-server command type and a timestamp into one struct,
 * which is copied whenever it is assigned.
 */
using System;
using NetworkServerComunication;
using TCP_Messages;
using ClientToServerMessages = TCP_Messages.ClientToServerMessages;

namespace AccessTrackControlManager
{
    public struct MessageAdministrator
    {
        public TCPServer.StateObject adminUser;
        public ClientToServerMessages.CommandType messageType;
        public DateTime lastMessage;
    }
}
