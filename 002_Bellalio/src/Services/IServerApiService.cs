/*
 * Client for a server instance's HTTP and WebSocket API, where calls are addressed by port. It
 * holds an auth token, checks health, status and identity, starts and stops the server, and sends
 * messages. WebSocket events arrive as a string paired with a JsonElement.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Bellalio.Models;

namespace Bellalio.Services;

public interface IServerApiService : IDisposable
{
    event Action<string, System.Text.Json.JsonElement>? OnWebSocketEvent;

    bool IsWebSocketConnected { get; }
    bool IsWebSocketEndpointUnavailable { get; }

    /// <summary>
    /// Resets the state behind IsWebSocketEndpointUnavailable.
    /// </summary>
    void ResetWebSocketEndpointState();
    void SetAuthToken(string? token);
    Task<ServerHealthResponse?> GetHealthAsync(int port);
    Task<ServerStatusResponse?> GetStatusAsync(int port);
    Task<ServerIdentityResponse?> GetIdentityAsync(
        int port,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike GetIdentityAsync, which returns the identity response, this compares against
    /// expectedInstanceId and returns a ProbeIdentityResult.
    /// </summary>
    Task<ProbeIdentityResult> ProbeIdentityAsync(
        int port,
        string expectedInstanceId,
        CancellationToken cancellationToken = default);
    Task<bool> StartAsync(int port);
    Task<bool> StopAsync(int port);
    Task<SendResultStatus> SendMessageAsync(int port, string to, string message);
    Task<SendResultStatus> SendMessageAsync(
        int port,
        string to,
        string message,
        IReadOnlyList<CampaignAttachment>? attachments);
    /// <summary>
    /// The full overload adds a per-call authToken beside the one set by SetAuthToken, plus
    /// cancellation. The two shorter overloads take neither.
    /// </summary>
    Task<SendResultStatus> SendMessageAsync(
        int port,
        string to,
        string message,
        IReadOnlyList<CampaignAttachment>? attachments,
        string? authToken,
        CancellationToken cancellationToken = default);
    Task ConnectWebSocketAsync(int port, CancellationToken cancellationToken = default);
    Task DisconnectWebSocketAsync();
}

/// <summary>
/// Separates a server that answers with the expected id, one that answers with another id, an HTTP
/// error and a failure to communicate at all.
/// </summary>
public enum ProbeIdentityResult
{
    Responding,
    UnexpectedIdentity,
    HttpError,
    CommunicationError
}

/// <summary>
/// Unauthorized is separate from Failed, so a caller can tell an auth problem from other send
/// failures.
/// </summary>
public enum SendResultStatus
{
    Sent,
    Pending,
    Failed,
    Unauthorized
}
