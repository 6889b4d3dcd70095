// Stand-in for the vendor library SupremaServer: the Suprema log server. Its OnLogEvent is raised
// from the "log" lines of the simulated Suprema terminals (DeviceConnections.DeviceConnection).

using System;
using System.Collections.Generic;
using DeviceConnections;

namespace SupremaServer
{
    /// <summary>
    /// Raised when a terminal sends a log.
    /// </summary>
    public delegate void LogEventHandler(object sender, LogEventArgs e);

    /// <summary>
    /// A log sent by a terminal.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        /// <summary>IP address of the terminal.</summary>
        public string IP { get; set; }

        /// <summary>Serial number of the terminal.</summary>
        public int SerialNumber { get; set; }

        /// <summary>Number of the user.</summary>
        public int EnrollNumber { get; set; }

        /// <summary>Time and attendance event (0 entry, 1 exit, ...).</summary>
        public int TnaEvent { get; set; }

        /// <summary>How the user was verified.</summary>
        public int VerifyMethod { get; set; }

        /// <summary>Time of the log.</summary>
        public DateTime MovementDate { get; set; }
    }

    /// <summary>
    /// The log server that the Suprema terminals use.
    /// </summary>
    public class SupremaLogServer
    {
        #region Fields and events

        private readonly List<DeviceConnection> _devices = new List<DeviceConnection>();

        /// <summary>
        /// Raised when a terminal of this server sends a log.
        /// </summary>
        public event LogEventHandler OnLogEvent;

        #endregion

        #region Methods

        /// <summary>
        /// Whether a connected terminal with that IP uses this server.
        /// </summary>
        public bool checkConnect(string ip)
        {
            lock (_devices)
            {
                foreach (DeviceConnection device in _devices)
                {
                    if (device.Connected && device.Ip == ip)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Registers a terminal that has connected.
        /// </summary>
        internal void AddDevice(DeviceConnection device)
        {
            lock (_devices)
            {
                if (!_devices.Contains(device))
                {
                    _devices.Add(device);
                }
            }
        }

        /// <summary>
        /// Forgets a terminal that has disconnected.
        /// </summary>
        internal void RemoveDevice(DeviceConnection device)
        {
            lock (_devices)
            {
                _devices.Remove(device);
            }
        }

        /// <summary>
        /// Raises OnLogEvent.
        /// </summary>
        internal void RaiseLogEvent(LogEventArgs e)
        {
            OnLogEvent?.Invoke(this, e);
        }

        #endregion
    }
}
