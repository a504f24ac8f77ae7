// The host's part: runs the engine's frames and makes the game's calls.
// dotnet run --project example -- HOST PORT [ssl]
// Each line typed is one call: the first word is the service, the rest the payload.
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using com.torvinex.network;
using com.torvinex.network.proto;
using UnityEngine;

class Program : NetworkListener, INetworkLoggable, INetworkResponseListener
{
    static void Main(string[] args)
    {
        // args[0] is the host and args[1] the port; TLS is used only when a third argument is
        // exactly "ssl". Fewer than two arguments throws before anything connects.
        var config = new NetworkConfiguration();
        config.host = args[0];
        config.port = int.Parse(args[1]);
        config.useSsl = args.Length > 2 && args[2] == "ssl";
        var host = new Program();
        // The one Program instance is the logger, the connection listener and, in Send below, the
        // listener for every reply.
        config.logger = host;

        var network = DalneTec.Create(config);
        network.NetworkListener = host;
        bool fatal = false;
        network.OnFatalError = (error) =>
        {
            Console.WriteLine("fatal error: " + error);
            fatal = true;
        };
        network.OnPushMessageReceived += (push) =>
            Console.WriteLine("push " + push.header.tokenid + ": " + Encoding.UTF8.GetString(push.payload));
        network.Connect();

        var lines = new BlockingCollection<string>();
        // Console input is read on its own background thread so that a blocked ReadLine never
        // stops the frame loop; CompleteAdding marks the end of input once ReadLine returns null.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Add(line);
            }
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        // The loop ends on a fatal error, once input has ended and no call is left in the queue,
        // or 10 seconds after input ended even with calls still waiting.
        DateTime deadline = DateTime.MaxValue;
        while (!fatal && DateTime.UtcNow < deadline && !(lines.IsCompleted && network.NumberOfRequestsInQueue == 0))
        {
            string line;
            while (lines.TryTake(out line))
            {
                // Splitting into at most two parts keeps the spaces in the payload: "shop buy
                // apples" gives service "shop" and payload "buy apples", and a one-word line sends
                // an empty payload.
                string[] words = line.Split(new[] { ' ' }, 2);
                var header = new ClientServerMessageHeader();
                header.service = words[0];
                network.Send(header, Encoding.UTF8.GetBytes(words.Length > 1 ? words[1] : ""), host);
            }
            if (lines.IsCompleted && deadline == DateTime.MaxValue)
            {
                deadline = DateTime.UtcNow.AddSeconds(10);
            }
            // Coroutines advance only inside RunFrame, so nothing that runs as one makes progress
            // during the sleep.
            MonoBehaviour.RunFrame();
            Thread.Sleep(16);
        }
        network.Dispose();
    }

    public void OnNetworkConnected()
    {
        Console.WriteLine("connected");
    }

    public void OnNetworkDisconnected()
    {
        Console.WriteLine("disconnected");
    }

    public void LogNetwork(string message)
    {
        Console.WriteLine("log: " + message);
    }

    public void LogNetworkError(string message)
    {
        Console.WriteLine("error: " + message);
    }

    public void OnNetworkResponse(NetworkResponse response)
    {
        Console.WriteLine("reply " + response.header.tokenid + ": " + Encoding.UTF8.GetString(response.payload));
    }

    public int TimeoutMilliseconds
    {
        get { return 0; }
    }
}
