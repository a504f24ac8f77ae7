using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using com.torvinex.network;
using com.torvinex.network.proto;
using GatewayStandIn;
using UnityEngine;
using Xunit;

// The engine's frame step is one thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A gateway on 127.0.0.1 for each test, networks made as the game makes them, and frames run as the engine runs them.
public abstract class NetworkTest : IDisposable
{
    protected readonly Gateway gateway = new Gateway(0);
    protected readonly Recorder recorder = new Recorder();
    readonly List<DalneTec> networks = new List<DalneTec>();

    static NetworkTest()
    {
        // The test runner blocks thread-pool threads that the connection's read callbacks need.
        ThreadPool.SetMinThreads(16, 16);
    }

    protected NetworkConfiguration Config()
    {
        var config = new NetworkConfiguration();
        config.host = "127.0.0.1";
        config.port = gateway.Port;
        config.useSsl = false;
        config.logger = recorder;
        config.keepAliveTimer = 0;
        config.retryWaitTime = 50;
        return config;
    }

    protected DalneTec Create(NetworkConfiguration config)
    {
        var network = DalneTec.Create(config);
        networks.Add(network);
        network.NetworkListener = recorder;
        network.OnFatalError = recorder.fatal.Add;
        return network;
    }

    protected DalneTec Connect(NetworkConfiguration config)
    {
        var network = Create(config);
        network.Connect();
        Assert.True(RunUntil(() => recorder.connected > 0));
        return network;
    }

    // Runs frames until the condition holds or the time is up; says whether it holds.
    protected static bool RunUntil(Func<bool> condition, double seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            MonoBehaviour.RunFrame();
            Thread.Sleep(2);
        }
        return condition();
    }

    protected static ClientServerMessageHeader Call(string service)
    {
        var header = new ClientServerMessageHeader();
        header.service = service;
        return header;
    }

    protected static byte[] Bytes(string text)
    {
        return Encoding.UTF8.GetBytes(text);
    }

    protected static string Text(NetworkResponse response)
    {
        return Encoding.UTF8.GetString(response.payload);
    }

    public void Dispose()
    {
        foreach (var network in networks)
        {
            network.Dispose();
        }
        gateway.Dispose();
    }
}
