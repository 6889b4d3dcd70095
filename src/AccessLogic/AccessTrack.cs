using System;
using System.Configuration;
using System.Net;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;
using DeviceConnections;
using log4net;

namespace AccessLogic
{
    /// <summary>
    /// The access control core: the parameters, the devices and the logger of the server.
    /// </summary>
    public class AccessTrack
    {
        #region Fields

        private ILog _accessLogger;

        private Parameters _param;

        private Devices _devs;

        #endregion

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="AccessTrack"/> class: creates the database when it is
        /// missing, loads the parameters and the devices.
        /// </summary>
        public AccessTrack()
        {
            _accessLogger = LogManager.GetLogger("AccessTrack");
            DataBase.EnsureCreated();
            _accessLogger.Info("Database: " + DataBase.DatabasePath);
            _param = new Parameters();
            _devs = new Devices();
            _devs.LoadDevices();
            foreach (DeviceConnection device in _devs.AllDevices.Values)
            {
                _accessLogger.Info("Device loaded: " + device.Name + " (" + device.IdDevice + ") " + device.Ip + ":" + device.Port + " enabled: " + device.Enable);
            }
        }

        #endregion

        #region Properties

        /// <summary>Gets the server parameters.</summary>
        public Parameters Param
        {
            get { return _param; }
        }

        /// <summary>Gets the logger of the access control.</summary>
        public ILog AccessLogger
        {
            get { return _accessLogger; }
        }

        /// <summary>Gets the devices.</summary>
        public Devices Devs
        {
            get { return _devs; }
        }

        /// <summary>Gets whether the cards are validated by the ticket web service (appSettings "validateExternal").</summary>
        public bool validateExternal
        {
            get { return Convert.ToBoolean(ConfigurationManager.AppSettings["validateExternal"]); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Asks the ticket web service (appSettings "ticketWebServiceUrl", the ticket number appended) whether the
        /// ticket is valid; it answers "true" for a valid ticket.
        /// </summary>
        public bool validateWebServiceTicket(string ticket)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    string answer = client.DownloadString(ConfigurationManager.AppSettings["ticketWebServiceUrl"] + Uri.EscapeDataString(ticket));
                    _accessLogger.Debug("validateWebServiceTicket " + ticket + ": " + answer);
                    return answer.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                _accessLogger.Error("Error validating ticket " + ticket + " on the web service", ex);
                return false;
            }
        }

        #endregion
    }
}
