using Bellalio.Models;
using MySqlConnector;
using Serilog;

namespace Bellalio.Services;

/// <summary>
/// Campanhas da assinatura (tabela <c>campanha</c>) e seus anexos (tabela <c>campanhaAnexo</c>).
/// A exclusão é lógica na campanha (delete_at) e física nos anexos.
/// </summary>
public class CampaignRepository : ICampaignRepository
{
    public async Task<List<Campaign>> LoadAsync(int assinaturaId, CancellationToken ct = default)
    {
        var campaigns = new List<Campaign>();
        await using var conn = new MySqlConnection(DbConnectionFactory.RequireConnectionString());
        await conn.OpenAsync(ct);

        await using (var cmd = new MySqlCommand(@"
            SELECT id, nomeCampanha, descricao, mensagem, create_at, COALESCE(update_at, create_at) AS alterado
            FROM campanha
            WHERE assinaturaId = @assinaturaId AND delete_at IS NULL
            ORDER BY id", conn))
        {
            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                campaigns.Add(new Campaign
                {
                    Id = reader.GetInt32("id"),
                    Name = reader.GetString("nomeCampanha"),
                    Description = reader.IsDBNull(reader.GetOrdinal("descricao")) ? string.Empty : reader.GetString("descricao"),
                    MessageText = reader.IsDBNull(reader.GetOrdinal("mensagem")) ? string.Empty : reader.GetString("mensagem"),
                    CreatedAt = DateTime.SpecifyKind(reader.GetDateTime("create_at"), DateTimeKind.Utc),
                    LastModifiedAt = DateTime.SpecifyKind(reader.GetDateTime("alterado"), DateTimeKind.Utc),
                });
            }
        }

        if (campaigns.Count == 0)
            return campaigns;

        var byId = campaigns.ToDictionary(c => c.Id);
        await using (var cmd = new MySqlCommand(@"
            SELECT a.id, a.campanhaId, a.anexoId, a.tipo, a.caminhoArquivo, a.url, a.nomeExibicao, a.tamanhoBytes,
                   a.posicao, a.referencia, a.create_at
            FROM campanhaAnexo a
            JOIN campanha c ON c.id = a.campanhaId
            WHERE c.assinaturaId = @assinaturaId AND c.delete_at IS NULL
            ORDER BY a.campanhaId, a.ordem, a.id", conn))
        {
            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                if (!byId.TryGetValue(reader.GetInt32("campanhaId"), out var campaign))
                    continue;

                campaign.Attachments.Add(new CampaignAttachment
                {
                    DbId = reader.GetInt32("id"),
                    Id = reader.GetString("anexoId"),
                    Type = (CampaignAttachmentType)reader.GetInt32("tipo"),
                    FilePath = ReadNullable(reader, "caminhoArquivo"),
                    Url = ReadNullable(reader, "url"),
                    DisplayName = ReadNullable(reader, "nomeExibicao") ?? string.Empty,
                    FileSizeBytes = reader.IsDBNull(reader.GetOrdinal("tamanhoBytes")) ? null : reader.GetInt64("tamanhoBytes"),
                    Posicao = ReadNullable(reader, "posicao") ?? string.Empty,
                    Referencia = ReadNullable(reader, "referencia") ?? string.Empty,
                    CreatedAt = DateTime.SpecifyKind(reader.GetDateTime("create_at"), DateTimeKind.Utc),
                });
            }
        }

        return campaigns;
    }

    public async Task SaveAsync(IEnumerable<Campaign> campaigns, int assinaturaId, CancellationToken ct = default)
    {
        await using var conn = new MySqlConnection(DbConnectionFactory.RequireConnectionString());
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        foreach (var campaign in campaigns)
        {
            if (campaign.Id <= 0)
            {
                await using var insert = new MySqlCommand(@"
                    INSERT INTO campanha (assinaturaId, nomeCampanha, descricao, mensagem, create_at, update_at)
                    VALUES (@assinaturaId, @nome, @descricao, @mensagem, @criado, @alterado);
                    SELECT LAST_INSERT_ID();", conn, tx);
                AddCampaignParameters(insert, campaign, assinaturaId);
                insert.Parameters.AddWithValue("@criado", campaign.CreatedAt);
                campaign.Id = Convert.ToInt32(await insert.ExecuteScalarAsync(ct));
            }
            else
            {
                await using var update = new MySqlCommand(@"
                    UPDATE campanha SET nomeCampanha = @nome, descricao = @descricao, mensagem = @mensagem, update_at = @alterado
                    WHERE id = @id AND assinaturaId = @assinaturaId AND delete_at IS NULL", conn, tx);
                AddCampaignParameters(update, campaign, assinaturaId);
                update.Parameters.AddWithValue("@id", campaign.Id);
                await update.ExecuteNonQueryAsync(ct);
            }

            // The attachment list is written as a whole: rows the campaign no longer holds go away,
            // the others are rewritten in list order.
            await using (var delete = new MySqlCommand("DELETE FROM campanhaAnexo WHERE campanhaId = @campanhaId", conn, tx))
            {
                delete.Parameters.AddWithValue("@campanhaId", campaign.Id);
                await delete.ExecuteNonQueryAsync(ct);
            }

            for (var i = 0; i < campaign.Attachments.Count; i++)
            {
                var a = campaign.Attachments[i];
                await using var insert = new MySqlCommand(@"
                    INSERT INTO campanhaAnexo (campanhaId, anexoId, ordem, tipo, caminhoArquivo, url, nomeExibicao, tamanhoBytes, posicao, referencia, create_at)
                    VALUES (@campanhaId, @anexoId, @ordem, @tipo, @caminho, @url, @nome, @tamanho, @posicao, @referencia, @criado);
                    SELECT LAST_INSERT_ID();", conn, tx);
                insert.Parameters.AddWithValue("@campanhaId", campaign.Id);
                insert.Parameters.AddWithValue("@anexoId", a.Id);
                insert.Parameters.AddWithValue("@ordem", i);
                insert.Parameters.AddWithValue("@tipo", (int)a.Type);
                insert.Parameters.AddWithValue("@caminho", (object?)a.FilePath ?? DBNull.Value);
                insert.Parameters.AddWithValue("@url", (object?)a.Url ?? DBNull.Value);
                insert.Parameters.AddWithValue("@nome", a.DisplayName ?? string.Empty);
                insert.Parameters.AddWithValue("@tamanho", (object?)a.FileSizeBytes ?? DBNull.Value);
                insert.Parameters.AddWithValue("@posicao", (object?)a.Posicao ?? DBNull.Value);
                insert.Parameters.AddWithValue("@referencia", (object?)a.Referencia ?? DBNull.Value);
                insert.Parameters.AddWithValue("@criado", a.CreatedAt);
                a.DbId = Convert.ToInt32(await insert.ExecuteScalarAsync(ct));
            }
        }

        await tx.CommitAsync(ct);
        Log.Information("Campanhas salvas para a assinatura {AssinaturaId}", assinaturaId);
    }

    public async Task DeleteCampaignAsync(int assinaturaId, int campaignId, CancellationToken ct = default)
    {
        await using var conn = new MySqlConnection(DbConnectionFactory.RequireConnectionString());
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        await using (var cmd = new MySqlCommand(@"
            DELETE a FROM campanhaAnexo a JOIN campanha c ON c.id = a.campanhaId
            WHERE c.id = @id AND c.assinaturaId = @assinaturaId", conn, tx))
        {
            cmd.Parameters.AddWithValue("@id", campaignId);
            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        await using (var cmd = new MySqlCommand(
            "UPDATE campanha SET delete_at = UTC_TIMESTAMP() WHERE id = @id AND assinaturaId = @assinaturaId AND delete_at IS NULL", conn, tx))
        {
            cmd.Parameters.AddWithValue("@id", campaignId);
            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        await tx.CommitAsync(ct);
    }

    private static void AddCampaignParameters(MySqlCommand cmd, Campaign campaign, int assinaturaId)
    {
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
        cmd.Parameters.AddWithValue("@nome", campaign.Name);
        cmd.Parameters.AddWithValue("@descricao", campaign.Description ?? string.Empty);
        cmd.Parameters.AddWithValue("@mensagem", campaign.MessageText ?? string.Empty);
        cmd.Parameters.AddWithValue("@alterado", campaign.LastModifiedAt);
    }

    private static string? ReadNullable(MySqlDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }
}
