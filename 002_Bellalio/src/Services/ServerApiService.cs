using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Bellalio.Models;

namespace Bellalio.Services;

public class ServerApiService : IServerApiService, IDisposable
{
    /// <summary>
    /// Static, so every instance shares the same client and connection pool; when the 10 s timeout
    /// elapses, HttpClient throws an OperationCanceledException-derived exception, which
    /// ProbeIdentityAsync tells apart from caller cancellation.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };
    /// <summary>
    /// Only the SendMessageAsync overload that takes an authToken uses this client, which gives
    /// that send 30 s before it times out.
    /// </summary>
    private static readonly HttpClient SharedSendHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// Set by SetAuthToken and added by ApplyAuth to every GET/POST built through SendAsync;
    /// SendInternalAsync never reads it.
    /// </summary>
    private string? _authToken;
    private ClientWebSocket? _webSocket;
    private CancellationTokenSource? _wsCts;
    private Task? _receiveTask;
    /// <summary>
    /// Single-slot semaphore so only one DisconnectWebSocketAsync teardown runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _wsLock = new(1, 1);
    private volatile bool _disposed;
    /// <summary>
    /// Starts true; the receive loop's finally asks for a reconnect only when this is false,
    /// auto-reconnect is enabled and the service is not disposed.
    /// </summary>
    private volatile bool _wsIntentionalDisconnect = true;
    private volatile bool _wsAutoReconnectEnabled;
    private CancellationTokenSource? _wsReconnectCts;
    /// <summary>
    /// Lock object so cancelling, disposing and nulling _wsReconnectCts happen as one step, whether
    /// they come from DisconnectWebSocketAsync or from Dispose.
    /// </summary>
    private readonly object _wsReconnectGate = new();
    /// <summary>
    /// Camel case turns C# names into keys such as "instanceId" on write; on read, matching stays
    /// case-sensitive against those camel-case names, because case-insensitive matching is not
    /// enabled.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public ServerApiService()
    {
        // NetworkChange raises a static event, which keeps this instance reachable until Dispose
        // removes the handler.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
    }

    private void OnNetworkAvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        // A retomada de rede não abre WS.
    }

    public event Action<string, JsonElement>? OnWebSocketEvent;
    /// <summary>
    /// Fixed values: the service always reports no WebSocket connection and an unavailable
    /// endpoint.
    /// </summary>
    public bool IsWebSocketConnected => false;
    public bool IsWebSocketEndpointUnavailable => true;

    private HttpClient _httpClient => SharedHttpClient;
    private HttpClient _sendHttpClient => SharedSendHttpClient;

    private string GetBaseUrl(int port) => $"http://localhost:{port}";

    // ---- Autenticação (JWT Bearer) ----
    public void SetAuthToken(string token) => _authToken = token;

    /// <summary>
    /// A null, empty or whitespace token leaves the request without an Authorization header, so the
    /// server sees an anonymous call.
    /// </summary>
    private void ApplyAuth(HttpRequestMessage request)
    {
        if (!string.IsNullOrWhiteSpace(_authToken))
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _authToken);
    }

    // -------- Helpers de requisição: todas passam pelo header de autenticação --------
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent? content = null, CancellationToken cancellationToken = default)
    {
        // The request, and the content attached to it, are disposed once this method returns; the
        // response goes back to the caller.
        using var request = new HttpRequestMessage(method, url) { Content = content };
        ApplyAuth(request);
        return await _httpClient.SendAsync(request, cancellationToken);
    }

    private async Task<HttpResponseMessage> PostAsync(string url, CancellationToken cancellationToken = default)
        => await SendAsync(HttpMethod.Post, url, cancellationToken: cancellationToken);

    private async Task<HttpResponseMessage> GetAsync(string url, CancellationToken cancellationToken = default)
        => await SendAsync(HttpMethod.Get, url, cancellationToken: cancellationToken);

    /// <summary>
    /// A non-2xx status or any exception, including the 10 s timeout, gives null; a body of the
    /// JSON literal null also deserializes to null.
    /// </summary>
    public async Task<ServerHealthResponse?> GetHealthAsync(int port)
    {
        try
        {
            var response = await GetAsync($"{GetBaseUrl(port)}/health");
            if (!response.IsSuccessStatusCode) return null;
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<ServerHealthResponse>(json, _jsonOptions);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erro ao obter health da porta {Port}", port);
            return null;
        }
    }

    public async Task<ServerStatusResponse?> GetStatusAsync(int port)
    {
        try
        {
            var response = await GetAsync($"{GetBaseUrl(port)}/status");
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read through SafeReadBodyAsync, so only sanitized text reaches
                // the warning.
                var body = await SafeReadBodyAsync(response);
                Serilog.Log.Warning("Status falhou na porta {Port}: {StatusCode} {Body}", port, (int)response.StatusCode, body);
                return null;
            }
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<ServerStatusResponse>(json, _jsonOptions);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erro ao obter status da porta {Port}", port);
            return null;
        }
    }

    /// <summary>
    /// Unlike GetHealthAsync, every OperationCanceledException is rethrown here, so an HttpClient
    /// timeout also reaches the caller as an exception instead of becoming null.
    /// </summary>
    public async Task<ServerIdentityResponse?> GetIdentityAsync(int port, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await GetAsync($"{GetBaseUrl(port)}/identity", cancellationToken);
            if (!response.IsSuccessStatusCode) return null;
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            return JsonSerializer.Deserialize<ServerIdentityResponse>(json, _jsonOptions);
        }
        catch (OperationCanceledException)
        {
            // Cancelamento do chamador — propaga.
            throw;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erro ao obter identidade da porta {Port}", port);
            return null;
        }
    }

    /// <summary>
    /// Maps the /identity call to four outcomes: Responding on a match, UnexpectedIdentity for an
    /// empty, unparsable or mismatched body, HttpError for a non-2xx status, and CommunicationError
    /// for a network failure or timeout.
    /// </summary>
    public async Task<ProbeIdentityResult> ProbeIdentityAsync(
        int port,
        string expectedInstanceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await GetAsync($"{GetBaseUrl(port)}/identity", cancellationToken);

            // Qualquer status HTTP diferente de 2xx é tratado como HttpError.
            if (!response.IsSuccessStatusCode)
                return ProbeIdentityResult.HttpError;

            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            // Resposta vazia ou JSON que não desserializa: identidade inesperada.
            if (string.IsNullOrWhiteSpace(body))
                return ProbeIdentityResult.UnexpectedIdentity;

            ServerIdentityResponse? identity;
            try
            {
                // Only JsonException is caught locally; malformed JSON then counts as a wrong
                // identity rather than as a communication failure.
                identity = JsonSerializer.Deserialize<ServerIdentityResponse>(body, _jsonOptions);
            }
            catch (JsonException)
            {
                return ProbeIdentityResult.UnexpectedIdentity;
            }

            if (identity == null || string.IsNullOrWhiteSpace(identity.InstanceId))
                return ProbeIdentityResult.UnexpectedIdentity;

            // The comparison is ordinal and case-sensitive, so a server reporting "abc" when "ABC"
            // is expected gives UnexpectedIdentity.
            return string.Equals(identity.InstanceId, expectedInstanceId, StringComparison.Ordinal)
                ? ProbeIdentityResult.Responding
                : ProbeIdentityResult.UnexpectedIdentity;
        }
        catch (OperationCanceledException)
        {
            // Cancelamento do chamador propaga; timeout do HTTP conta como falha de comunicação.
            if (cancellationToken.IsCancellationRequested)
                throw;
            // Reached when the 10 s HttpClient timeout fires while the caller's token is still not
            // cancelled.
            return ProbeIdentityResult.CommunicationError;
        }
        catch (Exception ex)
        {
            // Porta ainda fechada (ConnectionRefused na cadeia de InnerException) é logada em Debug;
            // qualquer outra falha fica como Warning.
            if (IsConnectionRefused(ex))
                Serilog.Log.Debug(ex, "Erro na sonda de identidade na porta {Port}", port);
            else
                Serilog.Log.Warning(ex, "Erro na sonda de identidade na porta {Port}", port);
            return ProbeIdentityResult.CommunicationError;
        }
    }

    /// <summary>
    /// Detecta SocketException com SocketErrorCode.ConnectionRefused, sobe na cadeia de
    /// InnerException.
    /// </summary>
    private static bool IsConnectionRefused(Exception ex)
    {
        // Walks only the single InnerException chain; an HttpRequestException that wraps a
        // SocketException with ConnectionRefused returns true at the second step.
        Exception? current = ex;
        while (current != null)
        {
            if (current is SocketException socketEx && socketEx.SocketErrorCode == SocketError.ConnectionRefused)
                return true;
            current = current.InnerException;
        }
        return false;
    }

    /// <summary>
    /// True only for a 2xx reply; a refused connection, a timeout or any other exception is logged
    /// and gives false.
    /// </summary>
    public async Task<bool> StartAsync(int port)
    {
        try
        {
            var response = await PostAsync($"{GetBaseUrl(port)}/start");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erro ao iniciar servidor na porta {Port}", port);
            return false;
        }
    }

    public async Task<bool> StopAsync(int port)
    {
        try
        {
            var response = await PostAsync($"{GetBaseUrl(port)}/stop");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erro ao parar servidor na porta {Port}", port);
            return false;
        }
    }

    /// <summary>
    /// Both short overloads use the 10 s client and send no Authorization header, because
    /// SendInternalAsync applies only its own authToken argument.
    /// </summary>
    public async Task<SendResultStatus> SendMessageAsync(int port, string to, string message)
        => await SendInternalAsync(_httpClient, port, to, message, null);

    public async Task<SendResultStatus> SendMessageAsync(
        int port,
        string to,
        string message,
        IReadOnlyList<CampaignAttachment>? attachments)
        => await SendInternalAsync(_httpClient, port, to, message, attachments);

    public async Task<SendResultStatus> SendMessageAsync(
        int port, string to, string message,
        IReadOnlyList<CampaignAttachment>? attachments,
        string authToken,
        CancellationToken cancellationToken = default)
        => await SendInternalAsync(_sendHttpClient, port, to, message, attachments, authToken, cancellationToken);

    private async Task<SendResultStatus> SendInternalAsync(
        HttpClient client,
        int port,
        string to,
        string message,
        IReadOnlyList<CampaignAttachment>? attachments,
        string? authToken = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            object payload;
            // A null or empty attachment list sends only "to" and "message"; the "attachments" key
            // is left out entirely.
            if (attachments != null && attachments.Count > 0)
            {
                // Anonymous objects with names that are already lowercase; each attachment type
                // goes out as its enum member name in upper case.
                payload = new
                {
                    to,
                    message,
                    attachments = attachments.Select(a => new
                    {
                        type = a.Type.ToString().ToUpperInvariant(),
                        filePath = a.FilePath,
                        url = a.Url,
                        displayName = a.DisplayName
                    }).ToList()
                };
            }
            else
            {
                payload = new { to, message };
            }

            var json = JsonSerializer.Serialize(payload, _jsonOptions);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, $"{GetBaseUrl(port)}/send") { Content = content };

            // O token da campanha, quando informado, vai no header Authorization.
            if (!string.IsNullOrWhiteSpace(authToken))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken);

            // Status checks run in a fixed order: 202 returns Sent without reading the body, then
            // 401, then any other 2xx is read for a pending marker, and everything else is Failed.
            var response = await client.SendAsync(request, cancellationToken);

            // 202 Accepted: enfileirado com sucesso.
            if (response.StatusCode == HttpStatusCode.Accepted)
                return SendResultStatus.Sent;

            // 401 Unauthorized: token rejeitado; o chamador decide se renova e retenta.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Serilog.Log.Warning("Send falhou na porta {Port}: 401 Unauthorized", port);
                return SendResultStatus.Unauthorized;
            }

            // Outros 2xx: o corpo pode indicar envio pendente.
            if (response.IsSuccessStatusCode)
            {
                // The raw body is used here rather than the sanitized one, so the JSON can still
                // be parsed for a pending marker.
                var raw = await ReadRawBodyAsync(response);
                // For example, 200 with {"data":{"status":"pending"}} gives Pending, while 200
                // with {"pending":false} or a non-JSON body gives Sent.
                return IndicatesPending(raw) ? SendResultStatus.Pending : SendResultStatus.Sent;
            }

            var body = await SafeReadBodyAsync(response);
            Serilog.Log.Warning("Send falhou na porta {Port}: {StatusCode} {Body}", port, (int)response.StatusCode, body);
            return SendResultStatus.Failed;
        }
        catch (OperationCanceledException)
        {
            // Rethrown without checking the caller's token, so both cancellation and the client's
            // own timeout reach the campaign code as exceptions.
            throw;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erro ao enviar mensagem via porta {Port}", port);
            return SendResultStatus.Failed;
        }
    }

    public Task ConnectWebSocketAsync(int port, CancellationToken cancellationToken = default)
    {
        // O WebSocket está desativado; nada a conectar.
        return Task.CompletedTask;
    }

    public void ResetWebSocketEndpointState()
    {
        // Como a conexão está desligada na partida, não há estado de "endpoint indisponível" a limpar.
    }

    private void ScheduleWebSocketReconnect()
    {
    }

    /// <summary>
    /// The flags are set before waiting for the lock, so a receive loop that ends meanwhile won't
    /// schedule a reconnect; the reconnect source is cancelled under its own gate.
    /// </summary>
    public async Task DisconnectWebSocketAsync()
    {
        if (_disposed) return;

        _wsIntentionalDisconnect = true;
        _wsAutoReconnectEnabled = false;
        lock (_wsReconnectGate)
        {
            _wsReconnectCts?.Cancel();
            _wsReconnectCts?.Dispose();
            _wsReconnectCts = null;
        }

        var lockTaken = false;
        try
        {
            await _wsLock.WaitAsync();
            // Marks that the wait succeeded, so the finally block releases only a slot that was
            // actually taken.
            lockTaken = true;

            // Checked again after the wait, because Dispose may have run while this call was
            // waiting for the lock.
            if (_disposed) return;
            await DisconnectWebSocketInternalAsync();
        }
        finally
        {
            if (lockTaken) _wsLock.Release();
        }
    }

    /// <summary>
    /// Expects _wsLock to be held. Cancelling first makes the receive loop leave ReceiveAsync, and
    /// the close handshake then uses CancellationToken.None so the token that was just cancelled
    /// can't abort it.
    /// </summary>
    private async Task DisconnectWebSocketInternalAsync()
    {
        _wsCts?.Cancel();

        try
        {
            if (_webSocket?.State == WebSocketState.Open)
            {
                await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client disconnect", CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erro ao fechar WebSocket");
        }

        try
        {
            if (_receiveTask != null)
            {
                // Waits at most 2000 ms; if the receive loop hasn't finished by then, teardown
                // goes ahead and disposes the socket under it.
                await Task.WhenAny(_receiveTask, Task.Delay(2000));
            }
        }
        catch
        {
        }

        _wsCts?.Dispose();
        _wsCts = null;
        _receiveTask = null;
        _webSocket?.Dispose();
        _webSocket = null;
    }

    /// <summary>
    /// Reads 4096-byte frames and appends their text to messageBuffer until EndOfMessage; each
    /// complete message is parsed as JSON with an "event" string and an optional "data" value.
    /// </summary>
    private async Task ReceiveWebSocketLoop(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[4096];
        var messageBuffer = new StringBuilder();

        try
        {
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);

                // A close frame ends the loop, which goes straight to the finally cleanup.
                if (result.MessageType == WebSocketMessageType.Close)
                    break;

                messageBuffer.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));

                if (result.EndOfMessage)
                {
                    var message = messageBuffer.ToString();
                    messageBuffer.Clear();

                    try
                    {
                        using var doc = JsonDocument.Parse(message);
                        var root = doc.RootElement;

                        // Messages without an "event" property are dropped without logging; parse
                        // errors are logged, and the loop keeps reading.
                        if (root.TryGetProperty("event", out var eventProp))
                        {
                            var eventName = eventProp.GetString() ?? "";
                            // When "data" is absent, handlers get a default JsonElement, whose
                            // ValueKind is Undefined.
                            var dataElement = default(JsonElement);

                            if (root.TryGetProperty("data", out var dataProp))
                            {
                                // Clonar para não depender do ciclo de vida do doc
                                using var dataDoc = JsonDocument.Parse(dataProp.GetRawText());
                                dataElement = dataDoc.RootElement.Clone();
                            }

                            // Handlers run on the receive loop's thread; an exception they throw
                            // is caught by the inner catch and logged, and receiving goes on.
                            OnWebSocketEvent?.Invoke(eventName, dataElement);
                        }
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "Erro ao processar mensagem WebSocket");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "WebSocket desconectado");
        }
        finally
        {
            messageBuffer.Clear();
            try
            {
                // Shared fields are cleared only if they still hold this socket, so a newer
                // connection set up in the meantime keeps its state; the check repeats after
                // Dispose for the same reason.
                if (ReferenceEquals(_webSocket, socket))
                {
                    socket.Dispose();
                    if (ReferenceEquals(_webSocket, socket))
                    {
                        _webSocket = null;
                        _wsCts?.Dispose();
                        _wsCts = null;
                        _receiveTask = null;
                    }
                }
                else
                {
                    try { socket.Dispose(); } catch { }
                }
            }
            catch
            {
            }

            // The reconnect branch needs all three conditions: not disposed, not an intentional
            // disconnect, and auto-reconnect enabled.
            if (!_disposed && !_wsIntentionalDisconnect && _wsAutoReconnectEnabled)
            {
                Serilog.Log.Warning("WebSocket caiu; agendando reconexão automática");
                ScheduleWebSocketReconnect();
            }
        }
    }

    /// <summary>
    /// The flags are set first so the receive loop's finally won't ask for a reconnect; then the
    /// static handler is removed, both token sources are cancelled, and the thread blocks up to 2 s
    /// for the receive task.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _wsIntentionalDisconnect = true;
        _wsAutoReconnectEnabled = false;

        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;

        lock (_wsReconnectGate)
        {
            _wsReconnectCts?.Cancel();
            _wsReconnectCts?.Dispose();
            _wsReconnectCts = null;
        }

        _wsCts?.Cancel();

        try
        {
            if (_receiveTask != null && !_receiveTask.IsCompleted)
                Task.WaitAny(_receiveTask, Task.Delay(2000));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Falha ao aguardar tarefa de recebimento no Dispose");
        }

        // Each dispose has its own try, so a failure in one is logged without skipping the rest;
        // the static HttpClients stay open for other instances.
        try
        {
            _webSocket?.Dispose();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Falha ao descartar WebSocket no Dispose");
        }

        try
        {
            _wsCts?.Dispose();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Falha ao descartar CancellationTokenSource do WebSocket no Dispose");
        }

        _webSocket = null;
        _wsCts = null;
        _receiveTask = null;
    }

    /// <summary>
    /// Whitespace bodies and read failures both become an empty string; any other body passes
    /// through LogSanitizer.SanitizeBodyForLog before it is logged.
    /// </summary>
    private static async Task<string> SafeReadBodyAsync(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(body))
                return string.Empty;

            return Helpers.LogSanitizer.SanitizeBodyForLog(body);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the body as received, for parsing only; a read failure becomes an empty string,
    /// which IndicatesPending treats as not pending.
    /// </summary>
    private static async Task<string> ReadRawBodyAsync(HttpResponseMessage response)
    {
        try
        {
            return await response.Content.ReadAsStringAsync() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Empty or invalid JSON counts as not pending, so SendInternalAsync reports Sent.
    /// </summary>
    private static bool IndicatesPending(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(body);
            return ContainsPendingIndicator(doc.RootElement);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Depth-first search through every object and array: true if any object has "pending": true,
    /// or a "status"/"statusName" string equal to PENDING in any case. For example,
    /// [{"x":{"statusName":"Pending"}}] gives true.
    /// </summary>
    private static bool ContainsPendingIndicator(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var prop in element.EnumerateObject())
                {
                    // Property names match case-sensitively, and the value must be the JSON
                    // literal true; a key "Pending", or "pending":"true" as a string, does not
                    // count.
                    if (prop.NameEquals("pending"))
                    {
                        if (prop.Value.ValueKind == JsonValueKind.True)
                            return true;
                    }
                    if (prop.NameEquals("status") || prop.NameEquals("statusName"))
                    {
                        if (prop.Value.ValueKind == JsonValueKind.String
                            && string.Equals(prop.Value.GetString(), "PENDING", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    if (ContainsPendingIndicator(prop.Value))
                        return true;
                }
                return false;

            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    if (ContainsPendingIndicator(item))
                        return true;
                }
                return false;

            default:
                return false;
        }
    }
}
