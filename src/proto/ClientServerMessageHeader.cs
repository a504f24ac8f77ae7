namespace com.torvinex.network.proto
{
    /**
     * Header of a call sent to the gateway (fields 1-3 on the wire).
     */
    public class ClientServerMessageHeader
    {
        public string service;
        public string tokenid;
        public bool supportsCompression;
    }
}
