/*
 * Tests, with xUnit, how the server links several admin consoles to one terminal. Each test calls
 * Server.NewDatabase, registers one device "door" on a simulated Terminal's port, starts a Server,
 * waits until the terminal sees a connection and then opens two AdminConsole clients on the
 * server's port. Commands go out from one console; the tests then check the text lines the
 * terminal receives and the answers or broadcasts that each console receives. Dispose closes the
 * consoles first, then the server, then the terminal.
 */
using System;
using DeviceConnections;
using TCP_Messages.ClientToServerMessages;
using TCP_Messages.ServerToClientMessages;
using Xunit;

namespace Tests
{
    public class ConsoleLinkTests : IDisposable
    {
        private readonly Terminal _terminal = new Terminal();
        private readonly Server _server;
        private readonly AdminConsole _first;
        private readonly AdminConsole _second;

        public ConsoleLinkTests()
        {
            Server.NewDatabase();
            Server.AddDevice("door", _terminal.Port, deviceType: "FINGERPRINT_READER_ETH");
            _server = new Server();
            // The connection is awaited before the consoles open, so every test starts with "door"
            // online.
            Assert.True(_terminal.WaitNewConnection());
            _first = new AdminConsole(_server.Port);
            _second = new AdminConsole(_server.Port);
        }

        public void Dispose()
        {
            _first.Dispose();
            _second.Dispose();
            _server.Dispose();
            _terminal.Dispose();
        }

        [Fact]
        public void BroadcastsReachEveryConsoleUntilItLeaves()
        {
            // The status answer confirms the link before the door event is sent.
            _first.Command(CommandType.GetStatusDevice, "door");
            Assert.True(_first.Receive<StatusDevice_SC>().Status);
            // A door line from the terminal is broadcast: both consoles receive a DoorStatus_SC,
            // and the second one carries door id "3" and device id "door".
            _terminal.Send("door opened 3");
            Assert.True(_first.Receive<DoorStatus_SC>().Opened);
            DoorStatus_SC second = _second.Receive<DoorStatus_SC>();
            Assert.Equal("3", second.IdDoor);
            Assert.Equal("door", second.DeviceID);

            // GrantAccess takes "device|relay"; the terminal is expected to receive "relay <n>
            // open 5".
            _first.Command(CommandType.GrantAccess, "door|1");
            Assert.Equal("relay 1 open 5", _terminal.WaitLine("relay"));
            // Until Manager.ReleaseAllDevices is called, the second console's GrantAccess produces
            // no relay line within 1000 ms; after the release, the same command reaches the
            // terminal.
            _second.Command(CommandType.GrantAccess, "door|2");
            Assert.Null(_terminal.WaitLine("relay", 1000));
            _server.Manager.ReleaseAllDevices();
            _second.Command(CommandType.GrantAccess, "door|2");
            Assert.Equal("relay 2 open 5", _terminal.WaitLine("relay"));

            // With the second console gone, ReleaseAllDevices and ServerRestart from the first
            // console must not end its broadcasts: the closed door still arrives with Opened
            // false, and a later status request is still answered true.
            _second.Dispose();
            _first.Command(CommandType.ReleaseAllDevices, "");
            _first.Command(CommandType.ServerRestart, "");
            _terminal.Send("door closed 3");
            Assert.False(_first.Receive<DoorStatus_SC>().Opened);
            _server.Manager.ReleaseAllDevices();
            _first.Command(CommandType.GetStatusDevice, "door");
            Assert.True(_first.Receive<StatusDevice_SC>().Status);
        }

        [Fact]
        public void GetStatusDeviceAnswersTheDevicesTrueState()
        {
            _first.Command(CommandType.GetStatusDevice, "door");
            Assert.True(_first.Receive<StatusDevice_SC>().Status);

            // Drop cuts the terminal link; the second console receives the broadcast Status false,
            // and a new GetStatusDevice is answered with DeviceID "door" and Status false.
            _terminal.Drop();
            Assert.False(_second.Receive<StatusDevice_SC>().Status);
            _first.Command(CommandType.GetStatusDevice, "door");
            StatusDevice_SC answer = _first.Receive<StatusDevice_SC>();
            Assert.Equal("door", answer.DeviceID);
            Assert.False(answer.Status);
        }

        [Fact]
        public void ConnectAndDisconnectTerminalReachTheTerminalAndAreBroadcast()
        {
            // DisconnectTerminal closes the terminal's socket and is broadcast as Status false;
            // ConnectTerminal reconnects it and is broadcast as Status true.
            _first.Command(CommandType.DisconnectTerminal, "door");
            Assert.True(_terminal.WaitClosed());
            Assert.False(_second.Receive<StatusDevice_SC>().Status);

            _first.Command(CommandType.ConnectTerminal, "door");
            Assert.True(_terminal.WaitNewConnection());
            Assert.True(_second.Receive<StatusDevice_SC>().Status);

            // With the terminal disposed and dropped, ConnectTerminal cannot reach it: the second
            // console gets an ErrorDevice_SC for "door", and the first must at some point get a
            // StatusDevice_SC with Status false.
            _terminal.Dispose();
            _terminal.Drop();
            _first.Command(CommandType.ConnectTerminal, "door");
            ErrorDevice_SC error = _second.Receive<ErrorDevice_SC>();
            Assert.Equal("door", error.DeviceID);
            Assert.False(_first.Receive<StatusDevice_SC>(s => !s.Status) == null);
        }

        [Fact]
        public void BytesThatAreNoMessageAreLoggedAndTheServerKeepsServing()
        {
            // Five raw bytes that form no message must not stop the server, as the status request
            // answered at the end shows.
            _first.SendBytes(new byte[] { 1, 2, 3, 4, 5 });
            // A serialised ArrayList is valid serialisation but no message, so both decoders are
            // expected to throw SerializationException rather than return a value.
            byte[] noMessage;
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(stream, new System.Collections.ArrayList());
                noMessage = stream.ToArray();
            }
            Assert.Throws<System.Runtime.Serialization.SerializationException>(() => new MessageType_CS().GetMessageType(noMessage));
            Assert.Throws<System.Runtime.Serialization.SerializationException>(() => new CommandMessage_CS().GetObjectFromBytes(noMessage));
            _first.Command(CommandType.GetStatusDevice, "door");
            Assert.True(_first.Receive<StatusDevice_SC>().Status);
        }
    }
}
