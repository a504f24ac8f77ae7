/*
 * Implements Externalizer with a protobuf TypeModel that writes objects into a memory stream and
 * reads typed objects back from one.
 */
using System.IO;

namespace com.torvinex.network
{
    public class ProtobufExternalizer : Externalizer
    {
        public ProtoBuf.Meta.TypeModel serializer;
        public ProtobufExternalizer(ProtoBuf.Meta.TypeModel serializer)
        {
            this.serializer = serializer;
        }
        public override byte[] GetBytes<T>(T obj)
        {
            // A null object becomes an empty array without calling the model.
            if (obj == null)
            {
                return new byte[0];
            }
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        public override T Parse<T>(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                // Passing null as the existing value makes the model build a new T from the data.
                return (T)serializer.Deserialize(ms, null, typeof(T));
            }
        }

    }
}
