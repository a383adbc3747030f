// Part of the Hprose.RPC stand-in: one message on the socket is its length, then the object in BinaryFormatter form.
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Hprose.RPC
{
    internal static class Wire
    {
        public static void Write(Stream stream, object message)
        {
            var buffer = new MemoryStream();
            new BinaryFormatter().Serialize(buffer, message);
            var writer = new BinaryWriter(stream);
            writer.Write((int)buffer.Length);
            writer.Write(buffer.ToArray());
            writer.Flush();
        }

        public static object Read(Stream stream)
        {
            var reader = new BinaryReader(stream);
            var bytes = reader.ReadBytes(reader.ReadInt32());
            if (bytes.Length == 0) throw new EndOfStreamException();
            return new BinaryFormatter().Deserialize(new MemoryStream(bytes));
        }
    }
}
