/*
 * Tests, with xUnit, how admin-console commands reach four simulated terminals, one for each
 * device type ZKSoftware, tmInBio260, Torque and InbioThreadSafe, each registered with its type
 * name as its device id. Each test sends CommandType commands from one AdminConsole, then checks
 * the console's answers, the lines the terminal receives and the state of the server's
 * DeviceConnection objects, read through Device. For a command that gets no answer, the test waits
 * for the answer to a later command before it reads device state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AccessLogic.AccessCore;
using DeviceConnections;
using TCP_Messages.ClientToServerMessages;
using TCP_Messages.ServerToClientMessages;
using Xunit;

namespace Tests
{
    public class DeviceCommandTests : IDisposable
    {
        /// <summary>
        /// One terminal for each device type, keyed by the type, which is also the device id used
        /// in commands.
        /// </summary>
        private readonly Dictionary<string, Terminal> _terminals = new Dictionary<string, Terminal>();
        private readonly Server _server;
        private readonly AdminConsole _console;

        public DeviceCommandTests()
        {
            Server.NewDatabase();
            foreach (string type in new[] { "ZKSoftware", "tmInBio260", "Torque", "InbioThreadSafe" })
            {
                _terminals[type] = new Terminal();
                // The type is passed as both the id and the device type.
                Server.AddDevice(type, _terminals[type].Port, type);
            }
            _server = new Server();
            foreach (Terminal terminal in _terminals.Values)
            {
                // All four terminals must be connected before the console opens.
                Assert.True(terminal.WaitConnected());
            }
            _console = new AdminConsole(_server.Port);
        }

        public void Dispose()
        {
            _console.Dispose();
            _server.Dispose();
            foreach (Terminal terminal in _terminals.Values)
            {
                terminal.Dispose();
            }
        }

        /// <summary>
        /// Exposes a device's simulated state through the server's Track.Devs.AllDevices; the entry
        /// must be a DeviceConnection.
        /// </summary>
        private DeviceConnection Device(string id)
        {
            return (DeviceConnection)_server.Track.Devs.AllDevices[id];
        }

        [Fact]
        public void GrantAccessOpensTheRelayAndAnUnknownDeviceIsOnlyLogged()
        {
            // No answer is awaited for the unknown id, and the next command to ZKSoftware must
            // still open relay 2.
            _console.Command(CommandType.GrantAccess, "nothing|1");
            _console.Command(CommandType.GrantAccess, "ZKSoftware|2");
            Assert.Equal("relay 2 open 5", _terminals["ZKSoftware"].WaitLine("relay"));
        }

        [Fact]
        public void SyncDeviceTimeAndDeleteAttActAndAreAcknowledged()
        {
            // The verify line gives the terminal one log for DeleteAtt to clear; SyncDeviceTime is
            // acknowledged with the device id and must bring the device Clock within 10 s of now.
            _terminals["ZKSoftware"].Send("verify 5 1 1");
            _console.Command(CommandType.SyncDeviceTime, "ZKSoftware");
            Assert.Equal("ZKSoftware", _console.Receive<ResponseAcknowledge_SC>().DeviceID);
            Assert.True((DateTime.Now - Device("ZKSoftware").Clock).TotalSeconds < 10);

            // DeleteAtt is acknowledged with its success text and must leave AttendanceLog with no
            // rows.
            _console.Command(CommandType.DeleteAtt, "ZKSoftware");
            Assert.Equal("Movimentos apagados com sucesso.", _console.Receive<ResponseAcknowledge_SC>().Message);
            Assert.Equal(0, Device("ZKSoftware").AttendanceLog.Rows.Count);
        }

        [Fact]
        public void GetOffLineLogStoresTheLogOnceAndMarksTheLastMoviment()
        {
            // With no logs, GetOffLineLog answers one message with EnrollNumber -1 and EndOfList
            // true.
            _console.Command(CommandType.GetOffLineLog, "ZKSoftware");
            OfflineMoviments_SC empty = _console.Receive<OfflineMoviments_SC>();
            Assert.Equal(-1, empty.EnrollNumber);
            Assert.True(empty.EndOfList);

            Terminal terminal = _terminals["ZKSoftware"];
            terminal.Send("verify 5 1 1");
            // The pauses put more than a second between the first log and the other two, and give
            // the lines time to arrive before the command.
            System.Threading.Thread.Sleep(1100);
            terminal.Send("verify 6 1 1");
            terminal.Send("verify 7 2 1");
            System.Threading.Thread.Sleep(500);
            // The command runs twice. Each run must answer the three logs, sorted here because
            // order is not checked, with EndOfList set only on the last message. Afterwards
            // MovimentsFromDevice must hold exactly three rows for ZKSoftware, so the second run
            // stores nothing again.
            for (int call = 0; call < 2; call++)
            {
                _console.Command(CommandType.GetOffLineLog, "ZKSoftware");
                List<OfflineMoviments_SC> movs = _console.ReceiveUntil<OfflineMoviments_SC>(m => m.EndOfList);
                Assert.Equal(new[] { 5, 6, 7 }, movs.Select(m => m.EnrollNumber).OrderBy(n => n));
                Assert.Equal(new[] { false, false, true }, movs.Select(m => m.EndOfList));
            }
            Assert.Equal(3, DataBase.Query("SELECT * FROM MovimentsFromDevice WHERE idDevices = 'ZKSoftware'").Rows.Count);
            // After one more log with enroll number 1234567890, the last message of the answer
            // must carry -1 and EndOfList true.
            terminal.Send("verify 1234567890 1 1");
            System.Threading.Thread.Sleep(500);
            _console.Command(CommandType.GetOffLineLog, "ZKSoftware");
            OfflineMoviments_SC end = _console.ReceiveUntil<OfflineMoviments_SC>(m => m.EndOfList).Last();
            Assert.Equal(-1, end.EnrollNumber);
            Assert.True(end.EndOfList);

            // An unknown device id is answered with EnrollNumber -1.
            _console.Command(CommandType.GetOffLineLog, "nothing");
            Assert.Equal(-1, _console.Receive<OfflineMoviments_SC>().EnrollNumber);
        }

        [Fact]
        public void SetDeviceTimePeriodsGivesTheDeviceThePeriods()
        {
            // Periods are "device|start-end;...": three ranges give the device six times in order,
            // each start followed by its end.
            _console.Command(CommandType.SetDeviceTimePeriods, "ZKSoftware|08:00-12:00;13:00-17:30;20:00-22:00");
            _console.Command(CommandType.GetStatusDevice, "ZKSoftware");
            Assert.NotNull(_console.Receive<StatusDevice_SC>());
            Assert.Equal(new[] { "08:00", "12:00", "13:00", "17:30", "20:00", "22:00" },
                Device("ZKSoftware").AccessPeriods.Select(p => p.ToString("HH:mm")));
        }

        [Fact]
        public void SystemInfoAndConfigurationRoundTrip()
        {
            _terminals["ZKSoftware"].Send("verify 5 1 1");
            // Eight ';'-separated values are accepted and ReadConfigInfo returns them unchanged
            // with InfoType 1. Two values are refused and leave the eight in place.
            // ReadSystemInfo, InfoType 0, reports "Logs=1" from the one verify line.
            _console.Command(CommandType.SetSystemInfo, "ZKSoftware|False;True;False;3;4;5;6;2");
            Assert.Equal("Configuração enviada com sucesso", _console.Receive<ResponseAcknowledge_SC>().Message);
            _console.Command(CommandType.SetSystemInfo, "ZKSoftware|True;False");
            Assert.Equal("Não foi possível alterar a configuração!", _console.Receive<ResponseAcknowledge_SC>().Message);
            _console.Command(CommandType.ReadConfigInfo, "ZKSoftware");
            ReadInfo_SC config = _console.Receive<ReadInfo_SC>();
            Assert.Equal("False;True;False;3;4;5;6;2", config.Info);
            Assert.Equal(1, config.InfoType);
            _console.Command(CommandType.ReadSystemInfo, "ZKSoftware");
            ReadInfo_SC info = _console.Receive<ReadInfo_SC>();
            Assert.Equal(0, info.InfoType);
            Assert.Contains("Logs=1", info.Info);
        }

        [Fact]
        public void InbioCommandsReachOnlyTheirDeviceType()
        {
            // Inbio parameters are accepted for tmInBio260 and refused for ZKSoftware; the
            // accepted call stores Door1Drivertime as "5".
            _console.Command(CommandType.ChangeInbioParameters, "tmInBio260|Door1Drivertime=5");
            Assert.Equal("Dados alterados com sucesso", _console.Receive<ResponseAcknowledge_SC>().Message);
            _console.Command(CommandType.ChangeInbioParameters, "ZKSoftware|Door1Drivertime=5");
            Assert.Equal("Não foi possível alterar dados", _console.Receive<ResponseAcknowledge_SC>().Message);
            Assert.Equal("5", Device("tmInBio260").InbioParameters["Door1Drivertime"]);

            // Adding and then deleting event1 must leave no events; the answer to the ZKSoftware
            // refusal is awaited before InbioEvents is read.
            _console.Command(CommandType.AddInbioEvents, "tmInBio260|event1");
            Assert.Equal("Evento enviado com sucesso", _console.Receive<ResponseAcknowledge_SC>().Message);
            _console.Command(CommandType.DeleteInbioEvents, "tmInBio260|event1");
            _console.Command(CommandType.AddInbioEvents, "ZKSoftware|event2");
            Assert.Equal("Não foi possível sincronizar evento", _console.Receive<ResponseAcknowledge_SC>().Message);
            Assert.Empty(Device("tmInBio260").InbioEvents);

            // After the device come seven fields: the first is the key and the rest are stored in
            // order, so InbioMultiCards["7"][0] is "1". The command is accepted for Torque and
            // refused for tmInBio260.
            _console.Command(CommandType.AddInbioMulticard, "Torque|7|1|11|12|13|14|2");
            Assert.Equal("Configuração enviada com sucesso", _console.Receive<ResponseAcknowledge_SC>().Message);
            Assert.Equal("1", Device("Torque").InbioMultiCards["7"][0]);
            _console.Command(CommandType.AddInbioMulticard, "tmInBio260|7|1|11|12|13|14|2");
            Assert.Equal("Não foi possível sincronizar a configuração", _console.Receive<ResponseAcknowledge_SC>().Message);

            // Entry 9 is set directly on InbioThreadSafe and the delete must remove it, while
            // Torque must still hold entry 7 after its delete.
            Device("InbioThreadSafe").setInbioMultiCard("9", "1", "", "", "", "", "");
            _console.Command(CommandType.DeleteInbioMulticard, "InbioThreadSafe|9");
            _console.Command(CommandType.DeleteInbioMulticard, "Torque|7");
            _console.Command(CommandType.GetStatusDevice, "Torque");
            Assert.NotNull(_console.Receive<StatusDevice_SC>());
            Assert.Empty(Device("InbioThreadSafe").InbioMultiCards);
            Assert.True(Device("Torque").InbioMultiCards.ContainsKey("7"));
        }

        [Fact]
        public void StartEnrollAndReadCardReturnWhatTheTerminalReads()
        {
            Terminal terminal = _terminals["ZKSoftware"];
            // The 1000 ms answer timeout keeps the second enroll short: with no template line, the
            // console is expected to get an all-zero template of 768 bytes.
            Device("ZKSoftware").AnswerTimeout = 1000;
            _console.Command(CommandType.StartEnroll, "ZKSoftware");
            Assert.NotNull(terminal.WaitLine("enroll"));
            // The template arrives as hex text, so "0a0b0c" becomes the bytes 10, 11 and 12.
            terminal.Send("template 0a0b0c");
            Assert.Equal(new byte[] { 10, 11, 12 }, _console.Receive<UserEnrollInTerminal_SC>().Template);

            _console.Command(CommandType.StartEnroll, "ZKSoftware");
            Assert.Equal(new byte[768], _console.Receive<UserEnrollInTerminal_SC>().Template);

            _console.Command(CommandType.ReadCard, "ZKSoftware");
            Assert.NotNull(terminal.WaitLine("readcard"));
            // The card line "card 123456 0" must reach the console as CardNumber "123456".
            terminal.Send("card 123456 0");
            Assert.Equal("123456", _console.Receive<ReadCardInTerminal_SC>().CardNumber);
        }
    }
}
