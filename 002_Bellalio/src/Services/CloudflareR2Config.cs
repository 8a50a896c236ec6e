namespace Bellalio.Services;

public class CloudflareR2Config
{
    public string Endpoint { get; set; } = string.Empty;
    public string TokenValue { get; set; } = string.Empty;
    public string AccessKeyId { get; set; } = string.Empty;
    /// <summary>
    /// When null or blank, object downloads fall back to the bearer token in TokenValue.
    /// </summary>
    public string? SecretAccessKey { get; set; }
}
