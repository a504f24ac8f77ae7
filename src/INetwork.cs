/*
 * Contract for the network client implemented by DalneTec: connecting, disconnecting, pausing,
 * queuing calls that return cancellable handles, flushing queued calls while blocking, reporting
 * queue size and connection status, and setting fatal-error, outgoing-bytes and connection-event
 * callbacks.
 */
using System;
using com.torvinex.network.proto;

namespace com.torvinex.network
{
    public interface INetwork
    {
        void Connect();
        void Disconnect();
        void Pause();
        void Resume();
        void Dispose();
        INetworkCall Send(ClientServerMessageHeader header, byte[] payload, INetworkResponseListener messageListener);
        bool FlushCallsBlocking(float secondsGiven, bool processResponses = false);
        int NumberOfRequestsInQueue { get; }
        NetworkFatalError OnFatalError { set; }
        Action<byte[]> OnSend { set; }
        NetworkListener NetworkListener { set; }
        ConnectionInfo ConnectionInfo { get; }
    }
}
