// Stand-in for the vendor library DeviceConnections: the event arguments and delegates that the
// simulated terminal (DeviceConnection) raises when a line arrives from the terminal over TCP.

using System;
using System.Collections;

namespace DeviceConnections
{
    #region Delegates

    /// <summary>
    /// Raised when the connection to a device is open.
    /// </summary>
    public delegate void ConnectDevice(object sender, string deviceID);

    /// <summary>
    /// Raised when the connection to a device is closed.
    /// </summary>
    public delegate void DisconnectDevice(object sender, string deviceID);

    /// <summary>
    /// Raised when the connection to a device cannot be opened.
    /// </summary>
    public delegate void ConnectDeviceEventHandler(object sender, DeviceConnErrorEventArgs e);

    /// <summary>
    /// Raised when a user is verified at the terminal.
    /// </summary>
    public delegate void UserVerifyEventHandler(object sender, DeviceConnVerifyEventArgs e);

    /// <summary>
    /// Raised when a user is verified at the terminal, identified by the machine number.
    /// </summary>
    public delegate void UserVerifyAnvizEventHandler(object sender, DeviceConnVerifyEventArgs e);

    /// <summary>
    /// Raised when a card is read.
    /// </summary>
    public delegate void CardVerifyKimaldiEventHandler(object sender, CardVerifyKimaldiEventArgs e);

    /// <summary>
    /// Raised when a button of the reader is pressed.
    /// </summary>
    public delegate void CardVerifyKimaldiButtonClickEventHandler(object sender, CardVerifyKimaldiButtonClickEventArgs e);

    /// <summary>
    /// Raised when a key of the reader keyboard is pressed.
    /// </summary>
    public delegate void KimaldiOnKeyEventHandler(object sender, KimaldiOnKeyEventArgs e);

    /// <summary>
    /// Raised when the digital inputs of the reader change.
    /// </summary>
    public delegate void KimaldiOnDigitalInputEventHandler(object sender, KimaldiOnDigitalInputEventArgs e);

    /// <summary>
    /// Raised when a door is opened or closed.
    /// </summary>
    public delegate void DoorStatusHandler(object sender, DoorStatusEventArgs e);

    /// <summary>
    /// Raised with the active tags that were not present before.
    /// </summary>
    public delegate void ActiveCumulativeListNewRecievedEventHandler(object sender, ActiveCumulativeListNewRecievedEventArgs e);

    /// <summary>
    /// Raised when an active tag that was not present is read.
    /// </summary>
    public delegate void ActiveTagReceivedEventHandler(object sender, ActiveTagReceivedEventArgs e);

    /// <summary>
    /// Raised with every active tag present after a new one is read.
    /// </summary>
    public delegate void ActiveCumulativeListEventHandler(object sender, ActiveCumulativeListEventArgs e);

    /// <summary>
    /// Raised when an active tag that is already present is read again.
    /// </summary>
    public delegate void ActiveCumulativeListUpdatedEventHandler(object sender, ActiveCumulativeListUpdatedEventArgs e);

    /// <summary>
    /// Raised for every UHF tag read.
    /// </summary>
    public delegate void TagUHFReceivedHandler(object sender, TagUHFReceived e);

    /// <summary>
    /// Raised periodically by a UHF reader.
    /// </summary>
    public delegate void UHFReaderScheduleHandler(object sender, UHFReaderSchedule e);

    #endregion

    #region Event arguments

    /// <summary>
    /// A connection error.
    /// </summary>
    public class DeviceConnErrorEventArgs : EventArgs
    {
        /// <summary>Id of the device.</summary>
        public string IdDevice { get; set; }

        /// <summary>Text of the error.</summary>
        public string Error { get; set; }
    }

    /// <summary>
    /// A user verified at the terminal.
    /// </summary>
    public class DeviceConnVerifyEventArgs : EventArgs
    {
        /// <summary>Id of the device.</summary>
        public string IdDevice { get; set; }

        /// <summary>Name of the device.</summary>
        public string NameDevice { get; set; }

        /// <summary>IP address of the device.</summary>
        public string IpAddressDevice { get; set; }

        /// <summary>Number of the user.</summary>
        public int EnrollNumber { get; set; }

        /// <summary>How the user was verified.</summary>
        public int VerifyMethod { get; set; }

        /// <summary>Door of the verify ("-1" when unknown).</summary>
        public string DoorID { get; set; }

        /// <summary>Time of the verify.</summary>
        public DateTime MovementDate { get; set; }

        /// <summary>Attendance state.</summary>
        public int AttState { get; set; }

        /// <summary>Time and attendance event (-1 when none).</summary>
        public int TnaEvent { get; set; }

        /// <summary>Event type (-1 when none).</summary>
        public int EventType { get; set; }

        /// <summary>Work code.</summary>
        public string WorkCode { get; set; }
    }

    /// <summary>
    /// A card read.
    /// </summary>
    public class CardVerifyKimaldiEventArgs : EventArgs
    {
        /// <summary>Id of the device.</summary>
        public string IdDevice { get; set; }

        /// <summary>Id of the device shared by the readers of one controller.</summary>
        public string CommonIdDevice { get; set; }

        /// <summary>IP address of the device.</summary>
        public string IpAddressDevice { get; set; }

        /// <summary>The card as read.</summary>
        public string AllCardInfo { get; set; }

        /// <summary>Number of the card.</summary>
        public long CardNumber { get; set; }

        /// <summary>Door (reader) that read the card.</summary>
        public int DoorType { get; set; }
    }

    /// <summary>
    /// A button pressed.
    /// </summary>
    public class CardVerifyKimaldiButtonClickEventArgs : EventArgs
    {
        /// <summary>Id of the device.</summary>
        public string IdDevice { get; set; }

        /// <summary>The button pressed.</summary>
        public string ButtonClicked { get; set; }
    }

    /// <summary>
    /// A key pressed.
    /// </summary>
    public class KimaldiOnKeyEventArgs : EventArgs
    {
        /// <summary>Id of the device.</summary>
        public string IdDevice { get; set; }

        /// <summary>The key pressed.</summary>
        public DeviceConnection.KimaldiKey Key { get; set; }
    }

    /// <summary>
    /// The digital inputs of a reader.
    /// </summary>
    public class KimaldiOnDigitalInputEventArgs : EventArgs
    {
        /// <summary>Id of the device.</summary>
        public string IdDevice { get; set; }

        /// <summary>Id of the device shared by the readers of one controller.</summary>
        public string CommonIdDevice { get; set; }

        /// <summary>Input number (1..4) to value (0/1).</summary>
        public Hashtable DigitalInputs { get; set; }
    }

    /// <summary>
    /// A door opened or closed.
    /// </summary>
    public class DoorStatusEventArgs : EventArgs
    {
        /// <summary>Id of the device.</summary>
        public string IdDevice { get; set; }

        /// <summary>Id of the door.</summary>
        public string IdDoor { get; set; }

        /// <summary>New status of the door.</summary>
        public DeviceConnection.DoorStatusType DoorStatus { get; set; }
    }

    /// <summary>
    /// Active tags that were not present before.
    /// </summary>
    public class ActiveCumulativeListNewRecievedEventArgs : EventArgs
    {
        /// <summary>Id of the device.</summary>
        public string IdDevice { get; set; }

        /// <summary>Name of the device.</summary>
        public string NameDevice { get; set; }

        /// <summary>The new tags (tag to time read).</summary>
        public Hashtable NewMembersCumulativeList { get; set; }
    }

    /// <summary>
    /// An active tag that was not present before.
    /// </summary>
    public class ActiveTagReceivedEventArgs : EventArgs
    {
        /// <summary>Number of the tag.</summary>
        public string Number { get; set; }
    }

    /// <summary>
    /// Every active tag present.
    /// </summary>
    public class ActiveCumulativeListEventArgs : EventArgs
    {
        /// <summary>The tags present (tag to time read).</summary>
        public Hashtable CumulativeList { get; set; }
    }

    /// <summary>
    /// An active tag read again.
    /// </summary>
    public class ActiveCumulativeListUpdatedEventArgs : EventArgs
    {
        /// <summary>The tag read again (tag to time read).</summary>
        public Hashtable UpdateMemberscumulativeList { get; set; }
    }

    /// <summary>
    /// A UHF tag read.
    /// </summary>
    public class TagUHFReceived : EventArgs
    {
        /// <summary>Id of the device.</summary>
        public string IdDevice { get; set; }

        /// <summary>Name of the device.</summary>
        public string DeviceName { get; set; }

        /// <summary>Number of the tag.</summary>
        public string TagNumber { get; set; }
    }

    /// <summary>
    /// The periodic schedule of a UHF reader.
    /// </summary>
    public class UHFReaderSchedule : EventArgs
    {
        /// <summary>Id of the device.</summary>
        public string IdDevice { get; set; }
    }

    #endregion
}
