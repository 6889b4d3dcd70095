/*
 * Integration tests of the user, schedule and timezone commands. Each test starts from a new
 * database seeded with three devices, two employees, cards, a fingerprint, a visitor, two
 * timezones with blocks and one schedule. It starts a Server whose device connections reach three
 * Terminal listeners and drives that server through an AdminConsole. Results are checked in three
 * places: the reply messages, the user and timezone tables the DeviceConnection objects hold, and
 * database rows. xUnit builds a new instance, and so a new database, for each test and disposes it
 * afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AccessLogic.AccessCore;
using AccessLogic.AccessEntities;
using DeviceConnections;
using TCP_Messages.ClientToServerMessages;
using CommandType = TCP_Messages.ClientToServerMessages.CommandType;
using TCP_Messages.ServerToClientMessages;
using Xunit;

namespace Tests
{
    public class UsersTests : IDisposable
    {
        private readonly Terminal _terminal = new Terminal();
        private readonly Terminal _other = new Terminal();
        private readonly Terminal _face = new Terminal();
        private readonly Server _server;
        private readonly AdminConsole _console;

        public UsersTests()
        {
            Server.NewDatabase();
            // Both "zk" rows are marked as timezone devices; only "zk" also has getFingerPrints
            // set, and "face" gets another type.
            Server.AddDevice("zk", _terminal.Port, more: "isTimeZoneDevice = 1, getFingerPrints = 1");
            Server.AddDevice("zk2", _other.Port, more: "isTimeZoneDevice = 1");
            Server.AddDevice("face", _face.Port, "WexFacial");
            Server.Sql("INSERT INTO Employees (idEmployees, number, name, devicename, password, privilege) VALUES ('e1', 1, 'Ana Silva', 'Ana', '1234', 0), ('e2', 2, 'Rui Costa', 'Rui', '', 0)");
            // The first employee has two cards: the inactive 111 and the active 555000, which the
            // send test expects on the terminal.
            Server.Sql("INSERT INTO Cards (idEmployees, number, customID, active) VALUES ('e1', '111', 3, 0), ('e1', '555000', 7, 1)");
            Server.Sql("INSERT INTO FingerPrints (idEmployees, fingerIndex, template, password) VALUES ('e1', 6, 'AQID', '0')");
            Server.Sql("INSERT INTO Visitors (idVisitors, number, name, password) VALUES ('v1', 900, 'Visitante Um', '11')");
            // The third column is the timezone number used on the terminals: the asserts expect
            // tz1 to appear as 3 and tz2 as 4.
            Server.Sql("INSERT INTO TimeZones VALUES ('tz1', 'Geral', 3), ('tz2', 'Manha', 4)");
            // tz1 has blocks for days 1 and 2, and the second ends at 12:00, which the timezone
            // test reads back as Tuesday; tz2 has one block for day 1.
            Server.Sql("INSERT INTO TimeZonesBlocks VALUES ('tz1', 1, '08:00', '18:00'), ('tz1', 2, '08:00', '12:00'), ('tz2', 1, '06:00', '09:00')");
            // Only the second employee has a schedule, so that employee is expected to reach
            // terminals with timezone 4.
            Server.Sql("INSERT INTO Schedules (idEmployees, idTimeZones) VALUES ('e2', 'tz2')");
            _server = new Server();
            // The console opens only after all three terminals are connected, so its handshake
            // comes after the start-up connections.
            Assert.True(_terminal.WaitConnected() && _other.WaitConnected() && _face.WaitConnected());
            _console = new AdminConsole(_server.Port);
        }

        /// <summary>
        /// The console and server are disposed before the terminals they connect to.
        /// </summary>
        public void Dispose()
        {
            _console.Dispose();
            _server.Dispose();
            _terminal.Dispose();
            _other.Dispose();
            _face.Dispose();
        }

        private DeviceConnection Device(string id)
        {
            return (DeviceConnection)_server.Track.Devs.AllDevices[id];
        }

        /// <summary>
        /// Builds the table a send-users message carries, with one row per enroll number, and reads
        /// the replies up to the item flagged EndOfList.
        /// </summary>
        private List<UserSavedInTerminal_SC> SendUsers(params int[] numbers)
        {
            DataTable users = new DataTable();
            foreach (string column in new[] { "deviceId", "enrollNumber", "hasPassword", "hasCard", "hasFingerPrint", "hasFace", "hasAccess", "previlege", "doorsInBio" })
            {
                users.Columns.Add(column);
            }
            foreach (int number in numbers)
            {
                // Values follow the column order above: every row targets "zk" with password,
                // card, fingerprint and access set, and 900, the visitor's number, gets a
                // different previlege value.
                users.Rows.Add("zk", number, true, true, true, false, true, number == 900 ? 99 : 0, 0);
            }
            _console.SendBytes(new SendUsersMessage_CS(users).GetByteListFromObject());
            return _console.ReceiveUntil<UserSavedInTerminal_SC>(m => m.EndOfList);
        }

        [Fact]
        public void SendUsersWritesEmployeesAndVisitorsWithTheirCardAndFingerprint()
        {
            // Answers come in request order: 77 matches no employee or visitor and is not saved,
            // and a final item with enroll number 0 closes the list.
            List<UserSavedInTerminal_SC> answers = SendUsers(1, 77, 2, 900);
            Assert.Equal(new[] { "1:True", "77:False", "2:True", "900:True", "0:True" }, answers.Select(a => a.EnrollNumber + ":" + a.Saved));
            Assert.True(answers.Last().EndOfList);

            DeviceConnection.DeviceUser ana = Device("zk").Users[1];
            Assert.Equal("Ana", ana.Name);
            Assert.Equal("555000", ana.Card);
            Assert.Equal("AQID", ana.Fingers[6]);
            // The visitor is expected on the terminal under a fixed name, not the name stored in
            // the database.
            Assert.Equal("Visitant", Device("zk").Users[900].Name);
            Assert.Equal(new[] { 4 }, Device("zk").Users[2].TimeZones.Cast<int>());
            // Employees and visitors are linked to the device in separate tables: two employee
            // rows and one visitor row.
            Assert.Equal(2, DataBase.Query("SELECT * FROM UsersDevices WHERE idDevices = 'zk'").Rows.Count);
            Assert.Equal(1, DataBase.Query("SELECT * FROM VisitorsDevices WHERE idDevices = 'zk'").Rows.Count);
        }

        [Fact]
        public void GetUsersOnTerminalReturnsTheUsersAndQueuesUnknownOnesWithFcp()
        {
            SendUsers(1, 900);
            // Puts user 50 directly on the terminal; no employee or visitor has that number.
            Device("zk").SetUserInfo(50, "", "", 0, true, "0", true, "");
            _console.Command(CommandType.GetUsersOnTerminal, "zk;0");
            List<UsersOnTerminal_SC> users = _console.ReceiveUntil<UsersOnTerminal_SC>(u => u.EndOfList);
            Assert.Equal(new[] { "1:Ana", "50:", "900:Visitant" }, users.Select(u => u.EnrollNumber + ":" + u.Name));
            Assert.Equal("555000", users[0].Card);
            Assert.Equal(1, users[0].Fingers.Rows.Count);

            // With FCP on, the unknown user is expected to be left out of the reply and queued in
            // EmployeesToDelete.
            Server.Setting("FCP", "true");
            try
            {
                _console.Command(CommandType.GetUsersOnTerminal, "zk;0");
                // Waits only up to 900, the last known user, and expects 50 to be missing.
                Assert.Equal(new[] { 1, 900 }, _console.ReceiveUntil<UsersOnTerminal_SC>(u => u.EnrollNumber == 900).Select(u => u.EnrollNumber));
                // The number column comes back as a 64-bit integer, so the expected value must be
                // a long for Equal to match.
                Assert.Equal(50L, DataBase.Query("SELECT number FROM EmployeesToDelete").Rows[0]["number"]);
                Device("zk").SetUserInfo(990, "", "", 0, true, "0", true, "");
                _console.Command(CommandType.GetUsersOnTerminal, "zk;0");
                // After a second unknown user, 990, the reply again lists only the known users and
                // ends with an EndOfList item whose enroll number is -1.
                Assert.Equal(new[] { 1, 900, -1 }, _console.ReceiveUntil<UsersOnTerminal_SC>(u => u.EndOfList).Select(u => u.EnrollNumber));
            }
            finally
            {
                // The configuration is process-wide, so the setting is removed even when an
                // assertion fails.
                Server.Setting("FCP", null);
            }
        }

        [Fact]
        public void DeleteUsersAndDeleteAdminChangeTheTerminal()
        {
            SendUsers(1, 2);
            // A terminal user with privilege 14, which DeleteAdmin is expected to reset to 0.
            Device("zk").SetUserInfo(3, "Admin", "", 14, true, "0", true, "");
            _console.Command(CommandType.DeleteUsers, "zk;2");
            UserDeletedFromTerminal_SC deleted = _console.Receive<UserDeletedFromTerminal_SC>();
            Assert.Equal(2, deleted.EnrollNumber);
            Assert.True(deleted.Deleted);
            Assert.False(Device("zk").Users.ContainsKey(2));
            // Deleting the same user a second time must report Deleted false.
            _console.Command(CommandType.DeleteUsers, "zk;2");
            Assert.False(_console.Receive<UserDeletedFromTerminal_SC>().Deleted);

            _console.Command(CommandType.DeleteAdmin, "zk");
            Assert.True(_console.Receive<AdminDeletedFromTerminal_SC>().Deleted);
            Assert.Equal(0, Device("zk").Users[3].Privilege);
        }

        [Fact]
        public void SetTimezoneWritesTheWeeklyBlocksAndLinksTheTimezone()
        {
            // Device id and timezone id are separated by '|' here, while the user commands above
            // use ';'.
            _console.Command(CommandType.SetTimezone, "zk|tz1");
            TimezoneStatus_SC status = _console.Receive<TimezoneStatus_SC>();
            Assert.True(status.Status);
            Hashtable blocks = Device("zk").TimeZones[3];
            // Blocks are keyed by DayOfWeek; Tuesday holds the tz1 block that ends at 12:00.
            DayScheduleBlockCollection tuesday = (DayScheduleBlockCollection)blocks[DayOfWeek.Tuesday];
            Assert.Equal("12:00", tuesday[0].StopHour.ToString("HH:mm"));
            Assert.Equal("tz1", DataBase.Query("SELECT idTimeZones FROM DevicesTimeZones WHERE idDevices = 'zk'").Rows[0][0]);
        }

        [Fact]
        public void SetTimezoneUserWritesTheTimezoneOnEveryTimezoneDevice()
        {
            SendUsers(1);
            _console.Command(CommandType.SetTimezoneUser, "e1|tz1");
            List<UserTimezoneStatus_SC> answers = _console.ReceiveUntil<UserTimezoneStatus_SC>(a => a.EndOfList);
            // Only "zk2" is reported before the closing item with device id "0", while "zk" is
            // still expected to hold timezone 3.
            Assert.Equal(new[] { "zk2", "0" }, answers.Select(a => a.DeviceID));
            Assert.Equal(new[] { 3 }, Device("zk").Users[1].TimeZones.Cast<int>());

            // Takes whichever timezone device the collection enumerates first, since the test does
            // not fix that order.
            string first = _server.Track.Devs.AllDevices.Keys.Cast<string>().First(id => id != "face");
            // Restricting that device to tz2 is expected to make it give the user timezone 4 while
            // the other device gets 3, with no device reported before the closing item.
            Server.Sql("INSERT INTO DevicesRestrictTimezones VALUES (@p0, 'tz2')", first);
            Device("zk2").SetUserInfo(1, "Ana", "", 0, true, "0", true, "");
            _console.Command(CommandType.SetTimezoneUser, "e1|tz1");
            Assert.Equal(new[] { "0" }, _console.ReceiveUntil<UserTimezoneStatus_SC>(a => a.EndOfList).Select(a => a.DeviceID));
            Assert.Equal(new[] { 4 }, Device(first).Users[1].TimeZones.Cast<int>());
            Assert.Equal(new[] { 3 }, Device(first == "zk" ? "zk2" : "zk").Users[1].TimeZones.Cast<int>());

            // Dropping the second terminal is expected to produce a status broadcast with Status
            // false; the next request reports "zk2" again.
            _other.Drop();
            Assert.False(_console.Receive<StatusDevice_SC>().Status);
            _console.Command(CommandType.SetTimezoneUser, "e1|tz1");
            Assert.Equal(new[] { "zk2", "0" }, _console.ReceiveUntil<UserTimezoneStatus_SC>(a => a.EndOfList).Select(a => a.DeviceID));
        }

        [Fact]
        public void SetDeviceTimezoneGivesEveryUserOnTheDeviceItsSchedule()
        {
            SendUsers(1, 2);
            _console.Command(CommandType.SetDeviceTimezone, "zk|tz1");
            // The expected text is the server's success acknowledgment for this command.
            Assert.Equal("Horário atribuído ao terminal com sucesso", _console.Receive<ResponseAcknowledge_SC>().Message);
            Assert.Equal(new[] { 3 }, Device("zk").Users[2].TimeZones.Cast<int>());

            // Timezone id 0 is expected to send the user back to their own schedule, tz2, which
            // appears as 4.
            _console.Command(CommandType.SetDeviceTimezone, "zk|0");
            Assert.NotNull(_console.Receive<ResponseAcknowledge_SC>());
            Assert.Equal(new[] { 4 }, Device("zk").Users[2].TimeZones.Cast<int>());
        }

        [Fact]
        public void DeleteUsersFromDevicesAndSupremaScheduleFollowTheQueuesAndSchedules()
        {
            SendUsers(2);
            Device("zk2").SetUserInfo(2, "Rui", "", 0, true, "0", true, "");
            // Queues employee number 2 for deletion and number 1 for reactivation; the call is
            // expected to apply both queues on the two terminals and empty them.
            Server.Sql("INSERT INTO EmployeesToDelete VALUES (2)");
            Server.Sql("INSERT INTO EmployeesToReactivate VALUES (1)");
            _server.Manager.DeleteUsersFromDevices();
            Assert.False(Device("zk").Users.ContainsKey(2) || Device("zk2").Users.ContainsKey(2));
            Assert.True(Device("zk").Users.ContainsKey(1) && Device("zk2").Users.ContainsKey(1));
            Assert.Equal(0, DataBase.Query("SELECT * FROM EmployeesToDelete").Rows.Count + DataBase.Query("SELECT * FROM EmployeesToReactivate").Rows.Count);

            // On "face", the employee without a schedule is expected to lose access and the
            // employee scheduled on tz2 to keep it.
            _server.Manager.SupremaSchedule();
            Assert.False(Device("face").Users[1].HasAccess);
            Assert.True(Device("face").Users[2].HasAccess);
        }
    }
}
