/*
 * Mutable mail settings with host, credentials and port 465 by default, plus an HTTP API URL and
 * key.
 */
namespace Bellalio.Config;

public sealed class EmailEndpoint
{
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 465;
    /// <summary>
    /// Read when each instance is built. A set BELLALIO_MAIL_API_URL replaces the built-in URL.
    /// </summary>
    public string ApiUrl { get; set; } = Environment.GetEnvironmentVariable("BELLALIO_MAIL_API_URL") ?? "https://lanveto.example/api/mailsend.php";
    public string ApiKey { get; set; } = "<MAIL_API_KEY>";
}
