/*
 * Receives responses to a call and supplies a timeout in milliseconds.
 */
namespace com.torvinex.network
{
    public interface INetworkResponseListener
    {
        void OnNetworkResponse(NetworkResponse response);
        int TimeoutMilliseconds { get; }
    }
}
