using System;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace TCP_Messages
{
    /// <summary>
    /// Base of every message exchanged between the consoles and the server:
    /// the message travels as its BinaryFormatter serialisation.
    /// </summary>
    /// <typeparam name="T">The message class itself.</typeparam>
    [Serializable]
    public abstract class Message<T> : IDisposable where T : Message<T>
    {
        #region Public Methods

        /// <summary>
        /// Serialises this message.
        /// </summary>
        public byte[] GetByteListFromObject()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The runtime class of this message is written, not Message<T>. No binder is used
                // when writing.
                new BinaryFormatter().Serialize(stream, this);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Deserialises a message of this class from its bytes.
        /// </summary>
        /// <param name="data">The bytes made by GetByteListFromObject.</param>
        public T GetObjectFromBytes(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            using (MemoryStream stream = new MemoryStream(data))
            {
                // The result does not depend on this instance. Bytes of a different message class
                // deserialise and then throw InvalidCastException.
                return (T)new BinaryFormatter { Binder = new MessageBinder() }.Deserialize(stream);
            }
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
    /// Lets the formatter build only the message classes and the tables they carry from received bytes.
    /// </summary>
    internal sealed class MessageBinder : SerializationBinder
    {
        /// <summary>
        /// Returns the type of a message member; any other type throws before an object of it is built.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Only the type name is matched; assemblyName is ignored. Names under TCP_Messages are
            // looked up in this assembly alone, and a name it lacks gives null.
            Type type = typeName == typeof(DataTable).FullName ? typeof(DataTable)
                : typeName == typeof(Version).FullName ? typeof(Version)
                : typeName.StartsWith("TCP_Messages.") ? typeof(MessageBinder).Assembly.GetType(typeName, false) : null;

            if (type != null)
            {
                return type;
            }

            // Throwing here stops deserialisation before any object of the refused type is built.
            throw new SerializationException("Not a message type: " + typeName);
        }
    }
}
