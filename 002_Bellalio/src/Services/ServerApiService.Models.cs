/*
 * Plain data shapes for the server's /health, /status and /identity JSON replies, read with
 * camel-case names; non-nullable strings default to empty so a missing property leaves "" rather
 * than null.
 */
namespace Bellalio.Services;

public class ServerHealthResponse
{
    public string Status { get; set; } = "";
    public double Uptime { get; set; }
    public string Connection { get; set; } = "";
}

public class ServerStatusResponse
{
    public string? Qr { get; set; }
    public string Status { get; set; } = "";
}

public class ServerIdentityResponse
{
    public string InstanceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Connection { get; set; } = "";
    public double Uptime { get; set; }
    public string? PushName { get; set; }
    public string? Phone { get; set; }
}
