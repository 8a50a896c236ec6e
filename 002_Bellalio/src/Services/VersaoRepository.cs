/*
 * Reads version records from the versao table. GetLatestAsync takes the row with the newest
 * create_at and GetByIdAsync the row with a given id. Each opens its own connection, maps NULL
 * text columns to null and a NULL create_at to the default DateTime, and logs what it loaded. Both
 * return null when no row matches and also, after logging, when any exception occurs, including
 * cancellation, so a null result does not tell the caller which of the two happened.
 */
using Bellalio.Models;
using MySqlConnector;
using Serilog;

namespace Bellalio.Services;

public class VersaoRepository : IVersaoRepository
{
    public async Task<VersaoRecord?> GetLatestAsync(CancellationToken ct = default)
    {
        try
        {
            var connectionString = DbConnectionFactory.RequireConnectionString();

            await using var conn = new MySqlConnection(connectionString);
            await conn.OpenAsync(ct);

            // If several rows share the newest create_at, the query does not fix which of them
            // LIMIT 1 returns.
            const string sql = @"
                SELECT versaoA, versaoB, create_at
                FROM versao
                ORDER BY create_at DESC
                LIMIT 1";

            await using var cmd = new MySqlCommand(sql, conn);
            await using var reader = await cmd.ExecuteReaderAsync(ct);

            if (!await reader.ReadAsync(ct))
            {
                Log.Information("Tabela versao sem registros");
                // An empty table gives null rather than an exception.
                return null;
            }

            // Id is not selected here, so the record keeps its initial Id. versaoA and versaoB go
            // through Convert.ToString, so numeric columns also come back as text.
            var result = new VersaoRecord
            {
                VersaoA = reader.IsDBNull(reader.GetOrdinal("versaoA"))
                    ? null
                    : Convert.ToString(reader.GetValue(reader.GetOrdinal("versaoA"))),
                VersaoB = reader.IsDBNull(reader.GetOrdinal("versaoB"))
                    ? null
                    : Convert.ToString(reader.GetValue(reader.GetOrdinal("versaoB"))),
                CreateAt = reader.IsDBNull(reader.GetOrdinal("create_at"))
                    ? default
                    : reader.GetDateTime(reader.GetOrdinal("create_at"))
            };

            Log.Information(
                "Versao carregada da tabela versao: VersaoA={VersaoA} VersaoB={VersaoB}",
                result.VersaoA,
                result.VersaoB);

            return result;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Falha ao carregar registro mais recente da tabela versao");
            // Errors from opening, querying or reading are reduced to null here.
            return null;
        }
    }

    public async Task<VersaoRecord?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        try
        {
            var connectionString = DbConnectionFactory.RequireConnectionString();

            await using var conn = new MySqlConnection(connectionString);
            await conn.OpenAsync(ct);

            const string sql = @"
                SELECT id, versaoA, versaoB, create_at
                FROM versao
                WHERE id = @id
                LIMIT 1";

            await using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", id);
            await using var reader = await cmd.ExecuteReaderAsync(ct);

            if (!await reader.ReadAsync(ct))
            {
                Log.Information("Versao id={Id} não encontrada na tabela versao", id);
                return null;
            }

            var result = new VersaoRecord
            {
                Id = reader.IsDBNull(reader.GetOrdinal("id"))
                    ? id
                    : Convert.ToInt32(reader.GetValue(reader.GetOrdinal("id"))),
                VersaoA = reader.IsDBNull(reader.GetOrdinal("versaoA"))
                    ? null
                    : Convert.ToString(reader.GetValue(reader.GetOrdinal("versaoA"))),
                VersaoB = reader.IsDBNull(reader.GetOrdinal("versaoB"))
                    ? null
                    : Convert.ToString(reader.GetValue(reader.GetOrdinal("versaoB"))),
                CreateAt = reader.IsDBNull(reader.GetOrdinal("create_at"))
                    ? default
                    : reader.GetDateTime(reader.GetOrdinal("create_at"))
            };

            Log.Information(
                "Versao carregada por id={Id}: VersaoA={VersaoA} VersaoB={VersaoB}",
                result.Id,
                result.VersaoA,
                result.VersaoB);

            return result;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Falha ao carregar registro da tabela versao por id={Id}", id);
            return null;
        }
    }
}
