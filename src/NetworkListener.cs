/*
 * Connection start and end callbacks; the example host prints each.
 */
namespace com.torvinex.network
{
    /**
     * Network listener.
     */
    public interface NetworkListener
    {
        void OnNetworkConnected();
        void OnNetworkDisconnected();
    }
}
