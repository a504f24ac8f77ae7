namespace com.torvinex.network
{
    /**
     * The call class that wraps each protobuf method invocation locally.
     */
    public interface INetworkCall
    {
        NetworkCallStatus Status { get; }
        void Cancel();
    }
}
