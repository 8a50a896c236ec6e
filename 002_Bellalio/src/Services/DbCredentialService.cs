/*
 * Reads DDD codes from the ddd table of a MySQL database, ordered by code, trimmed and with blank
 * values dropped. Any failure, including a connection string that cannot be built, is logged and
 * turns into an empty list rather than an exception.
 */
using Bellalio.Helpers;
using MySqlConnector;
using Serilog;

namespace Bellalio.Services;

public class DbCredentialService : IDbCredentialService
{
    public async Task<List<string>> GetDddListAsync()
    {
        try
        {
            var cs = DbConnectionFactory.BuildConnectionString();
            if (string.IsNullOrWhiteSpace(cs))
            {
                Log.Warning("Não foi possível montar a string de conexão");
                return new List<string>();
            }

            await using var connection = new MySqlConnection(cs);
            await connection.OpenAsync();

            await using var command = new MySqlCommand("SELECT ddd FROM ddd ORDER BY ddd", connection);
            await using var reader = await command.ExecuteReaderAsync();

            var list = new List<string>();
            while (await reader.ReadAsync())
            {
                // A NULL column comes back as DBNull, whose ToString is empty, so such rows are
                // dropped by the blank check below.
                var val = reader.GetValue(0)?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(val))
                    list.Add(val);
            }

            return list;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao buscar lista de DDDs do banco de dados");
            return new List<string>();
        }
    }
}
