using System;
using System.Data;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace TCP_Messages.ClientToServerMessages
{
    /// <summary>
    /// Kinds of message a console sends to the server.
    /// </summary>
    public enum MessagesTypes_CS
    {
        /// <summary>
        /// Members take their numbers from declaration order and a serialised message carries that
        /// number. New members go at the end, or consoles and servers of different builds read each
        /// other's messages wrongly.
        /// </summary>
        CommandMessage,
        SendUsersMessage,
        Unknown
    }

    /// <summary>
    /// Commands a console sends to the server.
    /// </summary>
    public enum CommandType
    {
        /// <summary>
        /// Same numbering rule as MessagesTypes_CS.
        /// </summary>
        GetOffLineLog,
        DeleteAdmin,
        DeleteUsers,
        StartEnroll,
        ReadCard,
        GetUsersOnTerminal,
        ServerRestart,
        ConnectTerminal,
        DisconnectTerminal,
        ReleaseAllDevices,
        GrantAccess,
        GetStatusDevice,
        SetDeviceTimePeriods,
        SyncDeviceTime,
        DeleteAtt,
        SetTimezone,
        SetTimezoneUser,
        SetDeviceTimezone,
        ChangeInbioParameters,
        AddInbioEvents,
        DeleteInbioEvents,
        AddInbioMulticard,
        DeleteInbioMulticard,
        ReadSystemInfo,
        ReadConfigInfo,
        SetSystemInfo
    }

    /// <summary>
    /// Tells which kind of message some received bytes hold.
    /// </summary>
    public class MessageType_CS : IDisposable
    {
        #region Public Methods

        /// <summary>
        /// Deserialises the bytes and returns the kind of message; bytes that are no message throw.
        /// </summary>
        /// <param name="data">The bytes of one message.</param>
        public MessagesTypes_CS GetMessageType(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            object message;

            using (MemoryStream stream = new MemoryStream(data))
            {
                // The binder throws SerializationException for any type outside the message set.
                // Empty or cut-short bytes throw as well, so a bad message never reaches the
                // checks below.
                message = new BinaryFormatter { Binder = new MessageBinder() }.Deserialize(stream);
            }

            if (message is CommandMessage_CS)
            {
                return MessagesTypes_CS.CommandMessage;
            }

            if (message is SendUsersMessage_CS)
            {
                return MessagesTypes_CS.SendUsersMessage;
            }

            // This covers any other class the binder lets through, such as a message class of
            // another namespace under TCP_Messages.
            return MessagesTypes_CS.Unknown;
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }

    /// <summary>
    /// A command for the server, with its parameter.
    /// </summary>
    [Serializable]
    public class CommandMessage_CS : Message<CommandMessage_CS>
    {
        #region Fields

        /// <summary>
        /// BinaryFormatter stores fields by name. Renaming or retyping a field breaks bytes made by
        /// builds with the old field.
        /// </summary>
        private CommandType _commandType;

        private string _parameter;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the command.
        /// </summary>
        public CommandType CommandType
        {
            get { return _commandType; }
            set { _commandType = value; }
        }

        /// <summary>
        /// Gets or sets the parameter of the command.
        /// </summary>
        public string Parameter
        {
            get { return _parameter; }
            set { _parameter = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes an empty command.
        /// </summary>
        public CommandMessage_CS()
        {
        }

        /// <summary>
        /// Initializes a command with its parameter.
        /// </summary>
        public CommandMessage_CS(CommandType commandType, string parameter)
        {
            _commandType = commandType;
            _parameter = parameter;
        }

        #endregion
    }

    /// <summary>
    /// Users to save in the terminals.
    /// </summary>
    [Serializable]
    public class SendUsersMessage_CS : Message<SendUsersMessage_CS>
    {
        #region Fields

        /// <summary>
        /// The table is serialised whole with the message. The binder lets DataTable through for
        /// it.
        /// </summary>
        private DataTable _users;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the users table.
        /// </summary>
        public DataTable Users
        {
            get { return _users; }
            set { _users = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a message without users.
        /// </summary>
        public SendUsersMessage_CS()
        {
        }

        /// <summary>
        /// Initializes a message with the users table.
        /// </summary>
        public SendUsersMessage_CS(DataTable users)
        {
            _users = users;
        }

        #endregion
    }
}
