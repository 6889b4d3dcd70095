using System.Collections;
using AccessLogic.AccessEntities;
using log4net;

namespace AccessTrackControlManager
{
    /// <summary>
    /// A vehicle's passage through a parking lane: its direction and the lane's sensors.
    /// </summary>
    public class IN_OUT_SensorsSequence
    {
        #region Fields

        private ArrayList _performedSequence = new ArrayList();

        #endregion

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="IN_OUT_SensorsSequence"/> class for a finished passage.
        /// </summary>
        public IN_OUT_SensorsSequence(Moviments.MovDirectionType movimentType, ParkingLotSensors sensors, ILog log)
        {
            MovimentType = movimentType;
            PLotSensors = sensors;
            log.Debug("Parking lane sequence: " + movimentType + " parking lot: " + sensors.IdParkingLots);
        }

        #endregion

        #region Properties

        /// <summary>Gets the sensor steps of the passage still being performed (none once it is finished).</summary>
        public ArrayList PerformedSequence
        {
            get { return _performedSequence; }
        }

        /// <summary>Gets the lane's sensors.</summary>
        public ParkingLotSensors PLotSensors { get; private set; }

        /// <summary>Gets the direction of the passage.</summary>
        public Moviments.MovDirectionType MovimentType { get; private set; }

        #endregion
    }
}
