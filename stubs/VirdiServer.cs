// Stand-in for the vendor library VirdiServer: the Virdi log server. Its OnLogEvent is raised from
// the "log" lines of a simulated VirdiServer terminal (DeviceConnections.DeviceConnection).

using System;

namespace VirdiServer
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
        /// <summary>Number of the user.</summary>
        public int UserID { get; set; }

        /// <summary>Number of the terminal.</summary>
        public int TerminalID { get; set; }

        /// <summary>Time of the log, "yyyy-MM-dd HH:mm:ss".</summary>
        public string MovementDate { get; set; }
    }

    /// <summary>
    /// The log server of a Virdi terminal.
    /// </summary>
    public class VirdiLogServer
    {
        #region Events and methods

        /// <summary>
        /// Raised when the terminal sends a log.
        /// </summary>
        public event LogEventHandler OnLogEvent;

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
