using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using AccessLogic.AccessEntities;

namespace AccessTrackControlManager
{
    /// <summary>
    /// The two sensors of a parking controller's lane (appSettings SensorA, the outer one, and SensorB, the inner
    /// one): the order in which a vehicle passes them gives its direction.
    /// </summary>
    public class ParkingLotSensors
    {
        #region Fields

        /// <summary>
        /// Sensors that became active, in order, for each device while a vehicle is on the lane.
        /// </summary>
        private static Dictionary<string, List<int>> _passages = new Dictionary<string, List<int>>();

        #endregion

        #region Properties

        /// <summary>Gets the direction of the vehicle.</summary>
        public Moviments.MovDirectionType MovDirection { get; private set; } = Moviments.MovDirectionType.In_;

        /// <summary>Gets the parking lot of the lane.</summary>
        public string IdParkingLots { get; private set; } = string.Empty;

        #endregion

        #region Public Methods

        /// <summary>
        /// Follows the device's lane with its new inputs. When a vehicle has left both sensors after passing them
        /// both, gives in sensors the direction (A first: entry, B first: exit) and the device's parking lot, and
        /// returns true; otherwise returns false.
        /// </summary>
        public bool GetSensorsSequence(Hashtable digitalInputs, string idDevice, ref ParkingLotSensors sensors)
        {
            int sensorA = GetSensor("SensorA", 1);
            int sensorB = GetSensor("SensorB", 2);
            bool activeA = System.Convert.ToInt32(digitalInputs[sensorA]) == 1;
            bool activeB = System.Convert.ToInt32(digitalInputs[sensorB]) == 1;
            List<int> passage;
            lock (_passages)
            {
                if (!_passages.TryGetValue(idDevice, out passage))
                {
                    passage = new List<int>();
                    _passages[idDevice] = passage;
                }
                if (activeA && !passage.Contains(sensorA))
                {
                    passage.Add(sensorA);
                }
                if (activeB && !passage.Contains(sensorB))
                {
                    passage.Add(sensorB);
                }
                if (activeA || activeB || passage.Count < 2)
                {
                    if (!activeA && !activeB)
                    {
                        passage.Clear();
                    }
                    return false;
                }
                sensors.MovDirection = passage[0] == sensorA ? Moviments.MovDirectionType.Entry : Moviments.MovDirectionType.Exit;
                passage.Clear();
            }
            ParkingLots parkingLot = new ParkingLots();
            parkingLot.LoadParkingLotsDataByDevice(idDevice);
            sensors.IdParkingLots = parkingLot.IdParkingLots;
            return true;
        }

        #endregion

        #region Private Methods

        private static int GetSensor(string name, int defaultSensor)
        {
            int sensor;
            return int.TryParse(ConfigurationManager.AppSettings[name], out sensor) && sensor > 0 ? sensor : defaultSensor;
        }

        #endregion
    }
}
