/*
 * Holds process-wide connection settings that any code can reassign: one database endpoint per
 * environment, one email endpoint, and the environment switch that picks between the two
 * databases. ActiveDatabase is worked out again on every read. Assigning Environment or replacing
 * an endpoint at runtime therefore changes what later reads return.
 */
namespace Bellalio.Config;

public enum AppEnvironment
{
    Development,
    Production
}

public static class AppConfig
{
    /// <summary>
    /// Defaults to Production, or to Development when the environment variable BELLALIO_ENVIRONMENT
    /// says so. Only Development switches ActiveDatabase to the Development endpoint.
    /// </summary>
    public static AppEnvironment Environment { get; set; } =
        System.Environment.GetEnvironmentVariable("BELLALIO_ENVIRONMENT") == nameof(AppEnvironment.Development)
            ? AppEnvironment.Development : AppEnvironment.Production;

    /// <summary>
    /// Settable as a whole object. ActiveDatabase hands back whichever instance is stored here at
    /// the moment of the read.
    /// </summary>
    public static DatabaseEndpoint Development { get; set; } = new()
    {
        Host = "localhost",
        Port = 3306,
        User = "root",
        Password = "<DB_PASSWORD>",
        Database = "dalbenia_bellalio",
        Charset = "utf8mb4",
        ConnectionTimeout = 10
    };

    public static DatabaseEndpoint Production { get; set; } = new()
    {
        Host = "203.0.113.10",
        Port = 3306,
        User = "dalbenia_adm",
        Password = "<DB_PASSWORD>",
        Database = "dalbenia_bellalio",
        Charset = "utf8mb4",
        ConnectionTimeout = 10
    };

    public static bool IsDevelopment => Environment == AppEnvironment.Development;

    /// <summary>
    /// Any value other than Development falls through to Production, including an enum member added
    /// later.
    /// </summary>
    public static DatabaseEndpoint ActiveDatabase => IsDevelopment ? Development : Production;

    public static EmailEndpoint Email { get; set; } = new()
    {
        User = "contato@lanveto.example",
        Password = "<SMTP_PASSWORD>",
        Host = "mail.lanveto.example",
        Port = 465
    };
}
