using System; using System.IO; using System.IO.Compression; using System.Runtime.Serialization.Formatters.Binary;
namespace Norvilin.Robobase.Protocol { public static class Serializer { public static byte[] BinrarySerializeObject<T>(T obj){ var binaryFormatter=new BinaryFormatter(); using(var ms=new MemoryStream()){ using(var cs=new GZipStream(ms,CompressionMode.Compress)) binaryFormatter.Serialize(cs,obj); return ms.ToArray(); } }
    public static T BinraryDeserializeObject<T>(this byte[] data){ var binaryFormatter = new BinaryFormatter(); using(var ms=new MemoryStream(data)){ using(var cs=new GZipStream(ms,CompressionMode.Decompress)) return (T)binaryFormatter.Deserialize(cs); } }
    public static object BinraryDeserializeObject(byte[] data,Type targetType){ using(var ms=new MemoryStream(data)){ var binaryFormatter=new BinaryFormatter(); using(var cs=new GZipStream(ms,CompressionMode.Decompress)){ var obj=binaryFormatter.Deserialize(cs); if(targetType.IsAssignableFrom(obj.GetType())) return obj; throw new InvalidOperationException("Deserialized object type mismatch."); } } }
    }

    }
