/*
 * Downloads a versioned update zip from a Cloudflare R2 bucket over HTTPS, using an endpoint and
 * credentials read from the first row of a MySQL table. The settings are loaded once per instance
 * and cached behind a semaphore. Each download resolves the bucket URL, builds the object key
 * versoes/{v}/{v}.zip, percent-encodes each segment and authenticates the GET request.
 * Authentication prefers AWS Signature Version 4 when an access key id and a secret are both
 * present, otherwise uses a bearer token, and fails if neither is set. The response body is
 * streamed to disk in 81920-byte chunks while the cumulative byte count is reported.
 */
using System.Data;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Unicode;
using Bellalio.Services;
using Bellalio.update.Models;
using MySqlConnector;
using Serilog;

namespace Bellalio.update.Services;

public sealed class CloudflareR2Client : ICloudflareR2Client
{
    /// <summary>
    /// Used both as the path segment appended to the endpoint and as the first segment of the SigV4
    /// canonical URI, so the signed path and the requested URL name the same bucket.
    /// </summary>
    public const string BucketName = "bellalio";

    /// <summary>
    /// One static client is shared by every instance so connections are pooled across downloads;
    /// pooled connections are recycled after 10 minutes and at most 4 are opened per server.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    private static HttpClient CreateHttpClient()
    {
        return new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            MaxConnectionsPerServer = 4
        })
        {
            Timeout = TimeSpan.FromMinutes(60)
        };
    }

    /// <summary>
    /// Together with _cachedConfig this forms a double-checked cache: readers skip the lock once a
    /// value exists, and the semaphore lets only one caller query the database when several start
    /// at once. The cached value is never refreshed for the life of the instance.
    /// </summary>
    private readonly SemaphoreSlim _configLock = new(1, 1);
    private CloudflareR2Config? _cachedConfig;

    private async Task<CloudflareR2Config> GetConfigAsync(CancellationToken ct)
    {
        if (_cachedConfig is not null)
            return _cachedConfig;

        await _configLock.WaitAsync(ct);
        try
        {
            // Checked again after acquiring the lock because another waiter may have finished
            // loading in the meantime.
            if (_cachedConfig is not null)
                return _cachedConfig;

            // If loading throws, nothing is cached and the next call tries the database again.
            _cachedConfig = await LoadCloudflareConfigAsync(ct);
            Log.Information("Cloudflare R2 config carregada (cache). Endpoint={Endpoint}", _cachedConfig.Endpoint);
            return _cachedConfig;
        }
        finally
        {
            _configLock.Release();
        }
    }

    /// <summary>
    /// <c>cloudflare.Endpoint</c> é a base S3 do account (sem o bucket) — ex.: <c>https://&lt;hash&gt;.r2.cloudflarestorage.com</c>.
    /// Os objetos do Bellalio.update ficam no bucket <c>bellalio</c>, por isso a URL efetiva vira
    /// <c>{Endpoint}/bellalio/{path}</c>.
    /// </summary>
    private static string ResolveBucketBase(CloudflareR2Config config)
    {
        var baseUrl = (config.Endpoint ?? string.Empty).TrimEnd('/');
        return baseUrl.EndsWith("/" + BucketName, StringComparison.OrdinalIgnoreCase)
            ? baseUrl
            : baseUrl + "/" + BucketName;
    }

    /// <summary>
    /// Codifica cada segmento do caminho do objeto para
    /// uso tanto na URL da requisição quanto na canonical URI do SigV4.
    /// </summary>
    private static string EncodeS3Path(string relativePath)
    {
        // Backslashes become slashes and empty segments are dropped, then each segment is escaped
        // on its own. For example, 'versoes//1.2 beta\x.zip' becomes 'versoes/1.2%20beta/x.zip',
        // with the separating slashes left unescaped.
        var normalized = (relativePath ?? string.Empty).Replace('\\', '/');
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return string.Join('/', segments.Select(Uri.EscapeDataString));
    }

    public static string BuildVersionZipObjectPath(string version)
    {
        // Whitespace and outer slashes are trimmed, so ' /1.4.0/ ' maps to
        // 'versoes/1.4.0/1.4.0.zip'. Inner slashes are kept.
        var normalized = (version ?? string.Empty).Trim().Trim('/');
        return $"versoes/{normalized}/{normalized}.zip";
    }

    public async Task DownloadVersionZipAsync(
        string version,
        string destinationZipPath,
        IProgress<long>? bytesProgress = null,
        CancellationToken ct = default)
    {
        // A blank version is rejected before any database or network access.
        if (string.IsNullOrWhiteSpace(version))
            throw new InvalidOperationException("Versão para atualização inválida.");

        var cloudflare = await GetConfigAsync(ct);
        var bucketBase = ResolveBucketBase(cloudflare);
        var objectPath = BuildVersionZipObjectPath(version);
        var encodedPath = EncodeS3Path(objectPath);
        var url = $"{bucketBase}/{encodedPath}";
        // The canonical URI is built from the bucket constant and the encoded key rather than from
        // bucketBase, so it covers only the '/bucket/key' part of the URL.
        var signPath = "/" + BucketName + "/" + encodedPath;

        Log.Information("Baixando pacote zip R2: {Object}", objectPath);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // No query is passed, so the canonical query string used for signing is empty.
        ApplyAuthentication(request, cloudflare, signPath, null);

        // ResponseHeadersRead returns as soon as the headers arrive, letting the body be streamed
        // to the file instead of being buffered in memory.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            Log.Error("Cloudflare: falha ao baixar zip. status={Status} url={Url}", (int)response.StatusCode, url);
            // A 404 gets its own message naming the missing package; any other non-success status
            // reports its numeric code.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                throw new InvalidOperationException($"Pacote '{objectPath}' não encontrado no repositório Cloudflare R2.");
            throw new InvalidOperationException($"Falha ao baixar '{objectPath}' do Cloudflare (HTTP {(int)response.StatusCode}).");
        }

        // A bare file name has no directory part, so nothing is created and the file is written
        // relative to the working directory.
        var destinationDir = Path.GetDirectoryName(destinationZipPath);
        if (!string.IsNullOrWhiteSpace(destinationDir))
            Directory.CreateDirectory(destinationDir);

        long written = 0;
        await using var httpStream = await response.Content.ReadAsStreamAsync(ct);
        // FileMode.Create truncates any existing file at the destination, and FileShare.None
        // blocks other openers while the download is written.
        await using var fileStream = new FileStream(
            destinationZipPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            useAsync: true);

        var buffer = new byte[81920];
        int read;
        while ((read = await httpStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
            written += read;
            // Reports the running total, not the chunk size. For example, chunks of 81920 and 1000
            // bytes produce reports of 81920 and then 82920.
            bytesProgress?.Report(written);
        }

        // A successful response with an empty body is still treated as a failed download.
        if (written <= 0)
            throw new InvalidOperationException($"Pacote zip '{objectPath}' baixado vazio.");

        Log.Information("Pacote zip R2 baixado: {Bytes} bytes → {Path}", written, destinationZipPath);
    }

    private static async Task<CloudflareR2Config> LoadCloudflareConfigAsync(CancellationToken ct)
    {
        // Throws when no usable connection settings are configured.
        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        // Only the row with the lowest id is used; any further rows are ignored.
        const string sql = """
            SELECT Endpoint, tokenValue, accessKeyId, secretAccessKey
            FROM cloudflare
            ORDER BY id
            LIMIT 1
            """;

        await using var cmd = new MySqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            throw new InvalidOperationException("Configuração do Cloudflare não encontrada na tabela cloudflare.");

        // NULL credential columns become empty strings, or null for the secret, which
        // ApplyAuthentication treats as not configured.
        var row = new CloudflareR2Config
        {
            Endpoint = reader.GetString("Endpoint").Trim(),
            TokenValue = reader.IsDBNull(reader.GetOrdinal("tokenValue")) ? string.Empty : reader.GetString("tokenValue"),
            AccessKeyId = reader.IsDBNull(reader.GetOrdinal("accessKeyId")) ? string.Empty : reader.GetString("accessKeyId"),
            SecretAccessKey = reader.IsDBNull(reader.GetOrdinal("secretAccessKey")) ? null : reader.GetString("secretAccessKey")
        };

        if (string.IsNullOrWhiteSpace(row.Endpoint))
            throw new InvalidOperationException("Endpoint do Cloudflare não configurado na tabela cloudflare.");

        return row;
    }

    private static void ApplyAuthentication(
        HttpRequestMessage request,
        CloudflareR2Config cloudflare,
        string signPath,
        string? query)
    {
        // SigV4 requires both the key id and the secret; having only one of them falls through to
        // the token check.
        if (!string.IsNullOrWhiteSpace(cloudflare.SecretAccessKey) && !string.IsNullOrWhiteSpace(cloudflare.AccessKeyId))
        {
            ApplySigV4Authentication(request, cloudflare.AccessKeyId, cloudflare.SecretAccessKey, signPath, query);
            return;
        }

        if (!string.IsNullOrWhiteSpace(cloudflare.TokenValue))
        {
            // TryAddWithoutValidation adds the header text as given, without parsing it as an
            // authentication header value.
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cloudflare.TokenValue);
            return;
        }

        throw new InvalidOperationException("Credenciais do Cloudflare não configuradas na tabela cloudflare.");
    }

    private static void ApplySigV4Authentication(
        HttpRequestMessage request,
        string accessKeyId,
        string secretAccessKey,
        string canonicalUri,
        string? query)
    {
        // A single UtcNow reading feeds both the x-amz-date header and the credential scope date,
        // so the two cannot fall on different days.
        var now = DateTime.UtcNow;
        var amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'");
        var dateStamp = now.ToString("yyyyMMdd");
        // R2 accepts the region name 'auto' in the credential scope.
        var region = "auto";
        var service = "s3";
        var host = request.RequestUri!.Authority;
        var normalizedQuery = NormalizeQuery(query);
        // Header names are lowercase and sorted, and each line ends in a newline; signedHeaders
        // must list the same names in the same order. That trailing newline plus the separator
        // gives the blank line the canonical request format expects.
        var canonicalHeaders = $"host:{host}\nx-amz-content-sha256:UNSIGNED-PAYLOAD\nx-amz-date:{amzDate}\n";
        var signedHeaders = "host;x-amz-content-sha256;x-amz-date";
        // The method is fixed to GET, and the body is not hashed: UNSIGNED-PAYLOAD appears both in
        // the canonical request and in the header sent.
        var canonicalRequest = $"GET\n{canonicalUri}\n{normalizedQuery}\n{canonicalHeaders}\n{signedHeaders}\nUNSIGNED-PAYLOAD";
        var scope = $"{dateStamp}/{region}/{service}/aws4_request";
        var stringToSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{scope}\n{Sha256Hex(canonicalRequest)}";

        // The signing key is derived by chaining HMACs over the date, region, service and the
        // literal 'aws4_request', starting from 'AWS4' plus the secret.
        var kDate = HmacSha256(System.Text.Encoding.UTF8.GetBytes("AWS4" + secretAccessKey), dateStamp);
        var kRegion = HmacSha256(kDate, region);
        var kService = HmacSha256(kRegion, service);
        var kSigning = HmacSha256(kService, "aws4_request");
        // The signature is sent as lowercase hex.
        var signature = Convert.ToHexString(HmacSha256(kSigning, stringToSign)).ToLowerInvariant();

        // These headers must carry exactly the values that were signed; a different date or
        // payload marker would no longer match the signature.
        request.Headers.TryAddWithoutValidation("x-amz-date", amzDate);
        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", "UNSIGNED-PAYLOAD");
        request.Headers.TryAddWithoutValidation(
            "Authorization",
            $"AWS4-HMAC-SHA256 Credential={accessKeyId}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");
    }

    private static string NormalizeQuery(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return string.Empty;

        // Each name and value is decoded and then re-encoded, so different encodings of the same
        // text produce one form. Pairs are then sorted ordinally by name and then by value:
        // '?b=2&a=x y' becomes 'a=x%20y&b=2'. A pair without '=' gets an empty value, so 'a'
        // becomes 'a='.
        var pairs = query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .Select(parts => new
            {
                Name = Uri.EscapeDataString(Uri.UnescapeDataString(parts[0])),
                Value = parts.Length > 1 ? Uri.EscapeDataString(Uri.UnescapeDataString(parts[1])) : string.Empty
            })
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .ThenBy(p => p.Value, StringComparer.Ordinal)
            .Select(p => p.Name + "=" + p.Value);

        return string.Join("&", pairs);
    }

    private static string Sha256Hex(string value)
    {
        // SigV4 requires the hash of the canonical request as lowercase hex over its UTF-8 bytes.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    private static byte[] HmacSha256(byte[] key, string value)
    {
        using var hash = new HMACSHA256(key);
        return hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value));
    }
}
