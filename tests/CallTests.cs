using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using com.torvinex.network;
using com.torvinex.network.proto;
using GatewayStandIn;
using Xunit;

// Jobs 1-4 and 10: connect, calls, cancel, push, flush.
public class CallTests : NetworkTest
{
    [Fact]
    public void ConnectFiresOnceAndConnectionInfoFollows()
    {
        var network = Create(Config());
        // Before Connect, ConnectionInfo is a NotConnectedInfo placeholder. The info fetched after
        // connecting is read again after the send, so the test needs that same object to show the
        // newer LastSendTime.
        Assert.IsType<DalneTec.NotConnectedInfo>(network.ConnectionInfo);
        network.Connect();
        Assert.True(RunUntil(() => recorder.connected > 0));
        Assert.Equal(NetworkState.Connected, network.State);
        var info = network.ConnectionInfo;
        Assert.Equal(NetworkState.Connected, info.State);

        var sentBefore = info.LastSendTime;
        network.Send(Call("shop"), Bytes("apples"), recorder);
        Assert.True(RunUntil(() => recorder.responses.Count == 1));
        Assert.True(info.LastSendTime > sentBefore);
        // Sending must not fire OnNetworkConnected a second time.
        Assert.Equal(1, recorder.connected);
    }

    [Fact]
    public void ReplyWhoseLengthComesInPiecesIsRead()
    {
        gateway.OnCall = (stream, connection, call, payload) =>
        {
            var reply = new MemoryStream();
            Gateway.Echo(reply, connection, call, payload);
            byte[] frame = reply.ToArray();
            // The reply goes out in two writes, and the first holds only 2 of the 4 length bytes,
            // so the client must keep reading across the 100 ms gap until the whole prefix is in.
            stream.Write(frame, 0, 2);
            Thread.Sleep(100);
            stream.Write(frame, 2, frame.Length - 2);
        };
        var network = Connect(Config());
        network.Send(Call("shop"), Bytes("apples"), recorder);

        Assert.True(RunUntil(() => recorder.responses.Count == 1));
        Assert.Equal("apples", Text(recorder.responses[0]));
    }

    [Fact]
    public void TlsRefusesAnUntrustedCertificate()
    {
        using (var key = RSA.Create(2048))
        {
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(System.Net.IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            gateway.Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }
        var config = Config();
        config.useSsl = true;
        config.logger = null;
        // With no retries, the test expects exactly one fatal error and no connected callback.
        config.retryCount = 0;
        var network = Create(config);
        network.Connect();

        Assert.True(RunUntil(() => recorder.fatal.Count == 1));
        Assert.Equal(0, recorder.connected);
    }

    [Fact]
    public void CallsWithoutALoggerReachTheirOwnListeners()
    {
        var config = Config();
        config.logger = null;
        var network = Connect(config);
        var frames = new List<byte[]>();
        // OnSend hands over each outgoing frame. The last assert checks that the first four bytes
        // hold the length of the rest, so a 30-byte frame starts with 26.
        network.OnSend = frames.Add;
        var first = new Recorder();
        var second = new Recorder();
        var mine = Call("chat");
        mine.tokenid = "mine";

        network.Send(Call("shop"), Bytes("apples"), first);
        network.Send(mine, Bytes("hello there"), second);
        // Both calls count as queued right after Send, before any frame runs, and the count is
        // back to zero once the later reply has arrived.
        Assert.Equal(2, network.NumberOfRequestsInQueue);
        Assert.True(RunUntil(() => second.responses.Count == 1));

        Assert.Equal(0, network.NumberOfRequestsInQueue);
        Assert.Equal("apples", Text(first.responses.Single()));
        // Echo gzips only when the call set supportsCompression, so compressed being true with the
        // text still "apples" shows the client unpacks the payload.
        Assert.True(first.responses[0].header.compressed);
        Assert.Equal("hello there", Text(second.responses.Single()));
        // The reply keeps the custom token "mine" and reaches only the second recorder.
        Assert.Equal("mine", second.responses[0].header.tokenid);
        Assert.Equal(2, frames.Count);
        Assert.Equal(frames[1].Length - 4, NetworkUtils.byteArrayToInt(frames[1].Take(4).ToArray()));
    }

    [Fact]
    public void CancelledCallsAreNeitherSentNorAnswered()
    {
        var release = new ManualResetEventSlim();
        gateway.OnCall = (stream, connection, call, payload) =>
        {
            // The gateway answers nothing until released. The test expects "gone" to stay at the
            // client meanwhile, since it never reaches gateway.Calls.
            release.Wait(10000);
            Gateway.Echo(stream, connection, call, payload);
        };
        var network = Connect(Config());
        var inFlight = network.Send(Call("late"), Bytes("a"), recorder);
        var queued = network.Send(Call("gone"), Bytes("b"), recorder);
        var kept = new Recorder();
        network.Send(Call("kept"), Bytes("c"), kept);
        Assert.True(RunUntil(() => gateway.Calls.Count == 1));

        queued.Cancel();
        inFlight.Cancel();
        // The queued call reads Cancelled at once. "late" was already sent, so the gateway still
        // logs it, but its reply must not reach the recorder.
        Assert.Equal(NetworkCallStatus.Cancelled, queued.Status);
        release.Set();
        Assert.True(RunUntil(() => kept.responses.Count == 1));

        Assert.Equal(new[] { "late", "kept" }, gateway.Calls.Select(call => call.service));
        Assert.Empty(recorder.responses);
    }

    [Fact]
    public void UnmatchedRepliesGoToPushHandlersOrTheErrorLog()
    {
        gateway.OnCall = (stream, connection, call, payload) =>
        {
            var push = new ServerClientMessageHeader();
            push.tokenid = "news";
            // No call carries the token "news", so this frame matches no waiting call.
            Gateway.Send(stream, push, Bytes("extra"));
            Gateway.Echo(stream, connection, call, payload);
        };
        var network = Connect(Config());
        network.Send(Call("a"), Bytes("x"), recorder);
        Assert.True(RunUntil(() => recorder.responses.Count == 1));
        // With no push handler, the unmatched frame is logged as one error naming its token. Once
        // a handler is added, the next one goes to the handler and the error count stays at one.
        Assert.Contains("news", recorder.errors.Single());

        var pushes = new List<NetworkResponse>();
        network.OnPushMessageReceived += pushes.Add;
        network.Send(Call("b"), Bytes("y"), recorder);
        Assert.True(RunUntil(() => recorder.responses.Count == 2));
        Assert.Equal("extra", Text(pushes.Single()));
        Assert.Single(recorder.errors);
    }

    [Fact]
    public void FlushSendsAndWaitsWithoutFrames()
    {
        gateway.OnCall = (stream, connection, call, payload) =>
        {
            if (call.service != "silent")
            {
                Gateway.Echo(stream, connection, call, payload);
            }
        };
        var network = Create(Config());
        // Before Connect, flushing gives false.
        Assert.False(network.FlushCallsBlocking(1, true));
        network.Connect();
        Assert.True(RunUntil(() => recorder.connected > 0));

        network.Send(Call("a"), Bytes("x"), recorder);
        network.Send(Call("b"), Bytes("y"), recorder);
        // No RunUntil drives frames here, so the flush itself must send both calls and take both
        // replies, which arrive in send order.
        Assert.True(network.FlushCallsBlocking(5, true));
        Assert.Equal(new[] { "x", "y" }, recorder.responses.Select(Text));

        network.Send(Call("silent"), Bytes("z"), recorder);
        // The "silent" call is never answered, so the flush gives false after its short wait.
        Assert.False(network.FlushCallsBlocking(0.5f));
    }
}
