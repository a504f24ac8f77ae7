/*
 * Carries one received message: its server header, raw payload bytes and the INetwork it came
 * through.
 */
namespace com.torvinex.network
{
    public class NetworkResponse
    {
        public com.torvinex.network.proto.ServerClientMessageHeader header;
        public byte[] payload;
        public INetwork network;
    }
}
