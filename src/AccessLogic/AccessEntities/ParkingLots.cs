using System;
using System.Collections.Generic;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic
{
    /// <summary>
    /// A list of parking lot panels.
    /// </summary>
    public class ParkingLotsPanelsCollection : List<AccessEntities.ParkingLotsPanels>
    {
    }
}

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The states a parking lot panel shows.
    /// </summary>
    public class ParkingLotsStates
    {
        /// <summary>State of a parking lot.</summary>
        public enum State
        {
            Free,
            Full
        }
    }

    /// <summary>
    /// A parking lot: its capacity and how many vehicles are in it.
    /// </summary>
    public class ParkingLots
    {
        #region Properties

        /// <summary>Gets the parking lot id.</summary>
        public string IdParkingLots { get; private set; } = string.Empty;

        /// <summary>Gets the parking lot name.</summary>
        public string Name { get; private set; } = string.Empty;

        /// <summary>Gets the capacity.</summary>
        public int MaxCapacity { get; private set; }

        /// <summary>Gets the vehicles in the parking lot.</summary>
        public int ActualOcupation { get; private set; }

        /// <summary>Gets the free places.</summary>
        public int FreeCount
        {
            get { return Math.Max(MaxCapacity - ActualOcupation, 0); }
        }

        #endregion

        #region Public Methods

        /// <summary>Loads the parking lot.</summary>
        public bool LoadParkingLotsData(string idParkingLots)
        {
            return Load(DataBase.Query("SELECT * FROM ParkingLots WHERE idParkingLots = @p0", idParkingLots));
        }

        /// <summary>Loads the parking lot the device controls.</summary>
        public bool LoadParkingLotsDataByDevice(string idDevice)
        {
            return Load(DataBase.Query("SELECT * FROM ParkingLots WHERE idDevices = @p0", idDevice));
        }

        /// <summary>Counts one more vehicle.</summary>
        public void IncrementActualOcupation()
        {
            ActualOcupation++;
        }

        /// <summary>Counts one vehicle less.</summary>
        public void DecrementActualOcupation()
        {
            if (ActualOcupation > 0)
            {
                ActualOcupation--;
            }
        }

        /// <summary>Saves the occupation.</summary>
        public void UpdateActualOcupation()
        {
            DataBase.Execute("UPDATE ParkingLots SET actualOcupation = @p1 WHERE idParkingLots = @p0", IdParkingLots, ActualOcupation);
        }

        #endregion

        #region Private Methods

        private bool Load(DataTable dt)
        {
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            IdParkingLots = dt.Rows[0]["idParkingLots"].ToString();
            Name = dt.Rows[0]["name"].ToString();
            MaxCapacity = CommonMethods.ConvertToInt32(dt.Rows[0]["maxCapacity"], 0);
            ActualOcupation = CommonMethods.ConvertToInt32(dt.Rows[0]["actualOcupation"], 0);
            return true;
        }

        #endregion
    }

    /// <summary>
    /// A panel that shows the state of a parking lot, and the relay switched with it.
    /// </summary>
    public class ParkingLotsPanels
    {
        #region Nested classes

        /// <summary>The display panel.</summary>
        public class Panel
        {
            /// <summary>Gets the panel id.</summary>
            public string IdPanels { get; set; }

            /// <summary>Gets the panel address.</summary>
            public string IpAdress { get; set; }

            /// <summary>Gets the panel port.</summary>
            public int Port { get; set; }
        }

        /// <summary>The relay switched with the panel.</summary>
        public class PanelRelay
        {
            /// <summary>Gets the relay number.</summary>
            public int RelayNumber { get; set; }
        }

        #endregion

        #region Properties

        /// <summary>Gets the parking lot.</summary>
        public string IdParkingLots { get; private set; }

        /// <summary>Gets the controller of the parking lot.</summary>
        public string IdDevices { get; private set; }

        /// <summary>Gets the text shown for the state.</summary>
        public string InfoDisplay { get; private set; }

        /// <summary>Gets the display panel.</summary>
        public Panel DisplayPanel { get; private set; }

        /// <summary>Gets the relay.</summary>
        public PanelRelay Relay { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>Gets every parking lot panel.</summary>
        public ParkingLotsPanelsCollection GetAllParkingLotsPanelsColl()
        {
            return Build(DataBase.Query(Select));
        }

        /// <summary>Gets one panel row for each controller and parking lot.</summary>
        public List<ParkingLotsPanels> DB_GetDistinctPanelDevices()
        {
            return Build(DataBase.Query(Select + " GROUP BY lp.idDevices, lp.idParkingLots"));
        }

        /// <summary>Gets the panels of the controller and parking lot for the state.</summary>
        public ParkingLotsPanelsCollection GetParkingLotsPanel(string idDevice, string idParkingLots, ParkingLotsStates.State state)
        {
            return Build(DataBase.Query(Select + " WHERE lp.idDevices = @p0 AND lp.idParkingLots = @p1 AND lp.state = @p2", idDevice, idParkingLots, state.ToString()));
        }

        #endregion

        #region Private Methods

        private const string Select = "SELECT lp.*, p.ipAddress, p.port FROM ParkingLotsPanels lp JOIN Panels p ON p.idPanels = lp.idPanels";

        private static ParkingLotsPanelsCollection Build(DataTable dt)
        {
            ParkingLotsPanelsCollection panels = new ParkingLotsPanelsCollection();
            foreach (DataRow row in dt.Rows)
            {
                ParkingLotsPanels panel = new ParkingLotsPanels();
                panel.IdParkingLots = row["idParkingLots"].ToString();
                panel.IdDevices = row["idDevices"].ToString();
                panel.InfoDisplay = row["infoDisplay"].ToString();
                panel.DisplayPanel = new Panel { IdPanels = row["idPanels"].ToString(), IpAdress = row["ipAddress"].ToString(), Port = CommonMethods.ConvertToInt32(row["port"], 0) };
                panel.Relay = new PanelRelay { RelayNumber = CommonMethods.ConvertToInt32(row["relayNumber"], 0) };
                panels.Add(panel);
            }
            return panels;
        }

        #endregion
    }

    /// <summary>
    /// A sound played at a door.
    /// </summary>
    public class Sounds
    {
        /// <summary>Gets the sound file name.</summary>
        public string SoundFile { get; private set; }

        /// <summary>Initializes a new instance with no sound.</summary>
        public Sounds()
        {
        }

        /// <summary>Initializes a new instance with the sound file.</summary>
        public Sounds(string soundFile)
        {
            SoundFile = soundFile;
        }

        /// <summary>Loads the door's sound; false when it has none.</summary>
        public bool LoadDoorSound(string idDoor)
        {
            DataTable dt = DataBase.Query("SELECT soundFile FROM Doors WHERE idDoors = @p0 AND soundFile <> ''", idDoor);
            SoundFile = dt.Rows.Count > 0 ? dt.Rows[0]["soundFile"].ToString() : null;
            return SoundFile != null;
        }
    }

    /// <summary>
    /// Plays sounds on the server's speakers.
    /// </summary>
    public class SoundManager
    {
        private Sounds _sound;

        /// <summary>Initializes a new instance for the sound.</summary>
        public SoundManager(Sounds sound)
        {
            _sound = sound;
        }

        /// <summary>Plays the sound file of the folder.</summary>
        public void PlaySound(string directory)
        {
            try
            {
                using (System.Media.SoundPlayer player = new System.Media.SoundPlayer(System.IO.Path.Combine(directory ?? string.Empty, _sound.SoundFile)))
                {
                    player.Load();
                    player.Play();
                }
            }
            catch (Exception ex)
            {
                log4net.LogManager.GetLogger("AccessTrack").Warn("Cannot play sound " + _sound.SoundFile, ex);
            }
        }
    }
}
