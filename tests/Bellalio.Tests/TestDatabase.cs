using Bellalio.Config;
using Bellalio.Services;
using MySqlConnector;
using Xunit;

// The tests share one database and run one at a time: registrations running side by side deadlock
// on the gap locks of AccountService's INSERT ... WHERE NOT EXISTS into configuracoes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bellalio.Tests;

/// <summary>
/// Points the program at AppConfig.Development (the MariaDB that .ci/run sets up) and runs test SQL there.
/// </summary>
internal static class TestDatabase
{
    public static void Use() => AppConfig.Environment = AppEnvironment.Development;

    public static object? Scalar(string sql, params (string Name, object? Value)[] parameters)
    {
        Use();
        using var conn = new MySqlConnection(DbConnectionFactory.RequireConnectionString());
        conn.Open();
        using var cmd = new MySqlCommand(sql, conn);
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteScalar();
    }
}
