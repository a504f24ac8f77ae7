/*
 * Connection states; DalneTec reports a missing connection as NotConnected.
 */
namespace com.torvinex.network
{
    public enum NetworkState
    {
        NotConnected,
        Connecting,
        Connected
    }
}
