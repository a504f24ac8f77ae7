/*
 * Runs a client connection to a server as a persistent Unity component. Callers queue calls with
 * Send, and a coroutine started by Connect opens a NetworkConnection, sends queued calls one at a
 * time, decodes received frames and hands each response to the matching call or to push handlers.
 * Timeouts, decode failures, gateway wait or redirect statuses and dropped links all close the
 * connection and requeue the in-flight call. The coroutine then retries up to Config.retryCount
 * times before reporting a fatal error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using com.torvinex.network.proto;

namespace com.torvinex.network
{
    public class DalneTec : MonoBehaviour, INetwork
    {
        /// <summary>
        /// While true, the connection loop idles each frame without checking timeouts, sending or
        /// receiving, but the connection stays open.
        /// </summary>
        public bool Paused { get; protected set; }

        /// <summary>
        /// Invoked once, with the most recently recorded error type, after the retry loop gives up.
        /// </summary>
        public NetworkFatalError OnFatalError { protected get; set; }

        /// <summary>
        /// Receives each outgoing frame just before it is written to the connection.
        /// </summary>
        public Action<byte[]> OnSend { protected get; set; }

        /// <summary>
        /// A gateway redirect overwrites its host, port and useSsl, so later connection attempts
        /// use the new target.
        /// </summary>
        public NetworkConfiguration Config { get; protected set; }

        public NetworkListener NetworkListener { private get; set; }

        /// <summary>
        /// Raised for decoded responses that no in-flight call claimed.
        /// </summary>
        public event Action<NetworkResponse> OnPushMessageReceived;
        
        /// <summary>
        /// The single call awaiting its response; the next call leaves outbound only when this is
        /// null.
        /// </summary>
        private NetworkCall currentCall;
        /// <summary>
        /// Calls waiting to be sent, in FIFO order; requeued calls go back to the front.
        /// </summary>
        private List<NetworkCall> outbound = new List<NetworkCall>();

        private List<InboundMessage> inbound = new List<InboundMessage>();

        /// <summary>
        /// Copied from the connection when it is closed, then reported once after the connection
        /// drops.
        /// </summary>
        private string errorMessage;

        /// <summary>
        /// Drives the keep-alive ping; updated on each send and at the start of every connection
        /// attempt.
        /// </summary>
        private DateTime lastSendUtcTime = DateTime.MinValue;

        /// <summary>
        /// Reset only in Connect, so OnNetworkConnected fires once per Connect and not again after
        /// automatic reconnection.
        /// </summary>
        private bool sentConnectedEvent;

        internal NetworkConnection connection;

        /// <summary>
        /// Awake runs inside AddComponent, before Config is set here.
        /// </summary>
        public static DalneTec Create(NetworkConfiguration config)
        {
            var networkObject = new GameObject("Network");
            var network = networkObject.AddComponent<DalneTec>();
            network.Config = config;
            return network;
        }

        void Awake()
        {
            // Keeps the component and its coroutines alive across scene loads.
            GameObject.DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Starts only when no connection object exists; during a retry wait the connection is
        /// null, so Connect then restarts the loop with a fresh retry count. StopAllCoroutines ends
        /// any earlier task and its connect coroutine.
        /// </summary>
        public void Connect()
        {
            sentConnectedEvent = false;

            if (Config == null)
            {
                throw new Exception("Attempted to start connection with null NetworkConfiguration");
            }

            if(State == NetworkState.NotConnected)
            {
                StopAllCoroutines();
                StartCoroutine(ConnectionTask());
            }
        }

        private static int incrementalID = 0;
        /// <summary>
        /// Only queues the call; it goes out once the loop is Connected and nothing else is in
        /// flight, so calls may be queued before Connect.
        /// </summary>
        public INetworkCall Send(ClientServerMessageHeader header, byte[] payload, INetworkResponseListener messageListener)
        {
            incrementalID++;
            NetworkCall call = new NetworkCall(payload, header, messageListener, this, incrementalID);
            outbound.Add(call);
            return call;
        }

        /// <summary>
        /// The in-flight call is not in outbound, so it is not removed here; CloseForRetry skips
        /// requeueing it once its status is Cancelled.
        /// </summary>
        internal void CancelCall(NetworkCall call)
        {
            if(call != null)
            {
                if(outbound.Remove(call))
                {
                    Log("--- Cancelled: " + call.GetTokenName());
                }
            }
        }

        /// <summary>
        /// Ends everything without retrying: queued and in-flight calls are dropped without
        /// responses, and any error Close captured is discarded.
        /// </summary>
        public void Disconnect()
        {
            StopAllCoroutines();

            Close();

            errorMessage = null;
            currentCall = null;
            outbound.Clear();
            inbound.Clear();
            lastSendUtcTime = DateTime.MinValue;

            if(NetworkListener != null)
            {
                NetworkListener.OnNetworkDisconnected();
            }
        }

        /// <summary>
        /// Unity's bool conversion is false once destroyed, so a second Dispose does nothing;
        /// destruction runs OnDestroy, which closes the connection.
        /// </summary>
        public void Dispose()
        {
            if (this) Destroy(gameObject);
        }

        protected void OnDestroy()
        {
            Close();
        }

        public void Pause()
        {
            Paused = true;
        }

        public void Resume()
        {
            Paused = false;
        }

        /// <summary>
        /// An empty connection error does not overwrite an earlier message. Nulling the connection
        /// makes State NotConnected.
        /// </summary>
        private void Close()
        {
            if (connection != null)
            {
                connection.Close();

                if (!string.IsNullOrEmpty(connection.ErrorMessage))
                {
                    errorMessage = connection.ErrorMessage;
                }

                connection = null;
            }
        }

        /// <summary>
        /// Counts the in-flight call too: two queued plus one awaiting a response gives 3.
        /// </summary>
        public int NumberOfRequestsInQueue
        {
            get
            {
                return outbound.Count + (currentCall != null ? 1 : 0);
            }
        }

        /// <summary>
        /// Each outer pass is one connection attempt and the inner loop polls once per frame.
        /// Example with retryCount 2 and no responses: attempts run at retries 0, 1 and 2; the
        /// first retry starts at once, the second after retryWaitTime; after the third drop 2 &gt;=
        /// 2 ends the loop. Any dispatched response resets retries to 0.
        /// </summary>
        private IEnumerator ConnectionTask ()
        {
            // Kept across attempts, so the fatal error reports the cause recorded last.
            NetworkErrorType errorType = NetworkErrorType.UNKNOWN;
            for (int retries = 0; ; retries++)
            {
                BumpLastSendTime(); // Time out as necessary from the start
                InitConnection();
                do
                {
                    while (Paused)
                    {
                        yield return null;
                    }

                    var now = DateTime.UtcNow;
                    // Time since the connection last saw activity; it drives both the connect and
                    // response timeouts.
                    var deltaTime = (now - connection.LastActivityUtcTime).TotalMilliseconds;

                    // Example: with timeTravelTolerance 1000 and a clock moved back 5 s, -5000 +
                    // 1000 < 0 forces a restart; errorType is left unchanged.
                    if (deltaTime + Config.timeTravelTolerance < 0) 
                    {
                        // connection timed out because local time went backward. 
                        // call close to reset and try again.
                        Log("!!! Time gone backward! " + deltaTime + "ms. Restarting to avoid confusion.");
                        CloseForRetry();
                    }
                    else if (connection.State != NetworkState.Connected && deltaTime > Config.connectionTimeout)
                    {
                        // connection timed out because connection wasn't established in time. call close to reset and try again.
                        Log("!!! Waited too long (" + deltaTime + "ms) for connection to be established.");
                        errorType = NetworkErrorType.TIMEOUT;
                        CloseForRetry();
                    }
                    else if (currentCall != null && (currentCall.ExpiryTime < now || deltaTime > Config.responseTimeout))
                    {
                        // call timed out because response did not come in time. call close to reset and try again.
                        Log("!!! Waited too long (" + deltaTime + "ms) for response.");
                        // Either the call's own expiry or responseTimeout since last activity ends
                        // the attempt; the call is resent on the next connection.
                        errorType = NetworkErrorType.TIMEOUT;
                        CloseForRetry();
                    }
                    else if (connection.State == NetworkState.Connected)
                    {
                        // connection working. handle sending tasks (if necessary). recreate the
                        // connection if timed out and handle non-timeout.
                        if (!sentConnectedEvent)
                        {
                            sentConnectedEvent = true;
                            if (NetworkListener != null)
                            {
                                NetworkListener.OnNetworkConnected();
                            }
                        }

                        // A keepAliveTimer of 0 or less disables pings, and pings are queued only
                        // when idle so they never delay real calls.
                        if (Config.keepAliveTimer > 0)
                        {
                            if (currentCall == null && outbound.Count == 0)
                            {
                                if ((DateTime.UtcNow - lastSendUtcTime).TotalMilliseconds > Config.keepAliveTimer)
                                {
                                    // ping the server with an actual call
                                    outbound.Add(CreatePingCall());
                                }
                            }
                        }

                        HandleSendingTask();
                        if (TryHandleReceivingTask())
                        {
                            if (ProcessInboundMessages())
                            {
                                retries = 0;
                            }
                        }
                        else
                        {
                            // Receiving fails only with no connection or a frame that cannot be
                            // decoded.
                            errorType = NetworkErrorType.DECODE;
                            CloseForRetry();
                        }
                    }

                    // CloseForRetry nulls the connection, making State NotConnected and ending
                    // this loop; a connection that drops on its own ends it too.
                    yield return null;
                } while (State != NetworkState.NotConnected);

                // oops... Lost connection. Requeue the call in flight and take the connection's error.
                CloseForRetry();
                // A connection error replaces any timeout or decode cause with DISCONNECT and is
                // cleared so the next attempt starts without it.
                if (string.IsNullOrEmpty(errorMessage))
                {
                    Log("Disconnected: " + errorType);
                }
                else
                {
                    Log("Disconnected: " + errorMessage);
                    errorType = NetworkErrorType.DISCONNECT;
                    errorMessage = null;
                }

                // waits for some time and retries
                if (retries > 0)
                {
                    // retryWaitTime is in milliseconds, so 2000 waits 2 seconds; the first retry
                    // after a start or a dispatched response skips this wait.
                    yield return new WaitForSeconds(Config.retryWaitTime / 1000.0f);
                }

                while (Paused)
                {
                    yield return null;
                }

                // With retryCount 0 the first drop is fatal.
                if (retries >= Config.retryCount) break;
            }

            // let the network listener know
            if (NetworkListener != null)
            {
                NetworkListener.OnNetworkDisconnected();
            }

            // finally error
            if (OnFatalError != null)
            {
                // Disconnect stops this coroutine, so a manual disconnect never reaches this
                // callback.
                OnFatalError(errorType);
            }
        }

        /// <summary>
        /// Builds the new connection from the current Config, which a redirect may have changed;
        /// its connect coroutine runs on this component, so StopAllCoroutines stops it too.
        /// </summary>
        private void InitConnection()
        {
            Close();
            connection = new NetworkConnection(Config.host, Config.port, Config.useSsl, Config.connectionTimeout);
            connection.Logger = Config.logger;
            StartCoroutine(connection.Connect());
        }

        /// <summary>
        /// NotConnected whenever no connection object exists, including during retry waits.
        /// </summary>
        public NetworkState State
        {
            get
            {
                return connection != null ? connection.State : NetworkState.NotConnected;
            }
        }

        /// <summary>
        /// Sends and receives synchronously on the calling thread, sleeping 100 ms between rounds,
        /// until nothing is queued or in flight, the connection leaves Connected, or secondsGiven
        /// elapses. Returns false if not Connected at the start. Responses only reach listeners
        /// when processResponses is true, dispatched once at the end.
        /// </summary>
        public bool FlushCallsBlocking(float secondsGiven, bool processResponses = false)
        {
            bool succeeded = false;
            // waits for the connection
            for (DateTime timeoutTime = DateTime.UtcNow; State == NetworkState.Connected && (DateTime.UtcNow - timeoutTime).TotalSeconds < secondsGiven;)
            {
                HandleSendingTask();

                if (!TryHandleReceivingTask())
                {
                    // A decode failure requeues the in-flight call and leaves State NotConnected,
                    // so the flush reports failure.
                    CloseForRetry();
                    break;
                }

                if (outbound.Count == 0 && currentCall == null)
                {
                    succeeded = true;
                    break;
                }

                System.Threading.Thread.Sleep(100);
            }

            if (processResponses)
            {
                ProcessInboundMessages();
            }

            return succeeded;
        }

        /// <summary>
        /// Index 0 keeps send order; ResetStatus lets the call be sent again on the next
        /// connection.
        /// </summary>
        private void CloseForRetry()
        {
            Close();

            // Requeue if the call was not cancelled
            if (currentCall != null && currentCall.Status != NetworkCallStatus.Cancelled)
            {
                currentCall.ResetStatus();
                outbound.Insert(0, currentCall);
            }
            currentCall = null;
        }

        private void HandleSendingTask()
        {
            // The next call is taken only after the previous one got its response, timed out or
            // was requeued.
            if (currentCall == null && outbound.Count > 0 && connection != null)
            {
                currentCall = outbound[0];
                outbound.RemoveAt(0);

                // Every sent call, pings included, postpones the next keep-alive.
                BumpLastSendTime();

                byte[] message = currentCall.PrepareToSend(Config.responseTimeout);
                if (message != null)
                {
                    Log(">>> Send: " + currentCall.GetTokenName() + " size: " + message.Length);
                    if(OnSend != null)
                    {
                        OnSend(message);
                    }

                    connection.Send(message);
                }
            }
        }

        private void BumpLastSendTime()
        {
            lastSendUtcTime = DateTime.UtcNow;
        }

        /// <summary>
        /// A keep-alive call with an empty payload and no listener, numbered from the same counter
        /// as Send.
        /// </summary>
        private NetworkCall CreatePingCall()
        {
            var header = new ClientServerMessageHeader();
            header.service = "ping";
            header.tokenid = "ping";
            incrementalID++;
            return new NetworkCall(new byte[0], header, null, this, incrementalID);
        }

        /// <summary>
        /// Returns false only with no connection or a frame that throws while decoding; no data, a
        /// gateway status or a queued response all return true. At most one message is taken per
        /// call.
        /// </summary>
        private bool TryHandleReceivingTask()
        {
            if (connection == null) return false;

            var data = connection.PopReceivedMessage();

            if (data != null)
            {
                NetworkResponse response = null;
                try
                {
                    response = DecodeMessageData(data);
                }
                catch(Exception)
                {
                    return false;
                }

                if (response != null)
                {
                    Log("<<< Received: " + response.header.tokenid + " @ " + response.header.timestamp + " size: " + response.payload.Length);

                    // Gateway wait and redirect statuses never reach listeners; every other status
                    // becomes an inbound message.
                    switch(response.header.status)
                    {
                        default:
                            {
                                var inMessage = new InboundMessage(response);

                                // A match clears currentCall, freeing the slot for the next send;
                                // unmatched responses are later dispatched as push messages.
                                if (currentCall != null && currentCall.IsExpectedResponse(response))
                                {
                                    inMessage.AssociatedCall = currentCall;
                                    currentCall = null;
                                }

                                inbound.Add(inMessage);
                            }
                            break;
                        case GatewayStatus.GW_WAIT_AND_RETRY:
                            Log("--- GatewayStatus.GW_WAIT_AND_RETRY, closing connection temporially");
                            // The retry loop reconnects to the same host with the in-flight call
                            // requeued.
                            CloseForRetry();
                            break;
                        case GatewayStatus.GW_REDIRECT:
                            Log("--- GatewayStatus.GW_REDIRECT, updating host to: " 
                                + response.header.redirectHost + ":" + response.header.redirectPort);

                            // An empty host or port 0 keeps the current value, so a redirect may
                            // change only one of them.
                            if (!string.IsNullOrEmpty(response.header.redirectHost))
                            {
                                Config.host = response.header.redirectHost;
                            }
                            
                            if (response.header.redirectPort != 0)
                            {
                                Config.port = response.header.redirectPort;
                            }

                            // we're redirected to port 443. so we expect to use ssl
                            if(!Config.useSsl && Config.port == 443)
                            {
                                // Nothing here turns SSL off again.
                                Config.useSsl = true;
                            }

                            CloseForRetry();
                            break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Dispatches queued responses in arrival order; a true result tells the connection loop to
        /// reset retries.
        /// </summary>
        private bool ProcessInboundMessages()
        {
            bool processed = false;

            while (inbound.Count > 0)
            {
                var inMessage = inbound[0];
                inbound.RemoveAt(0);

                processed = true;
                if (inMessage.AssociatedCall != null)
                {
                    inMessage.AssociatedCall.ProcessResponse(inMessage.Message);
                }
                else if (OnPushMessageReceived == null)
                {
                    // LogError throws when no logger is set, so an unhandled push message then
                    // propagates an exception out of this method.
                    LogError("Could not find message with token id: " + inMessage.Message.header.tokenid + ". No server push message handlers registered.");
                }
                else
                {
                    OnPushMessageReceived(inMessage.Message);
                }
            }

            return processed;
        }

        /// <summary>
        /// Frame layout: a 4-byte header length, the header, then the payload filling the rest.
        /// Example: 100 bytes with header length 20 give header bytes 4 to 23 and a 76-byte payload
        /// from 24. A length that does not fit throws, which the caller treats as a decode failure.
        /// </summary>
        private NetworkResponse DecodeMessageData(byte[] data)
        {
            byte[] headerSizeBuffer = new byte[4];
            Buffer.BlockCopy(data, 0, headerSizeBuffer, 0, headerSizeBuffer.Length);
            int headerSize = NetworkUtils.byteArrayToInt(headerSizeBuffer);

            byte[] headerBuffer = new byte[headerSize];
            byte[] payloadBuffer = new byte[data.Length - headerSizeBuffer.Length - headerBuffer.Length];

            Buffer.BlockCopy(data, headerSizeBuffer.Length, headerBuffer, 0, headerBuffer.Length);
            Buffer.BlockCopy(data, headerSizeBuffer.Length + headerBuffer.Length, payloadBuffer, 0, payloadBuffer.Length);

            var networkResponse = new NetworkResponse();
            networkResponse.header = Config.headerExternalizer.Parse<ServerClientMessageHeader>(headerBuffer);

            if (networkResponse.header.compressed)
            {
                payloadBuffer = NetworkUtils.Decompress(payloadBuffer);
            }

            networkResponse.payload = payloadBuffer;
            networkResponse.network = this;

            return networkResponse;
        }

        /// <summary>
        /// Drops messages when no logger is set.
        /// </summary>
        void Log(string message)
        {
            if(Config.logger != null)
            {
                Config.logger.LogNetwork(message);
            }
        }

        /// <summary>
        /// Unlike Log, throws the message as an exception when no logger is set.
        /// </summary>
        void LogError(string message)
        {
            if (Config.logger != null)
            {
                Config.logger.LogNetworkError(message);
            }
            else
            {
                throw new Exception(message);
            }
        }
        
        /// <summary>
        /// Stands in for a missing connection, so ConnectionInfo never returns null.
        /// </summary>
        public class NotConnectedInfo : ConnectionInfo
        {
            public DateTime LastSendTime
            {
                get
                {
                    return DateTime.MinValue;
                }
            }

            public DateTime LastReceiveTime
            {
                get
                {
                    return DateTime.MinValue;
                }
            }

            public NetworkState State
            {
                get
                {
                    return NetworkState.NotConnected;
                }
            }
        }

        NotConnectedInfo NOT_CONNECTED_INFO = new NotConnectedInfo();

        /// <summary>
        /// While a connection exists its own timestamps and state are returned; otherwise the fixed
        /// MinValue times and NotConnected.
        /// </summary>
        public ConnectionInfo ConnectionInfo
        {
            get
            {
                return connection != null
                    ? (ConnectionInfo)connection
                    : NOT_CONNECTED_INFO;
            }
        }
    }
}
