using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Jalnevia.Cs {
    public interface IBinarySerializable {
        byte[] Serialize(object obj);
        object Deserialize(Type type, byte[] data);
    }

    /// <summary>
    /// Serializes any [Serializable] object with the framework's BinaryFormatter. The same format
    /// carries the calls between Client and ServerListen, each one framed by its length.
    /// </summary>
    public class DataSerializable : IBinarySerializable {
        public static readonly DataSerializable DefaultInstance = new DataSerializable();

        public byte[] Serialize(object obj) {
            using (var stream = new MemoryStream()) {
                new BinaryFormatter().Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        public object Deserialize(Type type, byte[] data) {
            using (var stream = new MemoryStream(data)) {
                object obj = new BinaryFormatter().Deserialize(stream);
                if (obj != null && !type.IsInstanceOfType(obj)) {
                    throw new InvalidCastException(obj.GetType().FullName + " is not " + type.FullName);
                }
                return obj;
            }
        }

        internal static void WriteFrame(Stream stream, object obj) {
            byte[] data = DefaultInstance.Serialize(obj);
            stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        /// <summary>
        /// Returns null when the other side closed the connection before a frame began.
        /// </summary>
        internal static object ReadFrame(Stream stream) {
            byte[] length = TcpServer.ReadBytes(stream, 4);
            if (length == null) {
                return null;
            }
            byte[] data = TcpServer.ReadBytes(stream, BitConverter.ToInt32(length, 0)) ?? throw new EndOfStreamException();
            return DefaultInstance.Deserialize(typeof(object), data);
        }
    }
}
