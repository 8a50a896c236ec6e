namespace Bellalio.Models;

/// <summary>
/// config.json de uma instância (camelCase), lido pelo servidor Node.js.
/// </summary>
public class ServerConfig
{
    public string Name { get; set; } = string.Empty;
    public int Port { get; set; }
    public string BindAddress { get; set; } = "127.0.0.1";
    public string AuthToken { get; set; } = string.Empty;
    public bool EnableWebSocket { get; set; } = true;
    public int MaxRetries { get; set; } = 3;
    public int RetryDelayMs { get; set; } = 1000;
    public bool AutoStart { get; set; }
}
