// Stand-in for the vendor library ThermalDotNet: a ticket printer reached over TCP; the printer name
// is its address host:port and printTicketToTicketing writes the ticket it would print as a line.

using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace ThermalDotNet
{
    /// <summary>
    /// A ticket printer reached over TCP.
    /// </summary>
    public class PrintObject
    {
        #region Fields and constructor

        private readonly int _port;

        /// <summary>
        /// Creates the printer; port is used when the printer name has no port.
        /// </summary>
        public PrintObject(int port)
        {
            _port = port;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Prints a ticket: writes "ticket &lt;barcode&gt;" to the printer at printerName (host:port).
        /// Throws when the printer cannot be reached.
        /// </summary>
        public void printTicketToTicketing(string barcode, string printerDriver, string printerName, string templateLocation)
        {
            if (string.IsNullOrEmpty(printerName))
            {
                throw new ArgumentException("No printer address", "printerName");
            }
            string host = printerName;
            int port = _port;
            int colon = printerName.LastIndexOf(':');
            if (colon > 0)
            {
                host = printerName.Substring(0, colon);
                port = int.Parse(printerName.Substring(colon + 1), CultureInfo.InvariantCulture);
            }

            using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
            {
                client.Connect(host, port);
                byte[] data = Encoding.UTF8.GetBytes("ticket " + barcode + "\n");
                client.GetStream().Write(data, 0, data.Length);
            }
        }

        #endregion
    }
}
