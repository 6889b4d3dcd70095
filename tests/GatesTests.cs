/*
 * End-to-end tests for gate automation, each run against a fresh database with one employee ('e1')
 * whose tag may pass all day today. Device registers a terminal as both a device and a gate whose
 * opening window for today's weekday spans the whole day. Start then launches the server and an
 * admin console, so every table row must exist before it is called. The tests drive the gate
 * through tag reads, the "schedule" command and a timer. They then check relay lines on the
 * terminal, console broadcasts, and the lastOpen and lastClose timestamps read back through Gate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using AccessLogic;
using AccessLogic.AccessCore;
using CommandType = TCP_Messages.ClientToServerMessages.CommandType;
using TCP_Messages.ServerToClientMessages;
using Xunit;

namespace Tests
{
    public class GatesTests : IDisposable
    {
        /// <summary>
        /// Collects every terminal, server and console a test creates, so Dispose can release them
        /// all.
        /// </summary>
        private readonly List<IDisposable> _open = new List<IDisposable>();
        private Server _server;

        public GatesTests()
        {
            Server.NewDatabase();
            Server.Sql("INSERT INTO TimeZones VALUES ('in', 'Sempre', 2)");
            // The only access block is for today's weekday from midnight to 23:59:59, so the
            // seeded access holds whatever hour the test runs.
            Server.Sql("INSERT INTO TimeZonesBlocks VALUES ('in', @p0, '00:00', '23:59:59')", (int)DateTime.Now.DayOfWeek);
            Server.Sql("INSERT INTO Employees (idEmployees, number, name) VALUES ('e1', 1, 'Ana Silva')");
            Server.Sql("INSERT INTO Schedules (idEmployees, idTimeZones) VALUES ('e1', 'in')");
            Server.Sql("INSERT INTO Tags VALUES ('100100', 'e1')");
        }

        public void Dispose()
        {
            // Reversing disposes objects in the opposite order of creation: consoles and the
            // server go before the terminals added ahead of them.
            _open.Reverse();
            _open.ForEach(item => item.Dispose());
        }

        /// <summary>
        /// Gate columns are per weekday, so only today's open, openGateTime and closeGateTime
        /// columns are filled. openNow sets today's open flag. lastOpen is ten minutes ago and
        /// lastClose one hour ago, so a fresh open or close can be detected by its timestamp.
        /// </summary>
        private Terminal Device(string id, string type, string deviceType, bool openNow)
        {
            Terminal terminal = new Terminal();
            _open.Add(terminal);
            Server.AddDevice(id, terminal.Port, type, deviceType);
            Server.Sql("INSERT INTO Doors (idDoors, idDevices, doorNumber, name) VALUES (@p0, @p0, -1, 'Portao')", id);
            // DayOfWeek.ToString() gives English names, so on a Monday the columns become
            // openMonday, openGateTimeMonday and closeGateTimeMonday.
            string today = DateTime.Now.DayOfWeek.ToString();
            Server.Sql("INSERT INTO Gates (idGates, idDevices, idDeviceOpen, relayOpen, idDeviceClose, relayClose, openTime, lastOpen, lastClose, open" + today
                + ", openGateTime" + today + ", closeGateTime" + today + ") VALUES (@p0, @p0, @p0, @p1, @p0, @p2, 60, @p3, @p4, @p5, '00:00:00', '23:59:59')",
                id, Parameters.oidRelay1, Parameters.oidRelay2, DateTime.Now.AddMinutes(-10), DateTime.Now.AddHours(-1), openNow);
            return terminal;
        }

        private AdminConsole Start()
        {
            _server = new Server();
            _open.Add(_server);
            AdminConsole console = new AdminConsole(_server.Port);
            _open.Add(console);
            return console;
        }

        /// <summary>
        /// Rows[0] throws if no gate row has the id, so a missing gate fails the test here.
        /// </summary>
        private static DataRow Gate(string id)
        {
            return DataBase.Query("SELECT * FROM Gates WHERE idGates = @p0", id).Rows[0];
        }

        [Fact]
        public void AUhfTagOfAnEmployeeWithAccessOpensTheGate()
        {
            Terminal uhf = Device("uhf", "TCPDeviceConnection", "FINGER_READER_UHF", false);
            AdminConsole first = Start();
            // A second console checks that the movement reaches every connected console, not just
            // the first one.
            AdminConsole second = new AdminConsole(_server.Port);
            _open.Add(second);
            uhf.Send("tag 100100");
            Assert.Equal("relay 1 open 5", uhf.WaitLine("relay"));
            Assert.Equal("Ana Silva", first.Receive<OnlineMoviments_SC>().Name);
            Assert.Equal("Acesso Permitido", second.Receive<OnlineMoviments_SC>().MovimentType);
            Assert.True((DateTime.Now - Convert.ToDateTime(Gate("uhf")["lastOpen"])).TotalSeconds < 10);

            // A tag with no Tags row is still broadcast, with the name DESCONHECIDO, but no relay
            // line follows within 500 ms.
            uhf.Send("tag 999");
            Assert.Equal("DESCONHECIDO", first.Receive<OnlineMoviments_SC>().Name);
            Assert.Null(uhf.WaitLine("relay", 500));
        }

        [Fact]
        public void TheUhfScheduleOpensWithinTheWeeklyHoursAndClosesAfterTheOpenTime()
        {
            Terminal uhf = Device("uhf", "TCPDeviceConnection", "FINGER_READER_UHF", true);
            // A lastOpen a day back lets the first schedule pass open the gate with relay 1.
            Server.Sql("UPDATE Gates SET lastOpen = @p0", DateTime.Now.AddDays(-1));
            Start();
            Assert.True(uhf.WaitConnected());
            uhf.Send("schedule");
            Assert.Equal("relay 1 open 5", uhf.WaitLine("relay"));
            // Clearing today's open flag turns the next schedule pass into a close on relay 2, and
            // the close stamps lastClose later than lastOpen.
            Server.Sql("UPDATE Gates SET open" + DateTime.Now.DayOfWeek + " = 0, lastOpen = @p0", DateTime.Now.AddMinutes(-5));
            uhf.Send("schedule");
            Assert.Equal("relay 2 open 5", uhf.WaitLine("relay"));
            Assert.True(Convert.ToDateTime(Gate("uhf")["lastClose"]) > Convert.ToDateTime(Gate("uhf")["lastOpen"]));
            // With the open flag back on but closeGateTime at 00:00:00, the time is outside
            // today's window, so the pass closes the gate again. The following 500 ms wait checks
            // that no further relay line arrives.
            Server.Sql("UPDATE Gates SET open" + DateTime.Now.DayOfWeek + " = 1, closeGateTime" + DateTime.Now.DayOfWeek + " = '00:00:00', lastOpen = @p0, lastClose = @p1",
                DateTime.Now.AddMinutes(-5), DateTime.Now.AddDays(-1));
            uhf.Send("schedule");
            Assert.Equal("relay 2 open 5", uhf.WaitLine("relay"));
            Assert.Null(uhf.WaitLine("relay", 500));
        }

        [Fact]
        public void TheInbioTimerOpensGatesWithinTheirHoursAndClosesTheOthers()
        {
            Terminal opening = Device("in1", "Inbio160", "INBIO_READER", true);
            Device("in2", "Inbio160", "INBIO_READER", false);
            Start();
            // No message is sent here. The open within 10 s comes from the server's own timer,
            // which also stamps lastClose on the closed gate in2.
            Assert.Equal("relay 1 open 35", opening.WaitLine("relay", 10000));
            Assert.True((DateTime.Now - Convert.ToDateTime(Gate("in1")["lastOpen"])).TotalSeconds < 10);
            Assert.True((DateTime.Now - Convert.ToDateTime(Gate("in2")["lastClose"])).TotalSeconds < 10);
        }

        [Fact]
        public void TicketsAreCleanedAndPosUsersSynchronised()
        {
            Server.Sql("INSERT INTO Cards (idEmployees, number, active) VALUES ('e1', '555000', 1)");
            Server.Sql("INSERT INTO Employees (idEmployees, number, name, enable) VALUES ('e2', 2, 'Saiu', 0)");
            Server.Sql("INSERT INTO VisitorsPrintTickets (idVisitorsPrintTickets, ticketNumber) VALUES ('t1', '5600000000007')");
            Start();
            // Both maintenance calls are invoked directly on the manager rather than waiting for
            // their daily run.
            _server.Manager.CleanDailyVisitorsTickets();
            Assert.Equal(0, DataBase.Query("SELECT * FROM VisitorsPrintTickets").Rows.Count);
            _server.Manager.SyncPOSUsers();
            DataTable pos = DataBase.Query("SELECT * FROM POSUsers");
            // Only one POS user results, and it carries e1's active card number.
            Assert.Equal(1, pos.Rows.Count);
            Assert.Equal("555000", pos.Rows[0]["card"]);
        }

        [Fact]
        public void ReconnectCallsBringBackTheConsolesAndTheTerminals()
        {
            Terminal terminal = Device("zk", "ZKSoftware", "FINGERPRINT_READER_ETH", false);
            Start();
            Assert.True(terminal.WaitNewConnection());
            // After the TCP server restarts, a newly connected console still gets device status
            // and door events.
            _server.Manager.ReconnectTCPServer();
            AdminConsole console = new AdminConsole(_server.Port);
            _open.Add(console);
            console.Command(CommandType.GetStatusDevice, "zk");
            Assert.True(console.Receive<StatusDevice_SC>().Status);
            terminal.Send("door opened 1");
            Assert.NotNull(console.Receive<DoorStatus_SC>());

            _server.Manager.ReconnectDevices();
            Assert.True(terminal.WaitNewConnection());
            // Both ReconnectDevices and destroyAndBuild make the terminal see a new connection,
            // and door events still reach the console that connected before.
            _server.Manager.destroyAndBuild();
            Assert.True(terminal.WaitNewConnection());
            terminal.Send("door closed 1");
            Assert.False(console.Receive<DoorStatus_SC>().Opened);
        }
    }
}
