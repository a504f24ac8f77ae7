/*
 * Holds connection settings with their defaults: TLS and compression on, port 443, a protobuf
 * header externalizer, and timeout, retry and keep-alive values. NetworkCall copies useCompression
 * into each outgoing header.
 */
namespace com.torvinex.network
{
    public class NetworkConfiguration
    {

        public bool useSsl = true;
        public bool useCompression = true;

        public string host = "gw.game-backend.example";
        public int port = 443;

        public Externalizer headerExternalizer = new ProtobufExternalizer(new DalneTecSerializer());
        public INetworkLoggable logger;

        public int connectionTimeout = 15000;
        public int responseTimeout = 25000;
        public int retryCount = 3;
        public int keepAliveTimer = 10000;
        public int retryWaitTime = 2000;
        public int timeTravelTolerance = 500;
    }

}
