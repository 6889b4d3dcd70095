/*
 * Tests for live access decisions on a device 'zk' with one entry door, which opens relay 1 and
 * denies on relay 2. The seed data gives one employee or visitor per access rule. StartWith must
 * be called after any extra rows, because it registers the device and door and only then starts
 * the server and waits for the terminal. The tests send verify, log or tag lines and check relays,
 * console broadcasts and the Moviments table. Moviments leaves out the seeded movement m0. The
 * last test also calls manager and device methods directly, one of them a non-public method
 * reached through reflection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using AccessLogic;
using AccessLogic.AccessCore;
using TCP_Messages.ServerToClientMessages;
using Xunit;

namespace Tests
{
    public class LiveAccessTests : IDisposable
    {
        private readonly List<IDisposable> _open = new List<IDisposable>();
        private Server _server;

        public LiveAccessTests()
        {
            Server.NewDatabase();
            int today = (int)DateTime.Now.DayOfWeek;
            Server.Sql("INSERT INTO TimeZones VALUES ('in', 'Hoje', 2), ('out', 'Amanha', 3)");
            // 'in' covers all of today and 'out' all of tomorrow; (today + 1) % 7 wraps Saturday
            // (6) to Sunday (0).
            Server.Sql("INSERT INTO TimeZonesBlocks VALUES ('in', @p0, '00:00', '23:59:59'), ('out', @p1, '00:00', '23:59:59')", today, (today + 1) % 7);
            // Each employee from e2 on breaks one rule: no access, disabled, scheduled only
            // tomorrow, absences, anti-passback, and a holiday case. The theory below maps them to
            // their denial reasons.
            Server.Sql("INSERT INTO Employees (idEmployees, number, name, hasAccess, enable, antiPassback, idGroups) VALUES"
                + " ('e1', 1, 'Ana Silva', 1, 1, 0, ''), ('e2', 2, 'Sem Acesso', 0, 1, 0, ''), ('e3', 3, 'Inativo', 1, 0, 0, ''),"
                + " ('e4', 4, 'Fora Horario', 1, 1, 0, ''), ('e5', 5, 'Ferias', 1, 1, 0, ''), ('e6', 6, 'Ausente', 1, 1, 0, ''),"
                + " ('e7', 7, 'Dentro', 1, 1, 1, '4a4ba34f-3395-4544-843c-db227dd9c1fb'), ('e8', 8, 'Feriado', 1, 1, 0, '')");
            Server.Sql("INSERT INTO Schedules (idEmployees, idTimeZones) VALUES ('e1', 'in'), ('e2', 'in'), ('e3', 'in'), ('e4', 'out'), ('e5', 'in'), ('e6', 'in'), ('e7', 'in'), ('e8', 'in')");
            // Both absences cover today. The one with flag 1 is reported as holidays (férias) and
            // the one with flag 0 as an absence.
            Server.Sql("INSERT INTO EmployeesAbsences VALUES ('e5', date('now', 'localtime'), date('now', 'localtime'), 1), ('e6', date('now', 'localtime'), date('now', 'localtime'), 0)");
            // e7 has anti-passback on and an entry five minutes ago, so another entry is denied.
            Server.Sql("INSERT INTO Moviments (idMoviments, idEmployees, date, movimentType, direction) VALUES ('m0', 'e7', @p0, @p1, @p2)",
                DateTime.Now.AddMinutes(-5), Parameters.oidMovimentsTypeAccessGranted, Parameters.oidMovimentsDirectionEntry);
            // v1 may enter, v2 has access switched off, and v3 is scheduled only for tomorrow.
            Server.Sql("INSERT INTO Visitors (idVisitors, number, name, allowAccess) VALUES ('v1', 900, 'Visita', 1), ('v2', 901, 'Sem Acesso', 0), ('v3', 902, 'Fora', 1)");
            Server.Sql("INSERT INTO Schedules (idVisitors, idTimeZones) VALUES ('v1', 'in'), ('v2', 'in'), ('v3', 'out')");
            Server.Sql("INSERT INTO Cards (idEmployees, number, active) VALUES ('e1', '555000', 1)");
        }

        public void Dispose()
        {
            _open.Reverse();
            _open.ForEach(item => item.Dispose());
        }

        /// <summary>
        /// The optional text is passed to AddDevice as extra device settings, such as
        /// processMoviments = 0.
        /// </summary>
        private Terminal StartWith(string type, string deviceType, string more = "")
        {
            Terminal terminal = new Terminal();
            _open.Add(terminal);
            Server.AddDevice("zk", terminal.Port, type, deviceType, more);
            Server.Sql("INSERT INTO Doors (idDoors, idDevices, doorNumber, name, relayNumber, relayDenyNumber, doorMovimentType) VALUES ('d1', 'zk', 1, 'Entrada', 1, 2, @p0)",
                Parameters.oidDoorMovimentTypeEntry);
            _server = new Server();
            _open.Add(_server);
            Assert.True(terminal.WaitConnected());
            return terminal;
        }

        private AdminConsole Console()
        {
            AdminConsole console = new AdminConsole(_server.Port);
            _open.Add(console);
            return console;
        }

        private static DataTable Moviments(string column, string id)
        {
            // The column name is concatenated into the SQL, so only fixed column names are passed
            // in. Ordering by date makes Rows[0] the earliest movement.
            return DataBase.Query("SELECT * FROM Moviments WHERE " + column + " = @p0 AND idMoviments <> 'm0' ORDER BY date", id);
        }

        [Fact]
        public void AnEmployeeWithinScheduleIsGrantedRecordedAndBroadcast()
        {
            Terminal terminal = StartWith("ZKSoftware", "");
            AdminConsole first = Console();
            AdminConsole second = Console();
            terminal.Send("verify 1 1 1");
            Assert.Equal("relay 1 open 5", terminal.WaitLine("relay"));
            // After the relay opens, the lcd line is sent with empty text.
            Assert.Equal("lcd ", terminal.WaitLine("lcd"));
            foreach (AdminConsole console in new[] { first, second })
            {
                OnlineMoviments_SC message = console.Receive<OnlineMoviments_SC>();
                Assert.Equal("Ana Silva", message.Name);
                Assert.Equal("Acesso Permitido", message.MovimentType);
                Assert.Equal("Entrada", message.DoorName);
            }
            DataTable movs = Moviments("idEmployees", "e1");
            Assert.Equal(Parameters.oidMovimentsTypeAccessGranted, movs.Rows[0]["movimentType"]);
            Assert.Equal(1, DataBase.Query("SELECT * FROM MovimentsLogs WHERE idEmployees = 'e1'").Rows.Count);

            // An immediate second verify is broadcast with a null name and records no second
            // movement, because timeBetweenMovs is not zeroed here.
            terminal.Send("verify 1 1 1");
            Assert.NotNull(first.Receive<OnlineMoviments_SC>(m => m.Name == null));
            Assert.Equal(1, Moviments("idEmployees", "e1").Rows.Count);
        }

        [Theory]
        [InlineData(2, "sem privilégios")]
        [InlineData(3, "inativo")]
        [InlineData(4, "fora do horário")]
        [InlineData(5, "férias")]
        [InlineData(6, "ausência")]
        [InlineData(7, "anti-passback")]
        [InlineData(8, "feriado")]
        [InlineData(99, "desconhecido")]
        public void EachRuleDeniesTheEmployee(int number, string reason)
        {
            // Today becomes a holiday for every case. AllowAccessOnHolidays is set except for
            // number 8, so only that case is denied for the holiday and the others reach their own
            // rule.
            Server.Sql("INSERT INTO Holidays VALUES (date('now', 'localtime'), 'Feriado')");
            Server.Sql("INSERT INTO Schedules (idEmployees, idTimeZones) VALUES ('e1', 'in')");
            if (number != 8)
            {
                Server.Sql("INSERT INTO Parameters VALUES ('AllowAccessOnHolidays', '1')");
            }
            Terminal terminal = StartWith("ZKSoftware", "");
            AdminConsole console = Console();
            terminal.Send("verify " + number + " 1 1");
            Assert.NotNull(terminal.WaitLine("lcd Acesso Negado"));
            Assert.Equal("relay 2 open 1", terminal.WaitLine("relay"));
            OnlineMoviments_SC message = console.Receive<OnlineMoviments_SC>();
            Assert.Equal("Acesso Negado", message.MovimentType);
            Assert.Contains(reason, message.Info);
            // Number 99 matches no one, so the movement has no employee id and is found by its
            // info text.
            if (number == 99)
            {
                Assert.Equal("Anónimo", message.Name);
                Assert.Equal(Parameters.oidMovimentsTypeAccessDenied, Moviments("info", message.Info).Rows[0]["movimentType"]);
                return;
            }
            DataTable movs = Moviments("idEmployees", "e" + number);
            Assert.Equal(Parameters.oidMovimentsTypeAccessDenied, movs.Rows[0]["movimentType"]);
        }

        [Theory]
        [InlineData(900, true, "Acesso permitido")]
        [InlineData(901, false, "visitante sem acesso")]
        [InlineData(902, false, "fora do horário")]
        public void VisitorsAreGrantedOrDeniedByTheRules(int number, bool granted, string reason)
        {
            Terminal terminal = StartWith("ZKSoftware", "");
            AdminConsole console = Console();
            terminal.Send("verify " + number + " 1 1");
            Assert.Equal(granted ? "relay 1 open 5" : "relay 2 open 1", terminal.WaitLine("relay"));
            OnlineMoviments_SC message = console.Receive<OnlineMoviments_SC>();
            Assert.Contains(reason, message.Info);
            // number - 899 maps 900, 901 and 902 to v1, v2 and v3, and each read records exactly
            // one movement.
            Assert.Equal(1, Moviments("idVisitors", "v" + (number - 899)).Rows.Count);
        }

        [Fact]
        public void AnAnvizTerminalThatDoesNotProcessMovimentsLogsTheVisitor()
        {
            // Even with movement processing off, the console gets the visitor's name and
            // MovimentsLogs records v1.
            Terminal terminal = StartWith("ANVIZ_COMMON", "", "processMoviments = 0");
            AdminConsole console = Console();
            terminal.Send("verify 900 1 1");
            Assert.Equal("Visita", console.Receive<OnlineMoviments_SC>().Name);
            Assert.Equal("v1", DataBase.Query("SELECT idVisitors FROM MovimentsLogs").Rows[0][0]);
        }

        [Fact]
        public void SupremaLogsRecordEntriesAndExitsOutsideTheDuplicateWindow()
        {
            Server.Sql("INSERT INTO Parameters VALUES ('timeBetweenMovs', '0')");
            Terminal terminal = StartWith("BIOSTATION_2", "BIOSTATION_2");
            AdminConsole console = Console();
            // A 0 in the second field gives an entry and a 1 gives an exit; e1's two movements are
            // stored as work entry and work exit.
            terminal.Send("log 1 0 1");
            OnlineMoviments_SC entry = console.Receive<OnlineMoviments_SC>();
            Assert.Equal("Ana Silva", entry.Name);
            Assert.Equal("Entrada", entry.MovimentType);
            Thread.Sleep(1100);
            terminal.Send("log 1 1 1");
            Assert.Equal("Saída", console.Receive<OnlineMoviments_SC>().MovimentType);
            terminal.Send("log 900 0 1");
            Assert.NotNull(console.Receive<OnlineMoviments_SC>(m => m.Number == "900"));
            // This log line for the out-of-schedule visitor is broadcast and stored as denied.
            terminal.Send("log 902 0 109");
            Assert.Equal("Acesso Negado", console.Receive<OnlineMoviments_SC>(m => m.Number == "902").MovimentType);
            Assert.Equal(Parameters.oidMovimentsTypeAccessDenied, Moviments("idVisitors", "v3").Rows[0]["movimentType"]);
            Assert.Equal(new[] { Parameters.oidMovimentsTypeEntryWork, Parameters.oidMovimentsTypeExitWork },
                Moviments("idEmployees", "e1").Rows.Cast<DataRow>().Select(r => r["movimentType"].ToString()));
            Assert.Equal(1, Moviments("idVisitors", "v1").Rows.Count);
        }

        [Fact]
        public void ADesktopReaderTagIsProcessedAndReleasedAfterTheStandBy()
        {
            Terminal terminal = StartWith("TCPDeviceConnection", "READER_DESKTOP");
            AdminConsole console = Console();
            terminal.Send("tag 555000");
            Assert.Equal("Ana Silva", console.Receive<OnlineMoviments_SC>().Name);
            // A repeated tag within the stand-by time yields no broadcast within 700 ms.
            terminal.Send("tag 555000");
            Assert.Null(console.Receive<OnlineMoviments_SC>(null, 700));
            Thread.Sleep(1500);
            // tagReadingStandBy is cleared for the rest of the test and put back to 1 in finally.
            Server.Setting("tagReadingStandBy", null);
            try
            {
                terminal.Send("tag 555000");
                Assert.NotNull(console.Receive<OnlineMoviments_SC>());
                // Even without the setting, a second read 300 ms after the first is ignored.
                Thread.Sleep(300);
                terminal.Send("tag 555000");
                Assert.Null(console.Receive<OnlineMoviments_SC>(null, 700));
            }
            finally
            {
                Server.Setting("tagReadingStandBy", "1");
            }
        }

        [Fact]
        public void DailyTasksImportNewMovimentsOnceAndResetTheAntiPassback()
        {
            Server.Sql("INSERT INTO Parameters VALUES ('timeBetweenMovs', '0')");
            Terminal terminal = StartWith("ZKSoftware", "");
            terminal.Send("verify 1 1 1");
            Assert.NotNull(terminal.WaitLine("relay"));
            Server.Sql("DELETE FROM Moviments WHERE idEmployees = 'e1'");
            // The offline movements are fed to NewMoviment twice, and only one movement remains
            // afterwards, so a repeated import adds nothing.
            for (int day = 0; day < 2; day++)
            {
                foreach (DataRow row in _server.Devices.GetMovimentsOffLineDevice("zk").Rows)
                {
                    _server.Manager.NewMoviment("zk", Convert.ToInt32(row["dwVerifyMode"]), Convert.ToDateTime(row["dwDate"]), Convert.ToInt32(row["dwEnrollNumber"]),
                        0, true, 1, -1, -1, "0");
                }
            }
            Assert.Equal(1, Moviments("idEmployees", "e1").Rows.Count);
            Assert.Equal(true, DataBase.Query("SELECT imported FROM MovimentsFromDevice").Rows[0]["imported"]);
            Thread.Sleep(1100);
            terminal.Send("verify 1 1 1");
            Assert.NotNull(terminal.WaitLine("relay"));
            Server.Sql("DELETE FROM Moviments WHERE idEmployees = 'e1'");
            // The non-public DownloadDeviceAttLogs runs under en-US culture, and the thread's
            // culture is restored afterwards.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            typeof(AccessTrackControlManager.AccessControlManager).GetMethod("DownloadDeviceAttLogs", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_server.Manager, null);
            Thread.CurrentThread.CurrentCulture = culture;
            // The downloaded movement for e1 is stored with doorID 1.
            Assert.Equal(1L, Moviments("idEmployees", "e1").Rows[0]["doorID"]);

            // e7 is denied on relay 2 by anti-passback. ResetAntiPassBack then adds a movement
            // with info "Movimento reset", and after a second's wait e7 is granted.
            terminal.Send("verify 7 1 1");
            Assert.Equal("relay 2 open 1", terminal.WaitLine("relay"));
            Assert.True(_server.Devices.ResetAntiPassBack());
            Assert.Equal("Movimento reset", Moviments("idEmployees", "e7").Rows[1]["info"]);
            Thread.Sleep(1100);
            terminal.Send("verify 7 1 1");
            Assert.Equal("relay 1 open 5", terminal.WaitLine("relay"));
        }
    }
}
