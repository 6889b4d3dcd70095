/*
 * Shared helpers for the integration tests, which run one at a time because the assembly disables
 * test parallelization. The tests share the static database path, the in-memory appSettings and
 * real loopback ports. Terminal plays a device: the server connects to its listener, Terminal
 * buffers the lines the server writes, and the test can write event lines back. AdminConsole plays
 * the administration client: it frames each message with a four-byte length prefix and queues the
 * replies it deserializes with BinaryFormatter. Server joins AccessTrack and AccessControlManager
 * on a free port and offers static helpers to seed the database, change settings and read private
 * fields by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using AccessLogic;
using AccessLogic.AccessCore;
using AccessTrackControlManager;
using TCP_Messages.ClientToServerMessages;
using TCP_Messages.ServerToClientMessages;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The far side of a terminal stand-in: listens on 127.0.0.1 as the device, sends event lines and reads the
    /// lines the server makes the device show.
    /// </summary>
    public sealed class Terminal : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// The Read thread of every connection adds to this, and WaitLine drains it; lines that
        /// WaitLine skips are consumed and not put back.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        /// <summary>
        /// Counts accepted connections, so WaitNewConnection can observe a reconnect that
        /// _connected, which stays set, would not show.
        /// </summary>
        private readonly SemaphoreSlim _connections = new SemaphoreSlim(0);
        /// <summary>
        /// Set on the first accept and never reset, so WaitConnected returns at once after any
        /// earlier connection, even if that connection has since closed.
        /// </summary>
        private readonly ManualResetEventSlim _connected = new ManualResetEventSlim();
        /// <summary>
        /// Reset on each accept and set when the reader of a connection ends.
        /// </summary>
        private readonly ManualResetEventSlim _closed = new ManualResetEventSlim();
        /// <summary>
        /// _client and _writer are overwritten by each accept, so Send and Drop act on the latest
        /// connection.
        /// </summary>
        private TcpClient _client;
        private StreamWriter _writer;

        public Terminal()
        {
            _listener.Start();
            // Accepting runs on a background thread so the constructor returns before the server
            // connects; Stop in Dispose makes AcceptTcpClient throw, which ends that thread.
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public bool WaitConnected(int milliseconds = 5000)
        {
            return _connected.Wait(milliseconds);
        }

        /// <summary>Waits for the server to open a (new) connection to the terminal.</summary>
        public bool WaitNewConnection(int milliseconds = 5000)
        {
            return _connections.Wait(milliseconds);
        }

        /// <summary>Waits for the server to close the terminal's connection.</summary>
        public bool WaitClosed(int milliseconds = 5000)
        {
            return _closed.Wait(milliseconds);
        }

        /// <summary>Closes the connection as a terminal that goes away.</summary>
        public void Drop()
        {
            _client.Close();
        }

        public void Send(string line)
        {
            // _writer is null before the first connection, so this fails the test with a message
            // rather than a NullReferenceException.
            Assert.True(WaitConnected(), "the server did not connect the terminal");
            _writer.Write(line + "\n");
            _writer.Flush();
        }

        /// <summary>Waits for a line that starts with the text; null when none came.</summary>
        public string WaitLine(string start, int milliseconds = 5000)
        {
            // The remaining time is recomputed on each pass so skipped lines do not extend the
            // overall wait; Math.Max keeps a negative remainder from reaching TryTake, where -1
            // would mean an infinite wait and other negatives throw.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            string line;
            while (_lines.TryTake(out line, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (line.StartsWith(start))
                {
                    return line;
                }
            }
            return null;
        }

        public void Dispose()
        {
            _listener.Stop();
            if (_client != null)
            {
                _client.Close();
            }
        }

        /// <summary>
        /// Loops to accept reconnects; any exception, including the one Stop causes, ends the loop
        /// silently.
        /// </summary>
        private void Accept()
        {
            try
            {
                while (true)
                {
                    _client = _listener.AcceptTcpClient();
                    _writer = new StreamWriter(_client.GetStream(), new UTF8Encoding(false));
                    // _closed is reset before the connection signals go out, so a WaitClosed after
                    // WaitNewConnection does not return on a flag set by an earlier connection.
                    _closed.Reset();
                    _connected.Set();
                    _connections.Release();
                    // Each connection gets its own reader thread, handed the client directly
                    // because the next accept may replace _client.
                    new Thread(Read) { IsBackground = true }.Start(_client);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ReadLine returns null when the server closes the stream and throws when the socket is
        /// torn down; both paths reach the line that sets _closed.
        /// </summary>
        private void Read(object client)
        {
            try
            {
                StreamReader reader = new StreamReader(((TcpClient)client).GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    _lines.Add(line);
                }
            }
            catch (Exception)
            {
            }
            _closed.Set();
        }
    }

    /// <summary>
    /// An administration console: sends commands to the server and reads its messages.
    /// </summary>
    public sealed class AdminConsole : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();
        private readonly BlockingCollection<object> _messages = new BlockingCollection<object>();
        /// <summary>
        /// Set when the answer to the constructor's status request arrives; later messages of that
        /// shape go into the queue.
        /// </summary>
        private readonly ManualResetEventSlim _served = new ManualResetEventSlim();

        /// <summary>Connects and waits until the server answers the console, so that it misses no later broadcast.</summary>
        public AdminConsole(int port)
        {
            _client.Connect(IPAddress.Loopback, port);
            new Thread(Read) { IsBackground = true }.Start();
            // The status request with an empty parameter serves as a handshake; Read treats the
            // first StatusDevice_SC with an empty DeviceID as its answer and keeps it out of the
            // queue.
            Command(CommandType.GetStatusDevice, string.Empty);
            Assert.True(_served.Wait(8000), "the server did not answer the console");
        }

        public void SendBytes(byte[] data)
        {
            NetworkStream stream = _client.GetStream();
            // The frame is a four-byte length in BitConverter's machine byte order, followed by
            // the payload; Read expects the same framing in the other direction.
            stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            stream.Write(data, 0, data.Length);
        }

        public void Command(CommandType type, string parameter)
        {
            SendBytes(new CommandMessage_CS(type, parameter).GetByteListFromObject());
        }

        /// <summary>Waits for a message of the type that matches; null when none came.</summary>
        public T Receive<T>(Func<T, bool> match = null, int milliseconds = 8000) where T : class
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            object message;
            // Messages of other types, or messages that fail the match, are taken and dropped, so
            // a later Receive will not see them.
            while (_messages.TryTake(out message, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                T typed = message as T;
                if (typed != null && (match == null || match(typed)))
                {
                    return typed;
                }
            }
            return null;
        }

        /// <summary>Reads messages of the type until one matches the last condition (included).</summary>
        public List<T> ReceiveUntil<T>(Func<T, bool> last, int milliseconds = 15000) where T : class
        {
            List<T> list = new List<T>();
            T message;
            // Each Receive gets the full timeout again, so the total wait can exceed it while
            // messages keep coming. An empty list means nothing arrived in time. A list without a
            // matching last item means the stream stalled.
            while ((message = Receive<T>(null, milliseconds)) != null)
            {
                list.Add(message);
                if (last(message))
                {
                    break;
                }
            }
            return list;
        }

        public void Dispose()
        {
            _client.Close();
        }

        private void Read()
        {
            try
            {
                BinaryReader reader = new BinaryReader(_client.GetStream());
                while (true)
                {
                    // BinaryReader reads the length prefix little-endian and then the payload;
                    // closing the client makes a read throw, which ends this thread.
                    byte[] data = reader.ReadBytes(reader.ReadInt32());
                    object message = new BinaryFormatter().Deserialize(new MemoryStream(data));
                    // Only the first status with an empty DeviceID is swallowed; once _served is
                    // set, the same message is queued like any other.
                    if (!_served.IsSet && message is StatusDevice_SC && ((StatusDevice_SC)message).DeviceID.Length == 0)
                    {
                        _served.Set();
                        continue;
                    }
                    _messages.Add(message);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// A server joined as the program joins it (AccessTrack and AccessControlManager) on its own new database.
    /// </summary>
    public sealed class Server : IDisposable
    {
        static Server()
        {
            // Raises the pool minimum so that work queued to the thread pool does not wait for the
            // pool to grow past its default.
            ThreadPool.SetMinThreads(32, 32);
        }

        public Server()
        {
            // The probed port is passed to the manager, and AdminConsole connects to the same
            // Port.
            Port = FreePort();
            Track = new AccessTrack();
            Manager = new AccessControlManager(Port, Track);
        }

        public int Port { get; private set; }

        public AccessTrack Track { get; private set; }

        public AccessControlManager Manager { get; private set; }

        public DeviceManager Devices
        {
            // Reads the manager's private field by reflection, so renaming that field breaks this
            // property and Dispose.
            get { return (DeviceManager)Field(Manager, "_deviceManager"); }
        }

        /// <summary>Makes a new empty database (from the schema) the one every class uses.</summary>
        public static string NewDatabase()
        {
            // DatabasePath is static, so each call switches all later database access to a new
            // unique file.
            DataBase.DatabasePath = Path.Combine(Path.GetTempPath(), "accesstrack-test-" + Guid.NewGuid() + ".db");
            DataBase.EnsureCreated();
            return DataBase.DatabasePath;
        }

        public static void Sql(string sql, params object[] args)
        {
            DataBase.Execute(sql, args);
        }

        /// <summary>Adds an enabled device reached at the terminal's port.</summary>
        public static void AddDevice(string id, int port, string type = "ZKSoftware", string deviceType = "", string more = "")
        {
            // The number is derived from the id's hash and kept in 0..999: a hash of -1234567
            // gives -567 and then 567. Two ids may share a number.
            Sql("INSERT INTO Devices (idDevices, name, number, ipAddress, port, type, deviceType) VALUES (@p0, @p1, @p2, '127.0.0.1', @p3, @p4, @p5)",
                id, "Terminal " + id, Math.Abs(id.GetHashCode() % 1000), port, type, deviceType);
            if (more.Length > 0)
            {
                // more is pasted into the SQL as a SET list such as "enable = 0"; only the id is
                // passed as a parameter.
                Sql("UPDATE Devices SET " + more + " WHERE idDevices = @p0", id);
            }
        }

        /// <summary>Sets an appSettings value of the running configuration (null removes it).</summary>
        public static void Setting(string name, string value)
        {
            // Reaches the configuration system's non-public Configuration by reflection so that
            // appSettings can be edited in memory for the running process.
            object system = typeof(System.Configuration.ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            System.Configuration.Configuration configuration = (System.Configuration.Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            // Removing first makes the Add below act as a replace; with a null value the entry
            // stays removed.
            configuration.AppSettings.Settings.Remove(name);
            if (value != null)
            {
                configuration.AppSettings.Settings.Add(name, value);
            }
        }

        public static object Field(object owner, string name)
        {
            // Throws NullReferenceException when the runtime type has no non-public instance field
            // of that name.
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static int FreePort()
        {
            // Binds port 0, reads the assigned port and releases it; the port can be taken by
            // someone else before the caller binds it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Device connections are closed and the TCP server stopped explicitly before the
            // manager itself is disposed.
            Devices.DisconnectAllDevices();
            ((TCP_MessagesManager)Field(Manager, "_tcpManager")).StopTCPServer();
            Manager.Dispose();
        }
    }
}
