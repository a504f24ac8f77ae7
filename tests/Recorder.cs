/*
 * Counts connection events and keeps fatal errors, replies and error log lines so tests can check
 * them; each test's networks share one instance as listener, logger and fatal-error sink.
 */
using System.Collections.Generic;
using com.torvinex.network;

// What the network hands to the game: connection events, fatal errors, replies and error log lines.
public class Recorder : NetworkListener, INetworkResponseListener, INetworkLoggable
{
    /// <summary>
    /// Connect waits for this to rise above zero.
    /// </summary>
    public int connected;
    public int disconnected;
    /// <summary>
    /// Filled through each network's OnFatalError delegate.
    /// </summary>
    public readonly List<NetworkErrorType> fatal = new List<NetworkErrorType>();
    public readonly List<NetworkResponse> responses = new List<NetworkResponse>();
    public readonly List<string> errors = new List<string>();

    public void OnNetworkConnected()
    {
        connected++;
    }

    public void OnNetworkDisconnected()
    {
        disconnected++;
    }

    public void OnNetworkResponse(NetworkResponse response)
    {
        responses.Add(response);
    }

    public int TimeoutMilliseconds
    {
        get { return 0; }
    }

    /// <summary>
    /// Ordinary log lines are dropped.
    /// </summary>
    public void LogNetwork(string message)
    {
    }

    public void LogNetworkError(string message)
    {
        errors.Add(message);
    }
}
