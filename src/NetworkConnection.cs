/*
 * Manages one TCP connection, optionally wrapped in TLS, that sends raw byte arrays and splits
 * incoming data into length-prefixed frames. Connect is a coroutine: it runs the blocking TCP
 * connect on a background thread and yields until that thread ends. OnConnectComplete then opens
 * the plain or TLS stream, and OnStreamReady marks the state Connected. From there,
 * ReadMessageHeader and ReadMessageBodyRecursive call each other through asynchronous read
 * callbacks, queueing each complete frame for PopReceivedMessage. Failures go through OnError to
 * Close, which clears the queue and sets NotConnected. An instance connects only once.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace com.torvinex.network
{
    class NetworkConnection : ConnectionInfo
    {
        /// <summary>
        /// This is the backing field of State, and writing it directly skips OnStateChange.
        /// </summary>
        public NetworkState state;
        public INetworkLoggable Logger;

        /// <summary>
        /// Byte count of the big-endian length prefix that precedes every incoming frame.
        /// </summary>
        public const int FRAME_LENGTH_SIZE = 4;

        string host;
        int port;
        bool useSsl;
        int timeout;

        private System.Net.Sockets.TcpClient tcpClient;
        private System.IO.Stream stream;

        /// <summary>
        /// Set by the first Connect, so a closed connection cannot be reopened and a new instance
        /// is needed.
        /// </summary>
        bool used;

        /// <summary>
        /// Invoked on every State assignment from whichever thread makes it. That includes I/O
        /// completion callbacks as well as the connect coroutine.
        /// </summary>
        public Action<NetworkState> OnStateChange;

        public NetworkConnection(string host, int port, bool useSsl, int timeout = 20000)
        {
            this.host = host;
            this.port = port;
            this.useSsl = useSsl;
            this.timeout = timeout;
        }

        public NetworkState State
        {
            get { return state; }
            set
            {
                state = value;
                OnStateChange?.Invoke(value);
            }
        }
        /// <summary>
        /// UTC time of the last connect step or of the last received bytes. Send does not update
        /// it.
        /// </summary>
        public DateTime LastActivityUtcTime { get; private set; }

        public string ErrorMessage { get; private set; }

        /// <summary>
        /// LastSendTime and LastReceiveTime are recorded in local time, unlike LastActivityUtcTime.
        /// </summary>
        public DateTime LastSendTime { get; private set; }

        public DateTime LastReceiveTime { get; private set; }

        /// <summary>
        /// Holds completed frames without their length prefix. Read callbacks fill it and
        /// PopReceivedMessage drains it, both under lock(this).
        /// </summary>
        private Queue<byte[]> ReceivedQueue = new Queue<byte[]>();

        /// <summary>
        /// Meant to be stepped as a coroutine: it yields null on each step until the connect thread
        /// ends, so the caller is not blocked by the TCP connect. A second call on the same
        /// instance throws.
        /// </summary>
        public System.Collections.IEnumerator Connect()
        {
            if (used)
            {
                throw new Exception("Already used to connect.");
            }
            used = true;

            // clear error message
            ErrorMessage = null;

            // start tpc connection thread
            tcpClient = new TcpClient();
            State = NetworkState.Connecting;
            BumpLastActivityTime();
            if (Logger != null)
            {
                Logger.LogNetwork($"Connecting {host}:{port}  ssl:{useSsl}");
            }

            System.Threading.Thread thread = new System.Threading.Thread(ThreadedTCPConnect);
            thread.Start();

            // wait for the thread to finish
            while (thread.IsAlive)
            {
                yield return null;
            }

            // Runs only after the connect thread has finished, so ErrorMessage and the client's
            // connected flag are settled by then.
            OnConnectComplete();
        }

        /// <summary>
        /// Runs on the background thread. A failed connect records the error instead of throwing,
        /// and OnConnectComplete sees that error afterwards.
        /// </summary>
        private void ThreadedTCPConnect()
        {
            // Open a connection to the server
            try
            {
                tcpClient.Connect(host, port);
            }
            catch (Exception e)
            {
                lock (this)
                {
                    ErrorMessage = e.Message + "\n " + e.StackTrace;
                }
            }
        }

        /// <summary>
        /// Returns null when no frame is waiting, so callers can poll it repeatedly.
        /// </summary>
        public byte[] PopReceivedMessage()
        {
            byte[] payload = null;
            lock (this)
            {
                if (ReceivedQueue.Count > 0)
                {
                    payload = ReceivedQueue.Dequeue();
                }
            }
            return payload;
        }

        /// <summary>
        /// Throws unless Connected. The write completes asynchronously, and a write failure closes
        /// the connection instead of reaching the caller.
        /// </summary>
        public void Send(byte[] payload)
        {
            if (State != NetworkState.Connected)
            {
                throw new Exception("Not connected to send payload");
            }
            try
            {
                if (Logger != null)
                {
                    Logger.LogNetwork("sending " + payload.Length);
                }
                LastSendTime = DateTime.Now;
                stream.BeginWrite(payload, 0, payload.Length, (result) =>
                {
                    try
                    {
                        // Close nulls stream, so EndWrite is skipped if the connection was closed
                        // before the write completed.
                        if (stream != null)
                        {
                            stream.EndWrite(result);
                        }
                    }
                    catch (Exception e)
                    {
                        OnError(e);
                    }
               }, null);
            }
            catch (Exception e)
            {
                OnError(e);
            }
        }

        void OnConnectComplete()
        {
            // Continues only when the socket connected and the connect thread recorded no error;
            // otherwise the connection is closed.
            if (tcpClient != null && tcpClient.Connected && string.IsNullOrEmpty(ErrorMessage))
            {
                BumpLastActivityTime();
                try
                {
                    if (useSsl)
                    {
                        if (Logger != null)
                        {
                            Logger.LogNetwork("Connected. Starting Tls stream");
                        }
                        // The certificate is judged by ValidateServerCertificate, and the TLS 1.2
                        // handshake that follows completes in an asynchronous callback.
                        var secureStream = new System.Net.Security.SslStream(tcpClient.GetStream(), false, ValidateServerCertificate, null);
                        stream = secureStream;

                        // asyncronous call to authenticate client
                        secureStream.BeginAuthenticateAsClient(host, null, System.Security.Authentication.SslProtocols.Tls12,
                            false, (streamResult) =>
                            {

                                try
                                {
                                    if (Logger != null)
                                    {
                                        Logger.LogNetwork("auth completeaa");
                                    }
                                    secureStream.EndAuthenticateAsClient(streamResult);
                                    if (Logger != null)
                                    {
                                        Logger.LogNetwork("auth completexx");
                                    }
                                    // A Close during the handshake leaves State as NotConnected,
                                    // so the connection is not brought back to Connected here.
                                    if (streamResult.IsCompleted && State == NetworkState.Connecting)
                                    {
                                        if (Logger != null)
                                        {
                                            Logger.LogNetwork("stream ready");
                                        }

                                        OnStreamReady();
                                    }
                                    else
                                    {
                                        if (Logger != null)
                                        {
                                            Logger.LogNetwork("Tls failed " + streamResult.AsyncState);
                                        }
                                        OnError();
                                    }
                                }
                                catch (Exception e)
                                {
                                    if (Logger != null)
                                    {
                                        Logger.LogNetwork("Tls failed2 " + e.StackTrace);
                                    }
                                    OnError(e);
                                }

                                if (Logger != null)
                                {
                                    Logger.LogNetwork("auth complete2");
                                }
                            }, null);
                        if (Logger != null)
                        {
                            Logger.LogNetwork("auth started");
                        }
                    }
                    else
                    {
                        if (Logger != null)
                        {
                            Logger.LogNetwork("Connected. No Tls.");
                        }

                        // Without TLS, the network stream is usable immediately.
                        stream = tcpClient.GetStream();
                        OnStreamReady();
                    }
                }
                catch (Exception e)
                {
                    OnError(e);
                }
            }
            else
            {
                OnError();
            }
        }

        void OnStreamReady()
        {
            if (Logger != null)
            {
                Logger.LogNetwork("stream ready");
            }
            try
            {
                // Both timeouts use the constructor's timeout value, which is 20000 ms by default.
                stream.WriteTimeout = this.timeout;
                stream.ReadTimeout = this.timeout;

                // State becomes Connected under the same lock that guards the received queue.
                lock (this)
                {
                    BumpLastActivityTime();

                    State = NetworkState.Connected;
                }
                // Starts the read loop, which continues through asynchronous callbacks until
                // Close.
                ReadMessageHeader();
            }
            catch (Exception e)
            {
                OnError(e);
            }
        }

        /// <summary>
        /// Reads the 4-byte frame length, which may arrive in pieces. Each callback adds its byte
        /// count and issues a new read for the rest into the same buffer, for example 3 bytes and
        /// then 1. Once four bytes are in, their big-endian value sets the size of the body buffer.
        /// </summary>
        void ReadMessageHeader(byte[] buffer = null, int bytesRead = 0)
        {
            buffer = buffer ?? new byte[FRAME_LENGTH_SIZE];

            stream.BeginRead(buffer, bytesRead, FRAME_LENGTH_SIZE - bytesRead, (result) =>
            {
                // ignore when disconnected,                    
                if (State != NetworkState.Connected)
                {
                    return;
                }
                LastReceiveTime = DateTime.Now;
                int read;
                try
                {
                    read = stream.EndRead(result);
                }
                catch (Exception e)
                {
                    OnError(e);
                    return;
                }

                // when server decides to close connection, read will return 0
                if (read == 0)
                {
                    // EndRead returning 0 means the peer closed the stream, so the connection is
                    // closed without a new error message.
                    OnError();
                    return;
                }
                BumpLastActivityTime();
                bytesRead += read;
                if (bytesRead < FRAME_LENGTH_SIZE)
                {
                    ReadMessageHeader(buffer, bytesRead);
                    return;
                }
                int frameSize = NetworkUtils.byteArrayToInt(buffer);
                ReadMessageBodyRecursive(new byte[frameSize], 0);
            }, null);
        }

        /// <summary>
        /// Fills a buffer exactly one frame long, reading again from the current offset until it is
        /// full. The full buffer is queued and the next length read begins, so frames are queued in
        /// arrival order.
        /// </summary>
        void ReadMessageBodyRecursive(byte[] buffer, int bytesRead)
        {
            int expectedSize = buffer.Length;
            stream.BeginRead(buffer, bytesRead, expectedSize - bytesRead, (result) =>
            {
                LastReceiveTime = DateTime.Now;
                // ignore when disconnected, e.g. normal client closing or network glitch.
                if (State != NetworkState.Connected)
                {
                    return;
                }
                int read = 0;
                try
                {
                    read = stream.EndRead(result);
                    bytesRead += read;
                    if (read > 0)
                    {
                        BumpLastActivityTime();
                    }
                }
                catch (Exception e)
                {
                    OnError(e);
                    return;
                }
                if (read == 0)
                {
                    OnError();
                    return;
                }

                if (bytesRead < expectedSize)
                {
                    ReadMessageBodyRecursive(buffer, bytesRead);
                }
                else
                {
                    lock (this)
                    {
                        ReceivedQueue.Enqueue(buffer);
                    }
                    ReadMessageHeader();
                }
            }, null);
        }

        void BumpLastActivityTime()
        {
            LastActivityUtcTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Without an exception, any earlier ErrorMessage is kept, as when the stream ends or the
        /// connect check fails.
        /// </summary>
        void OnError(Exception e = null)
        {
            if (e != null)
            {
                ErrorMessage = e.Message + "\n " + e.StackTrace;
            }
            Close();
        }

        /// <summary>
        /// Can be reached from any callback. Disposal errors are ignored, and both fields are
        /// nulled afterwards. The NotConnected state makes read callbacks that are still pending
        /// return early.
        /// </summary>
        public void Close()
        {
            lock (this)
            {
                ReceivedQueue.Clear();
                State = NetworkState.NotConnected;
            }
            try
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (tcpClient != null)
                {
                    tcpClient.Close();
                }
            }
            catch (Exception)
            {
            }
            stream = null;
            tcpClient = null;
        }

        /// <summary>
        /// Accepts the server certificate only when no policy errors were reported.
        /// </summary>
        static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
    }

}
