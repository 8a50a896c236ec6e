/*
 * Mutable connection settings for one database. The defaults are port 3306, utf8mb4 and a
 * ConnectionTimeout of 10, with host, credentials and database left empty.
 */
namespace Bellalio.Config;

public sealed class DatabaseEndpoint
{
    public string Host { get; set; } = "";
    public uint Port { get; set; } = 3306;
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string Database { get; set; } = "";
    public string Charset { get; set; } = "utf8mb4";
    public uint ConnectionTimeout { get; set; } = 10;
}
