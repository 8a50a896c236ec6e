using Bellalio.Models;
using MySqlConnector;

namespace Bellalio.Services;

/// <summary>
/// Histórico das execuções de campanha (tabela <c>campanhaHistorico</c>), só leitura e inclusão.
/// </summary>
public class CampaignHistoryRepository : ICampaignHistoryRepository
{
    public async Task<List<CampaignExecutionRecord>> LoadScopedAsync(int contaId, int assinaturaId, CancellationToken ct = default)
    {
        var list = new List<CampaignExecutionRecord>();
        await using var conn = new MySqlConnection(DbConnectionFactory.RequireConnectionString());
        await conn.OpenAsync(ct);
        await using var cmd = new MySqlCommand(@"
            SELECT id, contaId, assinaturaId, campanhaId, campanhaNome, executadoEm, total, enviados, falhas
            FROM campanhaHistorico
            WHERE contaId = @contaId AND assinaturaId = @assinaturaId
            ORDER BY executadoEm DESC, id DESC", conn);
        cmd.Parameters.AddWithValue("@contaId", contaId);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            list.Add(new CampaignExecutionRecord
            {
                Id = reader.GetInt32("id"),
                ContaId = reader.GetInt32("contaId"),
                AssinaturaId = reader.GetInt32("assinaturaId"),
                CampaignId = reader.GetString("campanhaId"),
                CampaignName = reader.GetString("campanhaNome"),
                ExecutedAt = DateTime.SpecifyKind(reader.GetDateTime("executadoEm"), DateTimeKind.Utc),
                Total = reader.GetInt32("total"),
                Sent = reader.GetInt32("enviados"),
                Failed = reader.GetInt32("falhas"),
            });
        }
        return list;
    }

    public async Task AppendAsync(CampaignExecutionRecord record, CancellationToken ct = default)
    {
        await using var conn = new MySqlConnection(DbConnectionFactory.RequireConnectionString());
        await conn.OpenAsync(ct);
        await using var cmd = new MySqlCommand(@"
            INSERT INTO campanhaHistorico (contaId, assinaturaId, campanhaId, campanhaNome, executadoEm, total, enviados, falhas)
            VALUES (@contaId, @assinaturaId, @campanhaId, @campanhaNome, @executadoEm, @total, @enviados, @falhas);
            SELECT LAST_INSERT_ID();", conn);
        cmd.Parameters.AddWithValue("@contaId", record.ContaId);
        cmd.Parameters.AddWithValue("@assinaturaId", record.AssinaturaId);
        cmd.Parameters.AddWithValue("@campanhaId", record.CampaignId);
        cmd.Parameters.AddWithValue("@campanhaNome", record.CampaignName);
        cmd.Parameters.AddWithValue("@executadoEm", record.ExecutedAt);
        cmd.Parameters.AddWithValue("@total", record.Total);
        cmd.Parameters.AddWithValue("@enviados", record.Sent);
        cmd.Parameters.AddWithValue("@falhas", record.Failed);
        record.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }
}
