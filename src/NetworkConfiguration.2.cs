using UnityEngine;

namespace com.torvinex.network
{
    /// <summary>
    /// Passed to NetworkFatalError once retries run out. DISCONNECT means the connection reported
    /// an error message.
    /// </summary>
    public enum NetworkErrorType
    {
        UNKNOWN,
        DISCONNECT,
        TIMEOUT,
        DECODE,
    }
    public delegate void NetworkFatalError(NetworkErrorType errorType);

    /**
     * Network listener.
     */
    public interface NetworkListener
    {
        /// <summary>
        /// Fires once per Connect, on the first poll in the Connected state.
        /// </summary>
        void OnNetworkConnected();
        void OnNetworkDisconnected();
    }
}
