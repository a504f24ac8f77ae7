/*
 * Declares generic conversion of objects to bytes, and of bytes back into typed objects.
 */
namespace com.torvinex.network
{
    public abstract class Externalizer
    {
        public abstract byte[] GetBytes<T>(T obj);
        public abstract T Parse<T>(byte[] data);
    }
}
