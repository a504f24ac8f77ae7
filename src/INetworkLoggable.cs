namespace com.torvinex.network
{
    /**
     * If implemented, each request and response will be written to the stream
     */
    public interface INetworkLoggable
    {
        void LogNetwork(string message);
        void LogNetworkError(string message);
    }
}
