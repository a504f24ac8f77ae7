using System.Linq;
using com.torvinex.network;
using com.torvinex.network.proto;
using GatewayStandIn;
using Xunit;

// Jobs 5-9: keep-alive, recovery, gateway control, pause, disconnect and dispose.
public class ConnectionTaskTests : NetworkTest
{
    [Fact]
    public void IdleConnectionPingsUnlessTurnedOff()
    {
        var config = Config();
        // With keepAliveTimer set, an idle connection must send a "ping" call that is answered,
        // leaving the queue empty and logging no errors.
        config.keepAliveTimer = 100;
        var network = Connect(config);
        Assert.True(RunUntil(() => gateway.Calls.Any(call => call.service == "ping") && network.NumberOfRequestsInQueue == 0));
        Assert.Empty(recorder.errors);

        // The setting is changed on the same config object after connecting, and the test expects
        // no further call within 0.5 s, so the client must read it live.
        config.keepAliveTimer = 0;
        int calls = gateway.Calls.Count;
        RunUntil(() => false, 0.5);
        Assert.Equal(calls, gateway.Calls.Count);
    }

    [Fact]
    public void NoGatewayEndsInDisconnect()
    {
        var config = Config();
        // The gateway stops listening before the connect, so every attempt fails. Even with 2
        // retries, the test expects one DISCONNECT fatal error, one disconnected callback and no
        // connected one.
        gateway.Dispose();
        config.retryCount = 2;
        Create(config).Connect();

        Assert.True(RunUntil(() => recorder.fatal.Count == 1));
        Assert.Equal(NetworkErrorType.DISCONNECT, recorder.fatal[0]);
        Assert.Equal(1, recorder.disconnected);
        Assert.Equal(0, recorder.connected);
    }

    [Fact]
    public void DroppedCallIsSentAgainAndAnsweredOnce()
    {
        gateway.OnCall = (stream, connection, call, payload) =>
        {
            // The first connection is closed on its first call, so the call can only be answered
            // after a reconnect. The gateway then logs it twice, while the recorder gets one reply
            // and the queue ends empty.
            if (connection == 1)
            {
                stream.Dispose();
            }
            else
            {
                Gateway.Echo(stream, connection, call, payload);
            }
        };
        var config = Config();
        config.responseTimeout = 300;
        config.retryCount = 1;
        var network = Connect(config);
        network.Send(Call("a"), Bytes("x"), recorder);

        Assert.True(RunUntil(() => recorder.responses.Count == 1));
        Assert.Empty(recorder.fatal);
        Assert.Equal(2, gateway.Calls.Count);
        Assert.Equal(0, network.NumberOfRequestsInQueue);
    }

    [Fact]
    public void CancelledCallIsDroppedOnRetry()
    {
        gateway.OnCall = (stream, connection, call, payload) =>
        {
            // "late" is never answered. After it is cancelled, the retry that follows the 300
            // timeout must drop it, so the gateway sees it once and then sees "next".
            if (call.service != "late")
            {
                Gateway.Echo(stream, connection, call, payload);
            }
        };
        var config = Config();
        config.responseTimeout = 300;
        var network = Connect(config);
        var late = network.Send(Call("late"), Bytes("x"), recorder);
        network.Send(Call("next"), Bytes("y"), recorder);
        Assert.True(RunUntil(() => gateway.Calls.Count == 1));
        late.Cancel();

        Assert.True(RunUntil(() => recorder.responses.Count == 1));
        Assert.Equal(new[] { "late", "next" }, gateway.Calls.Select(call => call.service));
    }

    [Fact]
    public void UnansweredCallEndsInTimeout()
    {
        // No call is ever answered. With one retry, the gateway gets the call twice before the
        // client gives up with TIMEOUT.
        gateway.OnCall = (stream, connection, call, payload) => { };
        var config = Config();
        config.responseTimeout = 200;
        config.retryCount = 1;
        var network = Connect(config);
        network.Send(Call("a"), Bytes("x"), recorder);

        Assert.True(RunUntil(() => recorder.fatal.Count == 1));
        Assert.Equal(NetworkErrorType.TIMEOUT, recorder.fatal[0]);
        Assert.Equal(2, gateway.Calls.Count);
    }

    [Fact]
    public void UndecodableFrameEndsInDecode()
    {
        // a header size of 100 in a frame of 8 bytes
        gateway.OnCall = (stream, connection, call, payload) => stream.Write(new byte[] { 0, 0, 0, 8, 0, 0, 0, 100, 1, 2, 3, 4 });
        var config = Config();
        // With one retry, the test still expects a single fatal error of kind DECODE.
        config.retryCount = 1;
        var network = Connect(config);
        network.Send(Call("a"), Bytes("x"), recorder);

        Assert.True(RunUntil(() => recorder.fatal.Count == 1));
        Assert.Equal(NetworkErrorType.DECODE, recorder.fatal[0]);
    }

    [Fact]
    public void WaitAndRetryResendsTheCall()
    {
        gateway.OnCall = (stream, connection, call, payload) =>
        {
            var reply = new ServerClientMessageHeader();
            reply.tokenid = call.tokenid;
            // Only the first connection answers GW_WAIT_AND_RETRY. A second logged call therefore
            // means the client resent on a new connection, and that reply carries the raw payload
            // "x" with GW_OK.
            reply.status = connection == 1 ? GatewayStatus.GW_WAIT_AND_RETRY : GatewayStatus.GW_OK;
            Gateway.Send(stream, reply, payload);
        };
        var network = Connect(Config());
        network.Send(Call("a"), Bytes("x"), recorder);

        Assert.True(RunUntil(() => recorder.responses.Count == 1));
        Assert.Equal(2, gateway.Calls.Count);
        Assert.Equal("x", Text(recorder.responses[0]));
    }

    [Fact]
    public void RedirectMovesTheGateway()
    {
        // The lambda reads redirectPort when each call arrives, so changing it later changes where
        // the next redirect points.
        int redirectPort = 0;
        gateway.OnCall = (stream, connection, call, payload) =>
        {
            var reply = new ServerClientMessageHeader();
            reply.status = GatewayStatus.GW_REDIRECT;
            reply.redirectHost = "127.0.0.1";
            reply.redirectPort = redirectPort;
            Gateway.Send(stream, reply, payload);
        };
        using (var other = new Gateway(0))
        {
            redirectPort = other.Port;
            var config = Config();
            var network = Connect(config);
            network.Send(Call("a"), Bytes("x"), recorder);

            Assert.True(RunUntil(() => recorder.responses.Count == 1));
            // The redirect rewrites port in the caller's config object, call "a" is resent to the
            // other gateway exactly once, and useSsl stays false for this port.
            Assert.Equal(other.Port, config.port);
            Assert.Equal("a", other.Calls.Single().service);
            Assert.False(config.useSsl);

            // The other gateway now redirects to 443 as well. The test only waits for the config
            // to switch useSsl on with port 443, not for a reply.
            redirectPort = 443;
            other.OnCall = gateway.OnCall;
            network.Send(Call("b"), Bytes("y"), recorder);
            Assert.True(RunUntil(() => config.useSsl));
            Assert.Equal(443, config.port);
        }
    }

    [Fact]
    public void PausedNetworkSendsNothingUntilResumed()
    {
        var network = Connect(Config());
        // After Pause, a call sent must stay off the wire for the whole 0.3 s.
        network.Pause();
        network.Send(Call("a"), Bytes("x"), recorder);
        RunUntil(() => false, 0.3);
        Assert.Empty(gateway.Calls);

        network.Resume();
        Assert.True(RunUntil(() => recorder.responses.Count == 1));
    }

    [Fact]
    public void DisconnectEmptiesTheQueueAndDisposeCloses()
    {
        // Nothing is answered, so when Disconnect runs, "a" is in flight and "b" is still queued.
        gateway.OnCall = (stream, connection, call, payload) => { };
        var network = Connect(Config());
        network.Send(Call("a"), Bytes("x"), recorder);
        network.Send(Call("b"), Bytes("y"), recorder);
        Assert.True(RunUntil(() => gateway.Calls.Count == 1));

        network.Disconnect();
        // Disconnect takes effect without any frame: the queue is emptied, one disconnected
        // callback fires, and the state is NotConnected.
        Assert.Equal(0, network.NumberOfRequestsInQueue);
        Assert.Equal(1, recorder.disconnected);
        Assert.Equal(NetworkState.NotConnected, network.State);

        // Connect works again after Disconnect and fires a second connected callback.
        network.Connect();
        Assert.True(RunUntil(() => recorder.connected == 2));
        var connection = network.ConnectionInfo;
        network.Dispose();
        // After Dispose, the network converts to false, and the info fetched before Dispose
        // reports NotConnected.
        Assert.False(network);
        Assert.Equal(NetworkState.NotConnected, connection.State);
    }
}
