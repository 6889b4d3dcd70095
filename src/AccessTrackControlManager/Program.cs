using System;
using System.Windows.Forms;
using AccessLogic;
using AccessTrackControlManager.Properties;
using log4net.Config;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Starts the server.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Configures the log, loads the access control core and runs the server's window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            XmlConfigurator.Configure();
            AccessTrack acTrack = new AccessTrack();
            Application.Run(new AccessControlManager(Settings.Default.portTCP, acTrack));
        }
    }
}
