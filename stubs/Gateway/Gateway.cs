// Stand-in for the game's gateway server (not the real one): listens on 127.0.0.1, reads the
// client's frames and answers each call with its own payload, gzip-compressed when the call allows it.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using com.torvinex.network;
using com.torvinex.network.proto;
using ICSharpCode.SharpZipLib.GZip;

namespace GatewayStandIn
{
    public class Gateway : IDisposable
    {
        static readonly Externalizer headers = new ProtobufExternalizer(new DalneTecSerializer());

        readonly TcpListener listener;
        int connections;

        // Speaks TLS with this certificate when it is set.
        public X509Certificate2 Certificate;

        // Every call received, in order.
        public readonly ConcurrentQueue<ClientServerMessageHeader> Calls = new ConcurrentQueue<ClientServerMessageHeader>();

        // What is done with each call: the connection's stream and number (from 1), the call's header and payload.
        public Action<Stream, int, ClientServerMessageHeader, byte[]> OnCall = Echo;

        public Gateway(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                int connection = Interlocked.Increment(ref connections);
                new Thread(() => Serve(client, connection)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client, int connection)
        {
            try
            {
                Stream stream = client.GetStream();
                if (Certificate != null)
                {
                    var tls = new SslStream(stream);
                    tls.AuthenticateAsServer(Certificate);
                    stream = tls;
                }
                byte[] size = new byte[4];
                while (stream.ReadAtLeast(size, 4, false) == 4)
                {
                    byte[] frame = new byte[NetworkUtils.byteArrayToInt(size)];
                    stream.ReadExactly(frame);
                    int headerSize = NetworkUtils.byteArrayToInt(frame[..4]);
                    var header = headers.Parse<ClientServerMessageHeader>(frame[4..(4 + headerSize)]);
                    byte[] payload = frame[(4 + headerSize)..];
                    Calls.Enqueue(header);
                    Console.WriteLine("call " + header.service + " token " + header.tokenid + " payload " + payload.Length + " bytes");
                    OnCall(stream, connection, header, payload);
                }
            }
            catch (Exception)
            {
                // the client went away, or its TLS handshake failed
            }
            client.Close();
        }

        public static void Echo(Stream stream, int connection, ClientServerMessageHeader call, byte[] payload)
        {
            var reply = new ServerClientMessageHeader();
            reply.tokenid = call.tokenid;
            reply.timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (call.supportsCompression)
            {
                var gzip = new MemoryStream();
                using (var zip = new GZipOutputStream(gzip))
                {
                    zip.Write(payload, 0, payload.Length);
                }
                payload = gzip.ToArray();
                reply.compressed = true;
            }
            Send(stream, reply, payload);
        }

        public static void Send(Stream stream, ServerClientMessageHeader header, byte[] payload)
        {
            byte[] headerBytes = headers.GetBytes(header);
            var frame = new MemoryStream();
            frame.Write(NetworkUtils.intToByteArray(4 + headerBytes.Length + payload.Length));
            frame.Write(NetworkUtils.intToByteArray(headerBytes.Length));
            frame.Write(headerBytes);
            frame.Write(payload);
            lock (stream)
            {
                stream.Write(frame.ToArray());
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
