namespace com.torvinex.network.proto
{
    /**
     * Header of a message sent by the gateway (fields 1-6 on the wire).
     */
    public class ServerClientMessageHeader
    {
        public string tokenid;
        public long timestamp;
        public GatewayStatus status;
        public string redirectHost;
        public int redirectPort;
        public bool compressed;
    }
}
