// Stand-in for the vendor library PanelDeviceConnection: an LED panel reached over TCP at its
// address; SendTextTodisplay writes the text as one line.

using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PanelDeviceConnection
{
    /// <summary>
    /// Colour of the panel bar.
    /// </summary>
    public enum TextColor
    {
        RedBar_ParkFull = 1,
        GreenBar_ParkVacancies
    }

    /// <summary>
    /// An LED panel reached over TCP.
    /// </summary>
    public class PanelConnection
    {
        #region Delegates and events

        /// <summary>Raised when the panel is connected.</summary>
        public delegate void OnConnectDelegate(object Sender);

        /// <summary>Raised when the panel closes the connection.</summary>
        public delegate void OnDisconnectDelegate(object Sender, IPEndPoint EndPoint);

        /// <summary>Raised on an error.</summary>
        public delegate void OnErrorDelegate(object Sender, Exception ex);

        /// <summary>Raised when the panel is connected.</summary>
        public event OnConnectDelegate OnConnect;

        /// <summary>Raised when the panel closes the connection.</summary>
        public event OnDisconnectDelegate OnDisconnect;

        /// <summary>Raised on an error.</summary>
        public event OnErrorDelegate OnError;

        #endregion

        #region Fields and constructor

        private const int PingTimeoutMs = 1000;
        private const int ConnectTimeoutMs = 3000;

        private readonly int _port;
        private readonly object _lock = new object();
        private TcpClient _client;

        /// <summary>
        /// Creates the panel at ip:port.
        /// </summary>
        public PanelConnection(string ip, int port)
        {
            IpPanel = ip;
            _port = port;
        }

        /// <summary>IP address of the panel.</summary>
        public string IpPanel { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Whether a TCP connection to the panel can be opened within about 1 s.
        /// </summary>
        public bool Ping()
        {
            try
            {
                using (TcpClient client = Open(PingTimeoutMs))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the connection to the panel (OnConnect, or OnError).
        /// </summary>
        public void ConnectPanel()
        {
            TcpClient client;
            IPEndPoint endPoint;
            try
            {
                client = Open(ConnectTimeoutMs);
                endPoint = client.Client.RemoteEndPoint as IPEndPoint;
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, ex);
                return;
            }

            lock (_lock)
            {
                if (_client != null)
                {
                    _client.Close();
                }
                _client = client;
            }

            Thread reader = new Thread(() => WatchConnection(client, endPoint));
            reader.IsBackground = true;
            reader.Start();
            OnConnect?.Invoke(this);
        }

        /// <summary>
        /// Writes the text to the panel as one line.
        /// </summary>
        public void SendTextTodisplay(string text, TextColor color, bool x)
        {
            try
            {
                lock (_lock)
                {
                    if (_client == null || !_client.Connected)
                    {
                        throw new InvalidOperationException("Panel " + IpPanel + ":" + _port + " is not connected");
                    }
                    byte[] data = Encoding.UTF8.GetBytes(text + "\n");
                    _client.GetStream().Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, ex);
            }
        }

        private TcpClient Open(int timeoutMs)
        {
            TcpClient client = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                IAsyncResult result = client.BeginConnect(IpPanel, _port, null, null);
                if (!result.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    throw new TimeoutException("Connection to " + IpPanel + ":" + _port + " timed out");
                }
                client.EndConnect(result);
                return client;
            }
            catch (Exception)
            {
                client.Close();
                throw;
            }
        }

        private void WatchConnection(TcpClient client, IPEndPoint endPoint)
        {
            byte[] buffer = new byte[256];
            try
            {
                NetworkStream stream = client.GetStream();
                while (stream.Read(buffer, 0, buffer.Length) > 0)
                {
                }
            }
            catch (Exception)
            {
            }

            lock (_lock)
            {
                if (_client != client)
                {
                    return;
                }
                _client.Close();
                _client = null;
            }
            try
            {
                OnDisconnect?.Invoke(this, endPoint);
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
