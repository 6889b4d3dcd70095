/*
 * Checks program start-up end to end. Building AccessTrack on a fresh path must create the
 * database file. A Server built over three device rows must then load all three of them. It must
 * connect the one whose terminal listens and record an error for the one whose port has no
 * listener. It must leave the disabled one unconnected and out of the device manager. Finally, a
 * second message manager on an occupied port must log that it cannot listen.
 */
using System;
using System.IO;
using AccessLogic;
using AccessLogic.AccessCore;
using DeviceConnections;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void StartCreatesTheDatabaseConnectsTheEnabledDevicesAndListens()
        {
            // The path is new for each run, so the existence check below passes only if
            // constructing AccessTrack created the file.
            DataBase.DatabasePath = Path.Combine(Path.GetTempPath(), "accesstrack-start-" + Guid.NewGuid() + ".db");
            new AccessTrack();
            Assert.True(File.Exists(DataBase.DatabasePath));

            using (Terminal listening = new Terminal())
            using (Terminal disabled = new Terminal())
            {
                Server.AddDevice("up", listening.Port);
                // FreePort returns a port whose listener has already stopped, so the connection to
                // "down" is expected to fail and leave an error string.
                Server.AddDevice("down", Server.FreePort());
                Server.AddDevice("off", disabled.Port, more: "enable = 0");
                using (Server server = new Server())
                using (AdminConsole console = new AdminConsole(server.Port))
                {
                    Assert.Equal(3, server.Track.Devs.AllDevices.Count);
                    Assert.True(listening.WaitConnected());
                    Assert.True(((DeviceConnection)server.Track.Devs.AllDevices["up"]).Connected);
                    DeviceConnection down = (DeviceConnection)server.Track.Devs.AllDevices["down"];
                    Assert.False(down.Connected);
                    Assert.NotEmpty(down.LastErrorString);
                    // The disabled device's terminal is watched for half a second, and the test
                    // expects no connection attempt in that time.
                    Assert.False(disabled.WaitConnected(500));
                    Assert.False(server.Devices.DeviceList.ContainsKey("off"));

                    log4net.Appender.MemoryAppender log = new log4net.Appender.MemoryAppender();
                    log4net.Config.BasicConfigurator.Configure(log);
                    try
                    {
                        // The listening terminal already holds this port, so the manager cannot
                        // bind it; the memory appender captures the log line the assertion looks
                        // for.
                        new AccessTrackControlManager.TCP_MessagesManager(listening.Port, server.Manager);
                        Assert.Contains(log.GetEvents(), logged => logged.RenderedMessage == "StartTCPServer: cannot listen on port " + listening.Port);
                    }
                    finally
                    {
                        // Detaches the memory appender so that log output in later tests does not
                        // keep going to it.
                        log4net.LogManager.GetRepository().ResetConfiguration();
                    }
                }
            }
        }
    }
}
