using System;
using System.IO;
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
                return (T)new BinaryFormatter().Deserialize(stream);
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
}
