/*
 * Builds the MySQL connection string from the active database settings. RequireConnectionString
 * turns an unusable configuration into an exception for callers that must connect.
 */
using MySqlConnector;

namespace Bellalio.Services;

internal static class DbConnectionFactory
{
    public static void Initialize()
    {
    }

    /// <summary>
    /// Returns null when host, user, database or charset is blank, when port or timeout is zero, or
    /// when reading the settings throws. A null password becomes empty.
    /// </summary>
    public static string? BuildConnectionString()
    {
        try
        {
            var db = Bellalio.Config.AppConfig.ActiveDatabase;
            if (string.IsNullOrWhiteSpace(db.Host) || string.IsNullOrWhiteSpace(db.User)
                || string.IsNullOrWhiteSpace(db.Database) || string.IsNullOrWhiteSpace(db.Charset)
                || db.Port == 0 || db.ConnectionTimeout == 0)
                return null;

            return new MySqlConnectionStringBuilder
            {
                Server = db.Host,
                Port = db.Port,
                UserID = db.User,
                Password = db.Password ?? string.Empty,
                Database = db.Database,
                CharacterSet = db.Charset,
                ConnectionTimeout = db.ConnectionTimeout,
            }.ConnectionString;
        }
        catch
        {
            return null;
        }
    }

    public static string RequireConnectionString() => BuildConnectionString()
        ?? throw new InvalidOperationException("Banco de dados indisponível. Verifique a configuração do ambiente selecionado.");
}
