/*
 * Builds a MySQL connection string from the active database settings in the application
 * configuration. It returns null when a required setting is missing or reading the settings
 * throws, and RequireConnectionString turns that null into an exception.
 */
using MySqlConnector;

namespace Bellalio.update.Services;

internal static class DbConnectionFactory
{
    public static void Initialize()
    {
    }

    public static string BuildConnectionString()
    {
        try
        {
            var active = Config.AppConfig.ActiveDatabase;
            // Password may be empty, but host, user, database, charset, a nonzero port and a
            // nonzero timeout are all required.
            if (string.IsNullOrWhiteSpace(active.Host) ||
                string.IsNullOrWhiteSpace(active.User) ||
                string.IsNullOrWhiteSpace(active.Database) ||
                string.IsNullOrWhiteSpace(active.Charset) ||
                active.Port == 0 ||
                active.ConnectionTimeout == 0)
            {
                return null;
            }

            // The connection timeout value is reused as the default command timeout, so queries
            // get the same number of seconds.
            var builder = new MySqlConnectionStringBuilder
            {
                Server = active.Host,
                Port = active.Port,
                UserID = active.User,
                Password = active.Password ?? string.Empty,
                Database = active.Database,
                CharacterSet = active.Charset,
                ConnectionTimeout = active.ConnectionTimeout,
                DefaultCommandTimeout = active.ConnectionTimeout
            };

            return builder.ConnectionString;
        }
        catch
        {
            // Any exception, including one raised while reading the configuration, is reported to
            // callers as null.
            return null;
        }
    }

    public static string RequireConnectionString()
    {
        // Callers that cannot continue without a database get an exception here instead of a null
        // string.
        return BuildConnectionString()
               ?? throw new InvalidOperationException("Configuração de banco de dados indisponível.");
    }
}
