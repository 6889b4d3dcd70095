using log4net;

namespace Logger
{
    /// <summary>
    /// Gives the classes of the server their log4net logger.
    /// </summary>
    public class Logger
    {
        #region Fields

        private ILog _log = LogManager.GetLogger("AccessTrackControlManager");

        #endregion

        #region Properties

        /// <summary>
        /// Gets the logger.
        /// </summary>
        public ILog Log
        {
            get { return _log; }
        }

        #endregion
    }
}
