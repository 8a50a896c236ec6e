/*
 * Creates and reads Pix invoices on the Cora API over mutual TLS, using a client certificate
 * fetched from Cloudflare R2 and a bearer token obtained with that certificate. Each public call
 * follows the same path. It reads the first row of the cora table, gets or reuses the certificate,
 * and builds a new HttpClient that presents it. It then gets or reuses a token through that client
 * and calls the invoice endpoint. A 401 from the invoice endpoint clears the cached token and the
 * call is retried once with a fresh one. The certificate and token caches live in instance fields,
 * keyed by environment and client id, and one semaphore guards both.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;
using Bellalio.Services;
using MySqlConnector;
using Serilog;

namespace Bellalio.Services;

/// <summary>
/// Settings built by LoadConfigAsync from the cora table. Homologacao selects both the official
/// stage host and the "homologacao" certificate folder in R2.
/// </summary>
public class CoraConfig
{
    public bool Homologacao { get; set; } = true;
    public string ClientId { get; set; } = string.Empty;
    /// <summary>
    /// Optional API host. It is ignored when it is blank, points at the developer portal, or holds
    /// nothing besides "/v2". In those cases the official host for the environment is used.
    /// </summary>
    public string ApiReference { get; set; } = string.Empty;
}

/// <summary>
/// Invoice fields read by ParseInvoice. A field missing from the response stays empty, null or 0.
/// </summary>
public class CoraInvoiceResult
{
    public string InvoiceId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? PixEmv { get; set; }
    public DateTime? DueDate { get; set; }
    public long TotalAmount { get; set; }
}

public class CoraService : ICoraService
{
    /// <summary>
    /// Shared by GetCertificateCachedAsync and GetTokenCachedAsync and held across their network
    /// calls. Concurrent callers therefore wait for one download or token request instead of each
    /// making their own.
    /// </summary>
    private readonly SemaphoreSlim _authCacheLock = new(1, 1);
    /// <summary>
    /// Reused only while both _certificateCacheHomologacao and _certificateCacheClientId match the
    /// current config.
    /// </summary>
    private X509Certificate2? _certificateCache;
    private bool _certificateCacheHomologacao;
    private string? _certificateCacheClientId;
    private string? _tokenCache;
    /// <summary>
    /// MinValue makes the expiry check fail until a token has been stored.
    /// </summary>
    private DateTime _tokenCacheExpiresUtc = DateTime.MinValue;
    private bool _tokenCacheHomologacao;
    private string? _tokenCacheClientId;

    /// <summary>
    /// Fallback host, used only when NormalizeApiBase returns null for ApiReference.
    /// </summary>
    private static string OfficialTokenBaseUrl(CoraConfig config) =>
        config.Homologacao
            ? "https://matls-clients.api.stage.cora.com.br"
            : "https://matls-clients.api.cora.com.br";

    /// <summary>
    /// Host da API usado para obter o token. O campo cora.apiReference deve ser o host da API,
    /// nunca o portal do desenvolvedor.
    /// </summary>
    private static string TokenBaseUrl(CoraConfig config) => ResolveApiHost(config);

    /// <summary>
    /// Prefers the normalized ApiReference and otherwise uses the official host. Token and invoice
    /// URLs both derive from this, so they always hit the same host.
    /// </summary>
    private static string ResolveApiHost(CoraConfig config)
    {
        var host = NormalizeApiBase(config.ApiReference);
        if (!string.IsNullOrEmpty(host))
            return host!;

        return OfficialTokenBaseUrl(config).TrimEnd('/');
    }

    private static string? NormalizeApiBase(string? apiReference)
    {
        // Trims whitespace first and then trailing slashes, so " X/v2/ " becomes "X/v2" before the
        // suffix check.
        var host = apiReference?.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(host))
            return null;

        if (host.Contains("developers.cora.com.br", StringComparison.OrdinalIgnoreCase))
            return null;

        // "X/v2" becomes "X". This keeps InvoicesBaseUrl from producing "X/v2/v2".
        if (host.EndsWith("/v2", StringComparison.OrdinalIgnoreCase))
            host = host[..^"/v2".Length].TrimEnd('/');

        return string.IsNullOrWhiteSpace(host) ? null : host;
    }

    private static string InvoicesBaseUrl(CoraConfig config) => $"{ResolveApiHost(config)}/v2";

    /// <summary>
    /// Order matters here. The certificate must exist before CreateClient, and the token request
    /// goes through that same client because Cora authenticates it by the TLS client certificate.
    /// </summary>
    public async Task<CoraInvoiceResult> CreatePixInvoiceAsync(
        string customerName,
        string customerDocument,
        string customerEmail,
        long amountCents,
        DateTime dueDate,
        string service,
        CancellationToken ct = default)
    {
        var config = await LoadConfigAsync(ct);
        var certificate = await GetCertificateCachedAsync(config, ct);
        using var client = CreateClient(certificate);

        var token = await GetTokenCachedAsync(client, config, ct);

        // A GUID in "N" format has 32 hex characters; the first 30 are sent as the invoice's code
        // field.
        var idempotencyKey = Guid.NewGuid().ToString("N")[..30];
        // A blank service falls back to a default description. Any longer text is cut to its first
        // 100 characters.
        var description = string.IsNullOrWhiteSpace(service) ? "Assinatura Bellalio" : service;
        if (description.Length > 100)
            description = description[..100];

        // The document type is always sent as CNPJ, and amountCents is passed through unchanged.
        // Only the date part of dueDate is sent, as yyyy-MM-dd.
        var payload = new
        {
            code = idempotencyKey,
            customer = new
            {
                name = customerName,
                email = customerEmail,
                document = new { identity = customerDocument, type = "CNPJ" }
            },
            services = new[]
            {
                new { name = "Assinatura Bellalio", description, amount = amountCents }
            },
            payment_terms = new { due_date = dueDate.ToString("yyyy-MM-dd") },
            payment_forms = new[] { "PIX" }
        };

        var invoicesUrl = $"{InvoicesBaseUrl(config)}/invoices";
        using var request = new HttpRequestMessage(HttpMethod.Post, invoicesUrl);
        request.Headers.Add("Authorization", $"Bearer {token}");
        request.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString());
        request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

        using var response = await client.SendAsync(request, ct);
        // An HttpRequestMessage cannot be sent twice, so the retry builds a new one with the fresh
        // token. Only one retry is made; a second failure of any status throws.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            InvalidateTokenCache();
            token = await GetTokenCachedAsync(client, config, ct);
            using var retryRequest = new HttpRequestMessage(HttpMethod.Post, invoicesUrl);
            retryRequest.Headers.Add("Authorization", $"Bearer {token}");
            retryRequest.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString());
            retryRequest.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var retryResponse = await client.SendAsync(retryRequest, ct);
            if (!retryResponse.IsSuccessStatusCode)
            {
                var retryBody = await retryResponse.Content.ReadAsStringAsync(ct);
                Log.Error("Cora: falha ao criar cobrança Pix (retry). Url={Url} Status={Status} Body={Body}", invoicesUrl, (int)retryResponse.StatusCode, retryBody);
                throw new InvalidOperationException(BuildCoraErrorMessage(retryBody, "Falha ao criar a cobrança Pix na Cora."));
            }
            return ParseInvoice(await retryResponse.Content.ReadAsStringAsync(ct));
        }

        // Non-401 failures are logged with their body and thrown at once, with no token refresh.
        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            Log.Error("Cora: falha ao criar cobrança Pix. Url={Url} Status={Status} Body={Body}", invoicesUrl, (int)response.StatusCode, errorBody);
            throw new InvalidOperationException(BuildCoraErrorMessage(errorBody, "Falha ao criar a cobrança Pix na Cora."));
        }

        return ParseInvoice(await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// The first attempt returns null only on 401. The second attempt uses throwOnError, so it
    /// either returns a parsed invoice or throws, even on a second 401.
    /// </summary>
    public async Task<CoraInvoiceResult?> GetInvoiceAsync(string invoiceId, CancellationToken ct = default)
    {
        var config = await LoadConfigAsync(ct);
        var certificate = await GetCertificateCachedAsync(config, ct);
        using var client = CreateClient(certificate);

        var token = await GetTokenCachedAsync(client, config, ct);
        var invoicesUrl = $"{InvoicesBaseUrl(config)}/invoices/{invoiceId}";
        var result = await SendInvoiceRequestAsync(client, invoicesUrl, token, ct);
        if (result != null)
            return result;

        InvalidateTokenCache();
        token = await GetTokenCachedAsync(client, config, ct);
        result = await SendInvoiceRequestAsync(client, invoicesUrl, token, ct, throwOnError: true);
        return result;
    }

    /// <summary>
    /// With throwOnError false, a 401 yields null so the caller can refresh the token. Every other
    /// non-success status logs and throws.
    /// </summary>
    private static async Task<CoraInvoiceResult?> SendInvoiceRequestAsync(
        HttpClient client,
        string invoicesUrl,
        string token,
        CancellationToken ct,
        bool throwOnError = false)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, invoicesUrl);
        request.Headers.Add("Authorization", $"Bearer {token}");

        using var response = await client.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized && !throwOnError)
            return null;

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            Log.Error("Cora: falha ao consultar cobrança. Url={Url} Status={Status} Body={Body}", invoicesUrl, (int)response.StatusCode, errorBody);
            throw new InvalidOperationException(BuildCoraErrorMessage(errorBody, "Falha ao consultar a cobrança na Cora."));
        }

        return ParseInvoice(await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Returns the cached certificate when environment and client id match. Otherwise it disposes
    /// the old one and downloads a new one while holding the lock.
    /// </summary>
    private async Task<X509Certificate2> GetCertificateCachedAsync(CoraConfig config, CancellationToken ct)
    {
        await _authCacheLock.WaitAsync(ct);
        try
        {
            if (_certificateCache != null
                && _certificateCacheHomologacao == config.Homologacao
                && string.Equals(_certificateCacheClientId, config.ClientId, StringComparison.Ordinal))
            {
                return _certificateCache;
            }

            _certificateCache?.Dispose();
            _certificateCache = await LoadClientCertificateAsync(config, ct);
            _certificateCacheHomologacao = config.Homologacao;
            _certificateCacheClientId = config.ClientId;
            return _certificateCache;
        }
        finally
        {
            _authCacheLock.Release();
        }
    }

    /// <summary>
    /// A token is reused only for the same environment and client id and before its stored expiry.
    /// RequestTokenAsync already sets that expiry at least two minutes early.
    /// </summary>
    private async Task<string> GetTokenCachedAsync(HttpClient client, CoraConfig config, CancellationToken ct)
    {
        await _authCacheLock.WaitAsync(ct);
        try
        {
            if (!string.IsNullOrEmpty(_tokenCache)
                && _tokenCacheHomologacao == config.Homologacao
                && string.Equals(_tokenCacheClientId, config.ClientId, StringComparison.Ordinal)
                && DateTime.UtcNow < _tokenCacheExpiresUtc)
            {
                return _tokenCache;
            }

            // If RequestTokenAsync throws, the cached token and its keys stay unchanged, and the
            // finally block still releases the lock.
            var (token, expiresUtc) = await RequestTokenAsync(client, config, ct);
            _tokenCache = token;
            _tokenCacheExpiresUtc = expiresUtc;
            _tokenCacheHomologacao = config.Homologacao;
            _tokenCacheClientId = config.ClientId;
            return token;
        }
        finally
        {
            _authCacheLock.Release();
        }
    }

    /// <summary>
    /// Clearing the token and its expiry is enough to force a new request. The environment and
    /// client id keys are left as they are.
    /// </summary>
    private void InvalidateTokenCache()
    {
        _tokenCache = null;
        _tokenCacheExpiresUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Builds the message in priority order. One known code maps to fixed text; otherwise code and
    /// message give "Cora {code}: {message}"; a message alone is returned as is; otherwise the
    /// fallback is used. For example, {"code":"A1","message":"x"} gives "Cora A1: x".
    /// </summary>
    private static string BuildCoraErrorMessage(string errorBody, string fallback)
    {
        var code = TryReadJsonString(errorBody, "code");
        var message = TryReadJsonString(errorBody, "message");

        if (string.Equals(code, "REC-0031", StringComparison.OrdinalIgnoreCase))
            return "A cobrança não pode ser emitida para o mesmo CNPJ da conta Cora. Use uma conta de cliente com CNPJ diferente.";

        if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(message))
            return $"Cora {code}: {message}";

        if (!string.IsNullOrWhiteSpace(message))
            return message;

        return fallback;
    }

    /// <summary>
    /// Returns null for blank input, invalid JSON, a non-object root, a missing property or a
    /// non-string value. Parse errors are swallowed so error reporting itself never throws a
    /// JsonException.
    /// </summary>
    private static string? TryReadJsonString(string json, string property)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(property, out var el)
                && el.ValueKind == JsonValueKind.String)
            {
                return el.GetString();
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// JsonDocument.Parse throws on invalid JSON, so a malformed success body surfaces as an
    /// exception. total_amount is 0 when it is absent or not an Int64.
    /// </summary>
    private static CoraInvoiceResult ParseInvoice(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var result = new CoraInvoiceResult
        {
            InvoiceId = root.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? string.Empty) : string.Empty,
            Status = ExtractStatus(root) ?? string.Empty,
            TotalAmount = root.TryGetProperty("total_amount", out var amountEl) && amountEl.TryGetInt64(out var amount)
                ? amount
                : 0L
        };

        // PixEmv is set only when "pix" is an object holding a string "emv".
        if (root.TryGetProperty("pix", out var pixEl) && pixEl.ValueKind == JsonValueKind.Object
            && pixEl.TryGetProperty("emv", out var emvEl) && emvEl.ValueKind == JsonValueKind.String)
        {
            result.PixEmv = emvEl.GetString();
        }

        // due_date is parsed with DateTime.TryParse under the current culture. DueDate stays null
        // if the value is missing or unparsable.
        if (root.TryGetProperty("payment_terms", out var termsEl) && termsEl.ValueKind == JsonValueKind.Object
            && termsEl.TryGetProperty("due_date", out var dueEl) && dueEl.ValueKind == JsonValueKind.String
            && DateTime.TryParse(dueEl.GetString(), out var dueDate))
        {
            result.DueDate = dueDate;
        }

        return result;
    }

    /// <summary>
    /// Looks for the status in this order: "status" as a string; "status" as an object, its "value"
    /// and then its "name"; top-level "payment_status"; "payment.status". The first string found
    /// wins, otherwise null.
    /// </summary>
    private static string? ExtractStatus(JsonElement root)
    {
        if (root.TryGetProperty("status", out var statusEl))
        {
            if (statusEl.ValueKind == JsonValueKind.String)
                return statusEl.GetString();
            if (statusEl.ValueKind == JsonValueKind.Object)
            {
                if (statusEl.TryGetProperty("value", out var val) && val.ValueKind == JsonValueKind.String)
                    return val.GetString();
                if (statusEl.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
                    return name.GetString();
            }
        }

        if (root.TryGetProperty("payment_status", out var psEl) && psEl.ValueKind == JsonValueKind.String)
            return psEl.GetString();

        if (root.TryGetProperty("payment", out var payEl) && payEl.ValueKind == JsonValueKind.Object
            && payEl.TryGetProperty("status", out var nested) && nested.ValueKind == JsonValueKind.String)
        {
            return nested.GetString();
        }

        return null;
    }

    /// <summary>
    /// Sends a client_credentials form carrying only client_id, with no secret. Identity comes from
    /// the certificate on the client.
    /// </summary>
    private static async Task<(string Token, DateTime ExpiresUtc)> RequestTokenAsync(HttpClient client, CoraConfig config, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{TokenBaseUrl(config)}/token");
        request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = config.ClientId
        });

        using var response = await client.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            // Only the status code is logged here; the response body is not read.
            Log.Error("Cora: falha ao obter token mTLS. Status={Status}", (int)response.StatusCode);
            throw new InvalidOperationException("Falha na autenticação com a Cora.");
        }

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        var token = root.TryGetProperty("access_token", out var accessEl) ? accessEl.GetString() : null;
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Token Cora ausente na resposta.");

        // Starts from 3600 seconds and uses expires_in only when it is a positive Int32.
        var expiresSec = 3600;
        if (root.TryGetProperty("expires_in", out var expiresEl) && expiresEl.TryGetInt32(out var parsed) && parsed > 0)
            expiresSec = parsed;

        // Expires 120 seconds early, but never less than 60 seconds from now. For example,
        // expires_in 3600 gives 3480 seconds, and 150 gives max(60, 30) = 60.
        var expiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, expiresSec - 120));
        return (token, expiresUtc);
    }

    /// <summary>
    /// Each call builds a fresh handler that presents the certificate, with a 30-second timeout.
    /// The caller disposes the client, which also disposes the handler.
    /// </summary>
    private static HttpClient CreateClient(X509Certificate2 certificate)
    {
        var handler = new SocketsHttpHandler
        {
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                ClientCertificates = new X509CertificateCollection { certificate }
            }
        };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Downloads the PEM certificate and private key from the environment's folder and joins them
    /// into one certificate. A round trip through PKCS#12 is the common way to get a key the
    /// platform TLS stack accepts, notably on Windows. The intermediate PEM-built instance is
    /// disposed afterwards.
    /// </summary>
    private static async Task<X509Certificate2> LoadClientCertificateAsync(CoraConfig config, CancellationToken ct)
    {
        var cloudflare = await LoadCloudflareConfigAsync(ct);
        var environment = config.Homologacao ? "homologacao" : "producao";
        var certPem = await DownloadR2ObjectAsync(cloudflare, $"cora/certificado/{environment}/certificate.pem", ct);
        var keyPem = await DownloadR2ObjectAsync(cloudflare, $"cora/certificado/{environment}/private-key.key", ct);

        var certificate = X509Certificate2.CreateFromPem(Encoding.UTF8.GetString(certPem), Encoding.UTF8.GetString(keyPem));
        var loaded = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.DefaultKeySet);
        certificate.Dispose();
        return loaded;
    }

    /// <summary>
    /// Opens a new connection on every call and reads the row with the lowest id. The ambiente
    /// column, after trimming, must be "0" (homologação) or "1" (produção); any other value throws.
    /// </summary>
    private static async Task<CoraConfig> LoadConfigAsync(CancellationToken ct)
    {
        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand(
            "SELECT ambiente, clientId, apiReference FROM cora ORDER BY id LIMIT 1", conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            throw new InvalidOperationException("Configuração da Cora não encontrada na tabela cora.");

        var ambiente = reader.GetString("ambiente").Trim();
        if (ambiente != "0" && ambiente != "1")
            throw new InvalidOperationException("Configuração da Cora inválida: cora.ambiente deve ser 0 (homologação) ou 1 (produção).");

        var config = new CoraConfig
        {
            Homologacao = ambiente == "0",
            ClientId = reader.GetString("clientId"),
            ApiReference = reader.IsDBNull(reader.GetOrdinal("apiReference")) ? string.Empty : reader.GetString("apiReference")
        };
        // The log shows the environment and host choice, not the client id.
        Log.Information("Cora configurada para {Ambiente} (apiReference={ApiReference})",
            config.Homologacao ? "HOMOLOGACAO" : "PRODUCAO",
            string.IsNullOrWhiteSpace(config.ApiReference) ? "(host oficial por ambiente)" : config.ApiReference);
        return config;
    }

    /// <summary>
    /// Reads the table on every call; this result is not cached.
    /// </summary>
    public async Task<bool> IsHomologacaoAsync(CancellationToken ct = default)
    {
        var config = await LoadConfigAsync(ct);
        return config.Homologacao;
    }

    /// <summary>
    /// Reads the lowest-id row of the cloudflare table. Endpoint is trimmed and must not be blank,
    /// while secretAccessKey may be NULL.
    /// </summary>
    private static async Task<CloudflareR2Config> LoadCloudflareConfigAsync(CancellationToken ct)
    {
        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand(
            "SELECT Endpoint, tokenValue, accessKeyId, secretAccessKey FROM cloudflare ORDER BY id LIMIT 1", conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            throw new InvalidOperationException("Configuração do Cloudflare não encontrada na tabela cloudflare.");

        var config = new CloudflareR2Config
        {
            Endpoint = reader.GetString("Endpoint").Trim(),
            TokenValue = reader.GetString("tokenValue"),
            AccessKeyId = reader.GetString("accessKeyId"),
            SecretAccessKey = reader.IsDBNull(reader.GetOrdinal("secretAccessKey")) ? null : reader.GetString("secretAccessKey"),
        };

        if (string.IsNullOrWhiteSpace(config.Endpoint))
            throw new InvalidOperationException("Endpoint do Cloudflare não configurado na tabela cloudflare.");
        return config;
    }

    /// <summary>
    /// Chooses credentials in order: SigV4 signing when a secret key exists, else a bearer token,
    /// else an exception. The URL is the endpoint without a trailing slash, then "/", then the
    /// object key.
    /// </summary>
    private static async Task<byte[]> DownloadR2ObjectAsync(CloudflareR2Config cloudflare, string objectKey, CancellationToken ct)
    {
        var url = $"{cloudflare.Endpoint.TrimEnd('/')}/{objectKey}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrWhiteSpace(cloudflare.SecretAccessKey))
        {
            ApplySigV4Authentication(request, cloudflare.AccessKeyId, cloudflare.SecretAccessKey!);
        }
        else if (!string.IsNullOrWhiteSpace(cloudflare.TokenValue))
        {
            request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {cloudflare.TokenValue}");
        }
        else
        {
            throw new InvalidOperationException("Credenciais do Cloudflare não configuradas na tabela cloudflare.");
        }

        // A plain client without the Cora certificate, used only for this one download.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            Log.Error("Cloudflare: falha ao baixar objeto {ObjectKey}. Status={Status}", objectKey, (int)response.StatusCode);
            throw new InvalidOperationException($"Falha ao baixar '{objectKey}' do Cloudflare.");
        }

        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Signs a GET with no query string and an unsigned payload. The region is "auto" and the
    /// service is "s3". One UtcNow reading feeds both the timestamp and the date stamp, so they
    /// cannot straddle midnight.
    /// </summary>
    private static void ApplySigV4Authentication(HttpRequestMessage request, string accessKeyId, string secretAccessKey)
    {
        var now = DateTime.UtcNow;
        var amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'");
        var dateStamp = now.ToString("yyyyMMdd");
        var uri = request.RequestUri!;
        var host = uri.Authority;
        // Uri.AbsolutePath is already percent-encoded, which is the path form the canonical
        // request expects.
        var canonicalUri = uri.AbsolutePath.Length > 0 ? uri.AbsolutePath : "/";
        const string payloadHash = "UNSIGNED-PAYLOAD";
        const string signedHeaders = "host;x-amz-content-sha256;x-amz-date";
        var canonicalHeaders = $"host:{host}\n" +
                               $"x-amz-content-sha256:{payloadHash}\n" +
                               $"x-amz-date:{amzDate}\n";
        // The canonical request is method, path, an empty query line, the header lines, a blank
        // line, the signed-header list and the payload hash. Headers appear lowercase and in
        // alphabetical order, matching signedHeaders.
        var canonicalRequest = $"GET\n{canonicalUri}\n\n{canonicalHeaders}\n{signedHeaders}\n{payloadHash}";
        var credentialScope = $"{dateStamp}/auto/s3/aws4_request";
        var stringToSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{credentialScope}\n{Sha256Hex(canonicalRequest)}";
        // The signing key is an HMAC chain of the date, region, service and terminator, seeded
        // with "AWS4" plus the secret.
        var signingKey = HmacSha256(HmacSha256(HmacSha256(HmacSha256(
            Encoding.UTF8.GetBytes("AWS4" + secretAccessKey), dateStamp), "auto"), "s3"), "aws4_request");
        var signature = Convert.ToHexString(HmacSha256(signingKey, stringToSign)).ToLowerInvariant();
        request.Headers.TryAddWithoutValidation("x-amz-date", amzDate);
        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", payloadHash);
        request.Headers.TryAddWithoutValidation("Authorization", $"AWS4-HMAC-SHA256 Credential={accessKeyId}/{credentialScope}, SignedHeaders={signedHeaders}, Signature={signature}");
    }

    /// <summary>
    /// Lowercase hex digest of the UTF-8 bytes.
    /// </summary>
    private static string Sha256Hex(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    private static byte[] HmacSha256(byte[] key, string value) { using var hmac = new HMACSHA256(key); return hmac.ComputeHash(Encoding.UTF8.GetBytes(value)); }
}
