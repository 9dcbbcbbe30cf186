using CalneRel.Services;

namespace CalneRel.Services.Interfaces;

/// <summary>
/// Interface for HTTP server service to handle JSON receipt POST requests
/// </summary>
public interface IHttpServerService
{
    /// <summary>
    /// Start the HTTP server on the specified port
    /// </summary>
    /// <param name="port">Port number to listen on (default: 8080)</param>
    /// <returns>Task</returns>
    Task StartAsync(int port = 8080);

    /// <summary>
    /// Stop the HTTP server
    /// </summary>
    /// <returns>Task</returns>
    Task StopAsync();

    /// <summary>
    /// Check if server is running
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Number of requests currently being handled (in flight).
    /// </summary>
    int ActiveRequests { get; }

    /// <summary>
    /// Server URL (localhost)
    /// </summary>
    string ServerUrl { get; }

    /// <summary>
    /// Server URL for local network access
    /// </summary>
    string LocalNetworkUrl { get; }

    /// <summary>True when the server is exposed to the local network.</summary>
    bool IsLanExposed { get; }

    /// <summary>
    /// Event raised when a JSON receipt POST has been received and processed.
    /// </summary>
    event EventHandler<JsonReceiptReceivedEventArgs> JsonReceiptReceived;

    /// <summary>
    /// Event raised when a test connection is received
    /// </summary>
    event EventHandler<TestConnectionEventArgs> TestConnectionRequested;
}
