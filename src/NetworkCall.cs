/*
 * Represents one outgoing request that is waiting for its reply. It holds the serialized payload,
 * its header, an optional listener and the DalneTec instance that owns it. PrepareToSend gives the
 * header a token if it lacks one, marks the call Sent, sets its expiry and frames header and
 * payload into one byte array. A reply is matched to the call by comparing header token ids in
 * IsExpectedResponse. ProcessResponse then passes the reply to the listener unless the call was
 * cancelled. Status is moved between Queued, Sent, Received and Cancelled by the methods that
 * assign it.
 */
using System;
using com.torvinex.network.proto;

namespace com.torvinex.network
{
    class NetworkCall : INetworkCall
    {
        private byte[] payload;
        private ClientServerMessageHeader header;
        private INetworkResponseListener responseListener;
        private DalneTec network;
        int uid;

        public NetworkCall(byte[] payload,
            ClientServerMessageHeader header,
                            INetworkResponseListener responseListener, DalneTec network, int uid)
        {
            this.payload = payload;
            this.header = header;
            this.responseListener = responseListener;
            this.network = network;
            this.uid = uid;
        }
        public NetworkCallStatus Status { get; private set; }

        public DateTime ExpiryTime { get; private set; }

        public byte[] PrepareToSend(int defaultTimeOutMs)
        {
            EnsureTokenName();
            Status = NetworkCallStatus.Sent;
            // Set expiry time.
            int responseTimeOutMilliSec = responseListener != null ? responseListener.TimeoutMilliseconds : defaultTimeOutMs;
            // The listener's timeout is used when a listener exists, and zero or a negative value
            // falls back to the default. For example, a listener timeout of 0 with a default of
            // 25000 gives an expiry 25000 ms after now.
            ExpiryTime = DateTime.UtcNow.AddMilliseconds(
                responseTimeOutMilliSec > 0 ? responseTimeOutMilliSec : defaultTimeOutMs);

            NetworkConfiguration config = network.Config;
            // Serialize header.
            header.supportsCompression = config.useCompression;
            // Compression support is copied from the current configuration each time the call is
            // prepared, so a resend picks up any configuration change.
            byte[] headerBytes = config.headerExternalizer.GetBytes(header);
            byte[] headerSizeBytes = NetworkUtils.intToByteArray(headerBytes.Length);
            // The frame size counts the 4-byte header length, the header and the payload, but not
            // its own 4-byte prefix. A 10-byte header and a 20-byte payload give 34, and the
            // returned array is 38 bytes long.
            int frameSize = headerSizeBytes.Length + headerBytes.Length + payload.Length;
            byte[] frameSizeBytes = NetworkUtils.intToByteArray(frameSize);

            // Copy everything as one datagram.
            byte[] fullPayloadBytes = new byte[frameSizeBytes.Length + frameSize];
            int destOffset = 0;
            Buffer.BlockCopy(frameSizeBytes, 0, fullPayloadBytes, destOffset, frameSizeBytes.Length);
            destOffset += frameSizeBytes.Length;
            Buffer.BlockCopy(headerSizeBytes, 0, fullPayloadBytes, destOffset, headerSizeBytes.Length);
            destOffset += headerSizeBytes.Length;
            Buffer.BlockCopy(headerBytes, 0, fullPayloadBytes, destOffset, headerBytes.Length);
            destOffset += headerBytes.Length;
            Buffer.BlockCopy(payload, 0, fullPayloadBytes, destOffset, payload.Length);
            return fullPayloadBytes;
        }

        void EnsureTokenName()
        {
            if (string.IsNullOrEmpty(header.tokenid))
            {
                string prefix = responseListener != null ? responseListener.GetType().FullName : "unknown";
                // The token combines the listener's full type name, the call uid and the current
                // UTC ticks. Once set in the header it is reused, so later calls return the same
                // token.
                header.tokenid = prefix + "-" + uid + "-" + DateTime.UtcNow.Ticks;
            }
        }

        public string GetTokenName()
        {
            EnsureTokenName();
            return header.tokenid;
        }

        public bool IsExpectedResponse(NetworkResponse response)
        {
            return header.tokenid == response.header.tokenid;
        }

        public void ProcessResponse(NetworkResponse response)
        {
            // Cancelled calls and null responses are dropped without changing Status or notifying
            // the listener.
            if (Status == NetworkCallStatus.Cancelled)
            {
                return;
            }
            if (response == null)
            {
                return;
            }

            Status = NetworkCallStatus.Received;
            responseListener?.OnNetworkResponse(response);
        }
        public void ResetStatus()
        {
            Status = NetworkCallStatus.Queued;
        }

        public void Cancel()
        {
            Status = NetworkCallStatus.Cancelled;
            if (network)
            {
                network.CancelCall(this);
            }

        }
    }
}
