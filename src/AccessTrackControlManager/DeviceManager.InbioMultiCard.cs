using DeviceConnections;
using System.Windows.Forms;
using AccessLogic;
using PanelDeviceConnection;
using System.Timers;
using SupremaServer;
using System.Net.Sockets;
using log4net;
using VirdiServer;
using NetworkServerComunication;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Class responsible to manager the manipulations about devices with access to read cards and services with access to control
    /// </summary>
    public partial class DeviceManager
    {
        /// <summary>
        /// Returns false without contacting any device when the id is not registered or the device
        /// is not an Inbio thread-safe connection.
        /// </summary>
        public bool DeleteInbioMultiCard(string idDevice, string index)
        {
            if (!_deviceList.ContainsKey(idDevice))
            {
                return false;
            }

            DeviceConnection deviceConActive = (DeviceConnection)_deviceList[idDevice];

            if (deviceConActive.DeviceType != DeviceConnection.DevicesType.InbioThreadSafe)
            {
                return false;
            }

            // Otherwise the result is whatever the device connection reports for the delete.
            return deviceConActive.deleteInbioMultiCard(index, "");
        }
    }
}
