using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessDevices
{
    /// <summary>
    /// A door of a device: its relays and the direction of the moviments through it.
    /// </summary>
    public class Doors
    {
        #region Enums

        /// <summary>
        /// Direction of the current moviment on a device.
        /// </summary>
        public enum DoorMovType
        {
            Undefined,
            Entry,
            Exit
        }

        #endregion

        #region Fields

        private string _idDoor = string.Empty;

        private string _doorName = string.Empty;

        private string _doorTypeName = string.Empty;

        private string _doorMovimentType = string.Empty;

        private int _relayNumber;

        private int _relayDenyNumber;

        #endregion

        #region Properties

        /// <summary>Gets the door id.</summary>
        public string IdDoor { get { return _idDoor; } }

        /// <summary>Gets the door name.</summary>
        public string DoorName { get { return _doorName; } }

        /// <summary>Gets the name of the door type.</summary>
        public string DoorTypeName { get { return _doorTypeName; } }

        /// <summary>Gets the oid of the door's moviment type (entry or exit).</summary>
        public string DoorMovimentType { get { return _doorMovimentType; } }

        /// <summary>Gets the relay that opens the door.</summary>
        public int RelayNumber { get { return _relayNumber; } }

        /// <summary>Gets the relay fired when the access is denied.</summary>
        public int RelayDenyNumber { get { return _relayDenyNumber; } }

        /// <summary>Gets whether the moviments through the door are exits.</summary>
        public bool IsExit
        {
            get { return _doorMovimentType == Parameters.oidDoorMovimentTypeExit || _doorMovimentType == Parameters.oidMovimentsDirectionExit; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds to the hashtable, under the device id, a hashtable of the device's doors by door number.
        /// </summary>
        public Hashtable GetDeviceDoors(Hashtable deviceDoors, string idDevice)
        {
            Hashtable doors = new Hashtable();
            foreach (DataRow row in DataBase.Query("SELECT * FROM Doors WHERE idDevices = @p0", idDevice).Rows)
            {
                Doors door = new Doors();
                door.Fill(row);
                doors[Convert.ToInt32(row["doorNumber"])] = door;
            }
            deviceDoors[idDevice] = doors;
            return deviceDoors;
        }

        /// <summary>
        /// Loads the device's door with the number, or its first door when the number is below zero or unknown.
        /// </summary>
        public bool LoadDoor(string idDevice, int doorNumber)
        {
            DataTable dt = DataBase.Query("SELECT * FROM Doors WHERE idDevices = @p0 ORDER BY doorNumber <> @p1, doorNumber LIMIT 1", idDevice, doorNumber);
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            Fill(dt.Rows[0]);
            return true;
        }

        #endregion

        #region Private Methods

        private void Fill(DataRow row)
        {
            _idDoor = row["idDoors"].ToString();
            _doorName = row["name"].ToString();
            _doorTypeName = row["doorTypeName"].ToString();
            _doorMovimentType = row["doorMovimentType"].ToString();
            _relayNumber = CommonMethods.ConvertToInt32(row["relayNumber"], 0);
            _relayDenyNumber = CommonMethods.ConvertToInt32(row["relayDenyNumber"], 0);
        }

        #endregion
    }
}
