/*
 * Reads and writes the number of log retention days for each contaId/assinaturaId pair in the
 * MySQL configuracoes table, opening a new connection from DbConnectionFactory on each call. The
 * read and the default-seeding method log errors and swallow them, with the read falling back to 7
 * days, while saving lets exceptions reach the caller. The day count is stored as the text of an
 * integer.
 */
using MySqlConnector;

namespace Bellalio.Services;

public class SettingsService : ISettingsService
{
    public const int DefaultLogRetentionDays = 7;

    /// <summary>
    /// Returns the stored value only when it parses as a positive integer; for example "30" gives
    /// 30, while "0", "-5", "abc", a missing row or SQL NULL (whose DBNull text is empty) all give
    /// 7.
    /// </summary>
    public async Task<int> GetLogRetentionDaysAsync(int contaId, int assinaturaId, CancellationToken ct = default)
    {
        try
        {
            var connString = DbConnectionFactory.RequireConnectionString();
            await using var conn = new MySqlConnection(connString);
            await conn.OpenAsync(ct);

            await using var cmd = new MySqlCommand(@"
                SELECT excluirLogs FROM configuracoes
                WHERE contaId = @contaId AND assinaturaId = @assinaturaId
                LIMIT 1", conn);

            cmd.Parameters.AddWithValue("@contaId", contaId);
            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);

            var result = await cmd.ExecuteScalarAsync(ct);

            if (result != null && int.TryParse(result.ToString(), out int days) && days > 0)
                return days;

            return DefaultLogRetentionDays;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erro ao carregar configuração de retenção de logs, usando padrão {Default} dias", DefaultLogRetentionDays);
            return DefaultLogRetentionDays;
        }
    }

    /// <summary>
    /// Values below 1 are replaced with 7, so saving 0 stores "7".
    /// </summary>
    public async Task SaveLogRetentionDaysAsync(int contaId, int assinaturaId, int days, CancellationToken ct = default)
    {
        if (days < 1) days = DefaultLogRetentionDays;

        var connString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connString);
        await conn.OpenAsync(ct);

        // Inserts a new row, or overwrites excluirLogs when the insert hits an existing unique
        // key.
        await using var cmd = new MySqlCommand(@"
            INSERT INTO configuracoes (contaId, assinaturaId, excluirLogs)
            VALUES (@contaId, @assinaturaId, @valor)
            ON DUPLICATE KEY UPDATE excluirLogs = @valor", conn);

        cmd.Parameters.AddWithValue("@contaId", contaId);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
        cmd.Parameters.AddWithValue("@valor", days.ToString());

        await cmd.ExecuteNonQueryAsync(ct);

        Serilog.Log.Information(
            "Configuração de retenção de logs salva: {Days} dias para conta {ContaId}, assinatura {AssinaturaId}",
            days, contaId, assinaturaId);
    }

    /// <summary>
    /// Inserts the 7-day default only when the pair has no row yet; an existing value is never
    /// overwritten, and failures are only logged.
    /// </summary>
    public async Task EnsureDefaultConfigAsync(int contaId, int assinaturaId, CancellationToken ct = default)
    {
        try
        {
            var connString = DbConnectionFactory.RequireConnectionString();
            await using var conn = new MySqlConnection(connString);
            await conn.OpenAsync(ct);

            await using var cmd = new MySqlCommand(@"
                INSERT INTO configuracoes (contaId, assinaturaId, excluirLogs)
                SELECT @contaId, @assinaturaId, @valor
                FROM DUAL
                WHERE NOT EXISTS (
                    SELECT 1 FROM configuracoes
                    WHERE contaId = @contaId AND assinaturaId = @assinaturaId
                )", conn);

            cmd.Parameters.AddWithValue("@contaId", contaId);
            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            cmd.Parameters.AddWithValue("@valor", DefaultLogRetentionDays.ToString());

            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erro ao garantir configuração padrão para conta {ContaId}, assinatura {AssinaturaId}", contaId, assinaturaId);
        }
    }
}
