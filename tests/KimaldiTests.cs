/*
 * Tests for a card controller registered as 'kc' with one entry door, which opens relay 1 and
 * denies on relay 2. The controller is also the parking lot controller, for a lot of capacity 10
 * and occupation 3. The controller terminal exists before the database is built, because AddDevice
 * needs its port, and Start waits until the server connects to it. The tests feed card reads,
 * keypad keys, buttons and input states to the controller. They assert relay and lcd lines,
 * console broadcasts and table contents. Several tests change shared settings and put them back in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Text;
using System.Threading;
using AccessLogic;
using AccessLogic.AccessCore;
using CommandType = TCP_Messages.ClientToServerMessages.CommandType;
using TCP_Messages.ServerToClientMessages;
using Xunit;

namespace Tests
{
    public class KimaldiTests : IDisposable
    {
        private readonly List<IDisposable> _open = new List<IDisposable>();
        /// <summary>
        /// The controller terminal is added to the disposal list first, so Dispose releases it
        /// last.
        /// </summary>
        private readonly Terminal _controller = new Terminal();
        private Server _server;

        public KimaldiTests()
        {
            _open.Add(_controller);
            Server.NewDatabase();
            Server.Sql("INSERT INTO TimeZones VALUES ('in', 'Sempre', 2)");
            Server.Sql("INSERT INTO TimeZonesBlocks VALUES ('in', @p0, '00:00', '23:59:59')", (int)DateTime.Now.DayOfWeek);
            Server.Sql("INSERT INTO Employees (idEmployees, number, name, password) VALUES ('e1', 1, 'Ana Silva', '1234')");
            Server.Sql("INSERT INTO Cards (idEmployees, number, active) VALUES ('e1', '555000', 1)");
            Server.Sql("INSERT INTO Visitors (idVisitors, number, name) VALUES ('v1', 900, 'Visita')");
            Server.Sql("INSERT INTO CardRequisition (idVisitorCardRequisition, idVisitors, cardNumber) VALUES ('r1', 'v1', '777')");
            Server.Sql("INSERT INTO Schedules (idEmployees, idVisitors, idTimeZones) VALUES ('e1', NULL, 'in'), (NULL, 'v1', 'in')");
            // The extra column assignment marks this device as the parking lot controller.
            Server.AddDevice("kc", _controller.Port, "ControlCardKimaldi", "KIMALDI_CONTROLLER_CARD", "isParkingLotControler = 1");
            Server.Sql("INSERT INTO Doors (idDoors, idDevices, doorNumber, name, relayNumber, relayDenyNumber, doorMovimentType) VALUES ('d1', 'kc', 1, 'Entrada', 1, 2, @p0)",
                Parameters.oidDoorMovimentTypeEntry);
            // Capacity 10 and occupation 3: the panel test expects 10 - 3 = 7 free places, and one
            // entry in the parking test raises occupation to 4.
            Server.Sql("INSERT INTO ParkingLots VALUES ('lot1', 'Parque', 'kc', 10, 3)");
        }

        public void Dispose()
        {
            _open.Reverse();
            _open.ForEach(item => item.Dispose());
        }

        private AdminConsole Start()
        {
            _server = new Server();
            _open.Add(_server);
            // Waiting for the controller connection before creating the console keeps early sends
            // from being lost.
            Assert.True(_controller.WaitConnected());
            AdminConsole console = new AdminConsole(_server.Port);
            _open.Add(console);
            return console;
        }

        /// <summary>
        /// Listener terminals stand in for printers and panels that the server connects to, at
        /// their own ports.
        /// </summary>
        private Terminal Listener()
        {
            Terminal terminal = new Terminal();
            _open.Add(terminal);
            return terminal;
        }

        [Fact]
        public void CardsOfEmployeesAndVisitorRequisitionsAreDecidedLikeVerifies()
        {
            // timeBetweenMovs set to 0 removes the minimum gap between repeated movements, so each
            // read here is decided on its own.
            Server.Sql("INSERT INTO Parameters VALUES ('timeBetweenMovs', '0')");
            AdminConsole console = Start();
            _controller.Send("card 555000 1");
            Assert.Equal("relay 1 open 5", _controller.WaitLine("relay"));
            Assert.Equal("Ana Silva", console.Receive<OnlineMoviments_SC>().Name);
            // 777 is not a card but visitor v1's card requisition number, and it is granted on the
            // same relay as an employee card.
            _controller.Send("card 777 1");
            Assert.Equal("relay 1 open 5", _controller.WaitLine("relay"));
            Assert.Equal("Visita", console.Receive<OnlineMoviments_SC>().Name);
            Thread.Sleep(1100);
            // Over a second later the same requisition card yields no Visita movement within 1000
            // ms, even with timeBetweenMovs at 0.
            _controller.Send("card 777 1");
            Assert.Null(console.Receive<OnlineMoviments_SC>(message => message.Name == "Visita", 1000));
            // An unknown card opens the deny relay 2 for 1 and is broadcast as Anónimo.
            _controller.Send("card 123 1");
            Assert.Equal("relay 2 open 1", _controller.WaitLine("relay"));
            Assert.Equal("Anónimo", console.Receive<OnlineMoviments_SC>().Name);
        }

        [Theory]
        [InlineData("ControlCardKimaldi")]
        [InlineData("ControlCardKimaldiKeyboard")]
        public void FingerprintAndCodeAsksForThePassword(string type)
        {
            // Both device types are run with the keyboard deviceType and fingerprint-plus-password
            // authentication, so a card read leads to a password prompt.
            Server.Sql("UPDATE Devices SET type = @p0, deviceType = 'ControlCardKimaldiKeyboard', autenticationType = 'FingerprintPass'", type);
            Start();
            _controller.Send("key Cancel");
            _controller.Send("card 555000 1");
            Assert.Equal("lcd Introduza Password: ", _controller.WaitLine("lcd Introduza"));
        }

        [Fact]
        public void DailyTicketsFollowTheQualenoRules()
        {
            // VerifyQualeno is a shared setting, so the finally block clears it even if an
            // assertion fails.
            Server.Setting("VerifyQualeno", "true");
            try
            {
                // The ticket was printed today on this device for visitor v1, which makes it valid
                // for a first entry.
                Server.Sql("INSERT INTO VisitorsPrintTickets (idVisitorsPrintTickets, ticketNumber, idDevices, idVisitors, datePrint) VALUES ('t1', '5600000000007', 'kc', 'v1', @p0)", DateTime.Now);
                Start();
                _controller.Send("card 5600000000007 1");
                Assert.Equal("relay 1 open 5", _controller.WaitLine("relay"));
                _controller.Send("card 5600000000007 1");
                // The second read gives no relay or console event to wait on, so a fixed sleep
                // gives the server time to write the ticket flag and the denied movement.
                Thread.Sleep(1000);
                Assert.Equal(true, DataBase.Query("SELECT alreadyEnter FROM VisitorsPrintTickets").Rows[0][0]);
                DataTable movs = DataBase.Query("SELECT movimentType, info FROM Moviments WHERE idVisitors = 'v1' ORDER BY rowid");
                Assert.Equal(Parameters.oidMovimentsTypeAccessGranted, movs.Rows[0]["movimentType"]);
                Assert.Equal("Acesso negado, entrada já realizada", movs.Rows[1]["info"]);
            }
            finally
            {
                Server.Setting("VerifyQualeno", null);
            }
        }

        [Fact]
        public void TheTicketWebServiceDecidesWithValidateExternal()
        {
            // A local HTTP listener plays the ticket web service and answers "true" only when the
            // number query value is 1001.
            int port = Server.FreePort();
            HttpListener service = new HttpListener();
            service.Prefixes.Add("http://127.0.0.1:" + port + "/");
            service.Start();
            // The background thread cannot keep the test process alive, and the empty catch
            // absorbs the exception GetContext throws once Stop is called in finally.
            new Thread(() =>
            {
                try
                {
                    while (service.IsListening)
                    {
                        HttpListenerContext context = service.GetContext();
                        byte[] answer = Encoding.ASCII.GetBytes(context.Request.QueryString["number"] == "1001" ? "true" : "false");
                        context.Response.OutputStream.Write(answer, 0, answer.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            Server.Setting("validateExternal", "true");
            // The URL ends in "number=", so the card number is appended to it as the query value
            // the listener reads.
            Server.Setting("ticketWebServiceUrl", "http://127.0.0.1:" + port + "/ticket?number=");
            try
            {
                AdminConsole console = Start();
                _controller.Send("card 1001 1");
                Assert.Equal("relay 1 open 5", _controller.WaitLine("relay"));
                Assert.Equal("1001", console.Receive<OnlineMoviments_SC>().Number);
                // The service answers "false" for 1002, so the deny relay fires even though the
                // number is in no table.
                _controller.Send("card 1002 1");
                Assert.Equal("relay 2 open 1", _controller.WaitLine("relay"));
            }
            finally
            {
                Server.Setting("validateExternal", null);
                service.Stop();
            }
        }

        [Theory]
        [InlineData("ControlCardKimaldi")]
        [InlineData("ControlCardKimaldiKeyboard")]
        public void AKeyboardReaderChecksNumberAndPassword(string type)
        {
            // With User_Password authentication the keypad collects an employee number and then a
            // password.
            Server.Sql("UPDATE Devices SET type = @p0, deviceType = 'ControlCardKimaldiKeyboard', autenticationType = 'User_Password'", type);
            Start();
            _controller.Send("key Enter");
            Assert.Equal("lcd Introduza o numero:", _controller.WaitLine("lcd Introduza"));
            // Number 1, Enter, password 1234, Enter matches e1's stored password and opens relay
            // 1.
            foreach (string key in new[] { "1", "Enter", "1", "2", "3", "4", "Enter" })
            {
                _controller.Send("key " + key);
            }
            Assert.Equal("relay 1 open 5", _controller.WaitLine("relay"));
            // Number 1 with password 99 does not match, so the deny relay fires.
            foreach (string key in new[] { "1", "Enter", "9", "9", "Enter" })
            {
                _controller.Send("key " + key);
            }
            Assert.Equal("relay 2 open 1", _controller.WaitLine("relay"));
            // A started entry followed by Cancel brings the number prompt back.
            _controller.Send("key 5");
            _controller.Send("key Cancel");
            Assert.Equal("lcd Introduza o numero:", _controller.WaitLine("lcd Introduza o"));
        }

        [Fact]
        public void ButtonsPrintNumberedTicketsAndRaiseTheEmergencyAlert()
        {
            Terminal printer1 = Listener();
            Terminal printer2 = Listener();
            // The two listener addresses fill the two printer columns. Button 1 prints on the
            // first and button 10 on the second.
            Server.Sql("INSERT INTO DevicesTickets VALUES ('kc', 'thermal', @p0, @p1, '', 'ticket.txt')", "127.0.0.1:" + printer1.Port, "127.0.0.1:" + printer2.Port);
            Start();
            // Each press prints the next ticket number: 5600000000007, then 5600000000014, then
            // 5600000000021.
            _controller.Send("button 1");
            Assert.Equal("ticket 5600000000007", printer1.WaitLine("ticket"));
            _controller.Send("button 1");
            Assert.Equal("ticket 5600000000014", printer1.WaitLine("ticket"));
            _controller.Send("button 10");
            Assert.Equal("ticket 5600000000021", printer2.WaitLine("ticket"));
            // Button 1000 prints nothing. It records an emergency key alert for the device, which
            // the last assertion reads.
            _controller.Send("button 1000");
            Thread.Sleep(1000);
            // Only the three printed tickets create VisitorsPrintTickets rows and ticket visitors,
            // and the last-number table holds the third number.
            Assert.Equal(3, DataBase.Query("SELECT * FROM VisitorsPrintTickets").Rows.Count);
            Assert.Equal(3, DataBase.Query("SELECT * FROM Visitors WHERE name LIKE '560%' AND isTicket = 1").Rows.Count);
            Assert.Equal("5600000000021", DataBase.Query("SELECT ticketNumber FROM VisitorsPrintTicketsLastNumber").Rows[0][0]);
            Assert.Contains("chave de emergência", DataBase.Query("SELECT message FROM DevicesAlerts WHERE idDevices = 'kc'").Rows[0][0].ToString());
        }

        [Fact]
        public void ParkingSensorsCountEntriesAndExits()
        {
            AdminConsole console = Start();
            // This order of input states counts as one entry and raises occupation from 3 to 4.
            // The reverse order at the next loop counts one exit, back to 3.
            foreach (string inputs in new[] { "1 0 0 0", "1 1 0 0", "0 1 0 0", "0 0 0 0" })
            {
                _controller.Send("inputs " + inputs);
            }
            ParkingLotCount_SC entry = console.Receive<ParkingLotCount_SC>();
            Assert.Equal(4, entry.ActualOcupation);
            foreach (string inputs in new[] { "0 1 0 0", "1 1 0 0", "1 0 0 0", "0 0 0 0" })
            {
                _controller.Send("inputs " + inputs);
            }
            Assert.Equal(3, console.Receive<ParkingLotCount_SC>().ActualOcupation);
            // The occupation column is read back as a long, so the expected value is 3L.
            Assert.Equal(3L, DataBase.Query("SELECT actualOcupation FROM ParkingLots").Rows[0][0]);
        }

        [Fact]
        public void SireneAndEmergencyDoorActOnTheirSensors()
        {
            // Relay 4 for the sirene and sensor 2 are reset to null for this test, and
            // timeStopPlaying is set to 200.
            Server.Setting("emergencyDoorIdDevice", "kc");
            Server.Setting("sireneRelay", null);
            Server.Setting("sensorPlaySirene", null);
            Server.Setting("timeStopPlaying", "200");
            // A memory appender captures log events so the failed sound playback can be checked.
            log4net.Appender.MemoryAppender log = new log4net.Appender.MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(log);
            try
            {
                AdminConsole console = Start();
                // This input state switches relay 4 on and reports the door as closed.
                _controller.Send("inputs 0 1 0 1");
                Assert.Equal("relay 4 on", _controller.WaitLine("relay 4"));
                Assert.False(console.Receive<DoorStatus_SC>().Opened);
                // Changing to this state gives no relay 4 line within one second.
                _controller.Send("inputs 0 1 1 0");
                Assert.Null(_controller.WaitLine("relay 4", 1000));
                // This state is reported as the emergency door of device kc being open.
                _controller.Send("inputs 0 0 1 0");
                DoorStatus_SC emergency = console.Receive<DoorStatus_SC>();
                Assert.Equal("kc", emergency.IdDoor);
                Assert.True(emergency.Opened);
                console.Command(CommandType.GetStatusDevice, "kc");
                Assert.True(console.Receive<StatusDevice_SC>().Status);
                // Relay 4 is switched off within 8 s, and the log shows the sound file could not
                // be played.
                Assert.Equal("relay 4 off", _controller.WaitLine("relay 4", 8000));
                Assert.Contains(log.GetEvents(), logged => logged.RenderedMessage == "Cannot play sound emergency.wav");
                // With useActivateRelaySirene on, the same sensor state pulses relay 4 open for 30
                // instead of switching it on.
                Server.Setting("useActivateRelaySirene", "true");
                _controller.Send("inputs 0 1 0 1");
                Assert.Equal("relay 4 open 30", _controller.WaitLine("relay 4"));
            }
            finally
            {
                // Resetting log4net detaches the memory appender. The settings get their values
                // back, with sireneRelay at 4 and sensorPlaySirene at 2.
                log4net.LogManager.GetRepository().ResetConfiguration();
                Server.Setting("emergencyDoorIdDevice", null);
                Server.Setting("sireneRelay", "4");
                Server.Setting("sensorPlaySirene", "2");
                Server.Setting("timeStopPlaying", null);
                Server.Setting("useActivateRelaySirene", null);
            }
        }

        [Fact]
        public void PanelsShowFullOrTheFreeCountWhenTheyConnect()
        {
            Terminal full = Listener();
            Terminal free = Listener();
            // Lot2 has capacity 5 and occupation 5, so it is full, while lot1 has 10 - 3 = 7 free.
            Server.Sql("INSERT INTO ParkingLots VALUES ('lot2', 'Cheio', 'kc', 5, 5)");
            Server.Sql("INSERT INTO Panels VALUES ('p1', '127.0.0.1', @p0), ('p2', '127.0.0.1', @p1)", full.Port, free.Port);
            // Panel p1 shows lot2 and panel p2 shows lot1, each with both a Full and a Free text.
            Server.Sql("INSERT INTO ParkingLotsPanels VALUES ('lot2', 'kc', 'p1', 'Full', 'COMPLETO', 3), ('lot2', 'kc', 'p1', 'Free', 'LIVRES', 3),"
                + " ('lot1', 'kc', 'p2', 'Full', 'COMPLETO', 3), ('lot1', 'kc', 'p2', 'Free', 'LIVRES', 3)");
            Start();
            // Both panels are written on connect: the full lot shows COMPLETO and the other shows
            // LIVRES with its free count.
            Assert.Equal("COMPLETO", full.WaitLine("COMPLETO"));
            Assert.Equal("LIVRES 7", free.WaitLine("LIVRES"));
        }
    }
}
