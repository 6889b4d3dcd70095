using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetworkServerComunication
{
    /// <summary>
    /// TCP server for the administration consoles: one listener, many clients.
    /// Every message on the wire, both ways, is a 4-byte length (little-endian Int32)
    /// followed by the message bytes, so one OnDataReceived is one whole message.
    /// </summary>
    public class TCPServer
    {
        #region Nested types

        /// <summary>
        /// State of one connected client.
        /// </summary>
        public class StateObject
        {
            private readonly object _sendLock = new object();

            /// <summary>
            /// Socket of the client.
            /// </summary>
            public Socket Socket { get; set; }

            /// <summary>
            /// Remote end point of the client.
            /// </summary>
            public IPEndPoint EndPoint { get; set; }

            /// <summary>
            /// Lock that serialises the writes to the socket of the client.
            /// </summary>
            internal object SendLock
            {
                get { return _sendLock; }
            }
        }

        /// <summary>
        /// Handler of a whole message received from a client.
        /// </summary>
        public delegate void OnDataReceivedDelegate(object sender, byte[] data, StateObject clientState);

        /// <summary>
        /// Handler of a failure of the listener.
        /// </summary>
        public delegate void OnErrorDelegate(object Sender, Exception Exception);

        /// <summary>
        /// Handler of a new client.
        /// </summary>
        public delegate void OnConnectDelegate(object Sender, EndPoint Client);

        /// <summary>
        /// Handler of a client that left.
        /// </summary>
        public delegate void OnDisconnectDelegate(object Sender, IPEndPoint Client);

        #endregion

        #region Events

        /// <summary>
        /// Raised, on the reading thread of the client, for every whole message received.
        /// </summary>
        public event OnDataReceivedDelegate OnDataReceived;

        /// <summary>
        /// Raised when the listener itself fails (not when Stop closes it).
        /// </summary>
        public event OnErrorDelegate OnError;

        /// <summary>
        /// Raised when a client is accepted.
        /// </summary>
        public event OnConnectDelegate OnConnect;

        /// <summary>
        /// Raised when a client closes, fails or is closed, after it left the list of clients.
        /// </summary>
        public event OnDisconnectDelegate OnDisconnect;

        #endregion

        #region Fields

        /// <summary>
        /// Size of the length that precedes every message.
        /// </summary>
        private const int HeaderSize = 4;

        /// <summary>
        /// Largest message accepted from a client (64 MB).
        /// </summary>
        private const int MaxMessageSize = 64 * 1024 * 1024;

        /// <summary>
        /// Time a write may block before the client is taken as failed.
        /// </summary>
        private const int SendTimeoutMilliseconds = 30000;

        private int _port;

        private volatile bool _canListen;

        private volatile TcpListener _listener;

        private readonly object _listenerLock = new object();

        private readonly List<StateObject> _clients = new List<StateObject>();

        private readonly object _clientsLock = new object();

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the TCP port to listen on (after Listen, the port actually bound).
        /// </summary>
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// Gets or sets whether the server keeps accepting clients.
        /// </summary>
        public bool CanListen
        {
            get { return _canListen; }
            set { _canListen = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Binds the listener on IPAddress.Any:Port and accepts clients on a background thread while CanListen.
        /// </summary>
        public void Listen()
        {
            lock (_listenerLock)
            {
                if (_listener != null)
                {
                    throw new InvalidOperationException("The server is already listening.");
                }

                TcpListener listener = new TcpListener(IPAddress.Any, _port);

                try
                {
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.Start();
                }
                catch
                {
                    listener.Stop();
                    throw;
                }

                _port = ((IPEndPoint)listener.LocalEndpoint).Port;
                _listener = listener;

                Thread acceptThread = new Thread(() => AcceptClients(listener));
                acceptThread.IsBackground = true;
                acceptThread.Name = "TCPServer accept " + _port;
                acceptThread.Start();
            }
        }

        /// <summary>
        /// Closes the listener and every client.
        /// </summary>
        public void Stop()
        {
            TcpListener listener;

            lock (_listenerLock)
            {
                listener = _listener;
                _listener = null;
            }

            if (listener != null)
            {
                try
                {
                    listener.Stop();
                }
                catch
                {
                }
            }

            List<StateObject> clients;

            lock (_clientsLock)
            {
                clients = new List<StateObject>(_clients);
            }

            foreach (StateObject client in clients)
            {
                DropClient(client);
            }
        }

        /// <summary>
        /// Sends one message to one client. A client whose write fails is closed and the error is thrown.
        /// </summary>
        /// <param name="socket">Socket of the client.</param>
        /// <param name="data">The message bytes (the length is added here).</param>
        public void Send(Socket socket, byte[] data)
        {
            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }

            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            StateObject client = FindClient(socket);

            if (client == null)
            {
                throw new InvalidOperationException("The socket is not a connected client.");
            }

            try
            {
                Write(client, BuildFrame(data));
            }
            catch
            {
                DropClient(client);
                throw;
            }
        }

        /// <summary>
        /// Sends one message to every connected client; a client whose write fails is dropped.
        /// </summary>
        /// <param name="data">The message bytes (the length is added here).</param>
        public void Broadcast(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            byte[] frame = BuildFrame(data);
            List<StateObject> clients;

            lock (_clientsLock)
            {
                clients = new List<StateObject>(_clients);
            }

            foreach (StateObject client in clients)
            {
                try
                {
                    Write(client, frame);
                }
                catch
                {
                    DropClient(client);
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Accepts clients until the listener is stopped or fails, or CanListen turns false.
        /// </summary>
        private void AcceptClients(TcpListener listener)
        {
            try
            {
                while (_canListen && _listener == listener)
                {
                    Socket socket = listener.AcceptSocket();
                    AddClient(listener, socket);
                }
            }
            catch (ThreadAbortException)
            {
                // The process is ending: not a failure of the listener.
            }
            catch (Exception ex)
            {
                if (_listener == listener)
                {
                    RaiseError(ex);
                }
            }
        }

        /// <summary>
        /// Registers an accepted client and starts its reading thread.
        /// </summary>
        private void AddClient(TcpListener listener, Socket socket)
        {
            StateObject client = new StateObject();

            try
            {
                socket.SendTimeout = SendTimeoutMilliseconds;
                client.Socket = socket;
                client.EndPoint = (IPEndPoint)socket.RemoteEndPoint;
            }
            catch
            {
                CloseSocket(socket);
                return;
            }

            lock (_clientsLock)
            {
                if (_listener != listener)
                {
                    CloseSocket(socket);
                    return;
                }

                _clients.Add(client);
            }

            RaiseConnect(client);

            Thread readThread = new Thread(() => ReadClient(client));
            readThread.IsBackground = true;
            readThread.Name = "TCPServer client " + client.EndPoint;
            readThread.Start();
        }

        /// <summary>
        /// Reads the messages of one client until it closes, fails or sends an invalid length.
        /// </summary>
        private void ReadClient(StateObject client)
        {
            try
            {
                byte[] header = new byte[HeaderSize];

                while (ReceiveExactly(client.Socket, header, HeaderSize))
                {
                    int length = BitConverter.ToInt32(header, 0);

                    if (length < 0 || length > MaxMessageSize)
                    {
                        break;
                    }

                    byte[] data = new byte[length];

                    if (!ReceiveExactly(client.Socket, data, length))
                    {
                        break;
                    }

                    RaiseDataReceived(data, client);
                }
            }
            catch
            {
                // The client failed: it is dropped below.
            }
            finally
            {
                DropClient(client);
            }
        }

        /// <summary>
        /// Receives exactly count bytes; false when the client closed first.
        /// </summary>
        private static bool ReceiveExactly(Socket socket, byte[] buffer, int count)
        {
            int received = 0;

            while (received < count)
            {
                int read = socket.Receive(buffer, received, count - received, SocketFlags.None);

                if (read <= 0)
                {
                    return false;
                }

                received += read;
            }

            return true;
        }

        /// <summary>
        /// Writes a whole frame to one client, one writer at a time.
        /// </summary>
        private static void Write(StateObject client, byte[] frame)
        {
            lock (client.SendLock)
            {
                int sent = 0;

                while (sent < frame.Length)
                {
                    sent += client.Socket.Send(frame, sent, frame.Length - sent, SocketFlags.None);
                }
            }
        }

        /// <summary>
        /// Builds the length followed by the message bytes.
        /// </summary>
        private static byte[] BuildFrame(byte[] data)
        {
            byte[] frame = new byte[HeaderSize + data.Length];

            Buffer.BlockCopy(BitConverter.GetBytes(data.Length), 0, frame, 0, HeaderSize);
            Buffer.BlockCopy(data, 0, frame, HeaderSize, data.Length);

            return frame;
        }

        /// <summary>
        /// Finds the connected client of a socket.
        /// </summary>
        private StateObject FindClient(Socket socket)
        {
            lock (_clientsLock)
            {
                foreach (StateObject client in _clients)
                {
                    if (client.Socket == socket)
                    {
                        return client;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Removes a client from the list, closes it and raises OnDisconnect (once per client).
        /// </summary>
        private void DropClient(StateObject client)
        {
            bool removed;

            lock (_clientsLock)
            {
                removed = _clients.Remove(client);
            }

            if (!removed)
            {
                return;
            }

            CloseSocket(client.Socket);
            RaiseDisconnect(client);
        }

        /// <summary>
        /// Shuts down and closes a socket, ignoring the errors of a socket already gone.
        /// </summary>
        private static void CloseSocket(Socket socket)
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }

            try
            {
                socket.Close();
            }
            catch
            {
            }
        }

        #endregion

        #region Event Raisers

        private void RaiseDataReceived(byte[] data, StateObject client)
        {
            OnDataReceivedDelegate handler = OnDataReceived;

            if (handler == null)
            {
                return;
            }

            try
            {
                handler(this, data, client);
            }
            catch
            {
                // A failing handler must not stop the reading of the client.
            }
        }

        private void RaiseError(Exception ex)
        {
            OnErrorDelegate handler = OnError;

            if (handler == null)
            {
                return;
            }

            try
            {
                handler(this, ex);
            }
            catch
            {
            }
        }

        private void RaiseConnect(StateObject client)
        {
            OnConnectDelegate handler = OnConnect;

            if (handler == null)
            {
                return;
            }

            try
            {
                handler(this, client.EndPoint);
            }
            catch
            {
            }
        }

        private void RaiseDisconnect(StateObject client)
        {
            OnDisconnectDelegate handler = OnDisconnect;

            if (handler == null)
            {
                return;
            }

            try
            {
                handler(this, client.EndPoint);
            }
            catch
            {
            }
        }

        #endregion
    }
}
