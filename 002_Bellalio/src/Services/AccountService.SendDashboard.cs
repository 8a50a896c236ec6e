/*
 * Counts the send records (envio) of the current account and subscription by status, for the send
 * dashboard, with optional campaign and list filters. The method checks the account context, then
 * that each given filter id occurs among that context's sends, then runs one aggregate query on
 * the same open connection and maps its single row to SendDashboardData.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using Bellalio.Models;
using MySqlConnector;

namespace Bellalio.Services;

public partial class AccountService : IAccountService, ILicenseCacheInvalidation
{
    /// <summary>
    /// Throws InvalidOperationException when the context is missing or inactive, when a filter id
    /// is not found, or when no connection string is set; the two filters can be combined.
    /// </summary>
    public async Task<SendDashboardData> GetSendDashboardDataAsync(
        int? campanhaId,
        int? listaNomeId,
        CancellationToken ct = default)
    {
        // Dashboard de envio sempre deve considerar apenas registros:
        // - da conta atual;
        // - da assinatura atual;
        // - respeitando os filtros opcionais selecionados (campanha / lista).
        if (!HasCurrentAccount || _currentAssinaturaId == null)
            throw new InvalidOperationException("Conta ou assinatura não disponível.");

        // Checked only after the account and subscription are known to exist.
        if (!HasActiveSubscription)
            throw new InvalidOperationException("Assinatura não está ativa.");

        // Read once so that validation and aggregation all filter by the same account and
        // subscription.
        var contaId = CurrentAccountId;
        var assinaturaId = _currentAssinaturaId.Value;

        var connectionString = DbConnectionFactory.RequireConnectionString();
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new InvalidOperationException("String de conexão não configurada.");

        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        // Se algum filtro for informado, garante que ele pertence ao mesmo
        // contexto (conta/assinatura) antes de usar no dashboard.
        if (campanhaId is not null)
        {
            // COUNT over the whole WHERE always yields one row, so LIMIT 1 does not cap the count;
            // zero means no send of this context uses the campaign, so a campaign without sends
            // here is rejected too.
            await using var cmdValida = new MySqlCommand("SELECT COUNT(1) FROM envio WHERE contaId = @contaId AND assinaturaId = @assinaturaId AND campanhaId = @campanhaId LIMIT 1", conn);
            cmdValida.Parameters.AddWithValue("@contaId", contaId);
            cmdValida.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            cmdValida.Parameters.AddWithValue("@campanhaId", campanhaId.Value);
            var qtdCampanha = Convert.ToInt32(await cmdValida.ExecuteScalarAsync(ct));
            if (qtdCampanha == 0)
                throw new InvalidOperationException("Campanha não pertence ao contexto atual.");
        }

        if (listaNomeId is not null)
        {
            await using var cmdValida = new MySqlCommand("SELECT COUNT(1) FROM envio WHERE contaId = @contaId AND assinaturaId = @assinaturaId AND listaNomeId = @listaNomeId LIMIT 1", conn);
            cmdValida.Parameters.AddWithValue("@contaId", contaId);
            cmdValida.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            cmdValida.Parameters.AddWithValue("@listaNomeId", listaNomeId.Value);
            var qtdLista = Convert.ToInt32(await cmdValida.ExecuteScalarAsync(ct));
            if (qtdLista == 0)
                throw new InvalidOperationException("Lista não pertence ao contexto atual.");
        }

        // Agrega no próprio MySQL:
        // evita trazer todos os envios para memória e fazer contagem no C#.
        var sql = $@"
            SELECT
                COUNT(*) AS total,
                COALESCE(SUM(e.envioStatus = 1), 0) AS pendentes,
                COALESCE(SUM(e.envioStatus = 2), 0) AS enviados,
                COALESCE(SUM(e.envioStatus = 3), 0) AS falhas
            FROM envio e
            WHERE e.contaId = @contaId
              AND e.assinaturaId = @assinaturaId
              {(campanhaId != null ? "AND e.campanhaId = @campanhaId" : "")}
              {(listaNomeId != null ? "AND e.listaNomeId = @listaNomeId" : "")}";

        // Each comparison such as envioStatus = 1 gives 1 or 0 in MySQL, so SUM counts matching
        // rows; for example, statuses 1, 2, 2, 3, 4 give total 5, pendentes 1, enviados 2, falhas
        // 1, with status 4 counted only in total.
        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@contaId", contaId);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
        // Parameters are added only when the matching filter fragment was put into the SQL.
        if (campanhaId != null) cmd.Parameters.AddWithValue("@campanhaId", campanhaId.Value);
        if (listaNomeId != null) cmd.Parameters.AddWithValue("@listaNomeId", listaNomeId.Value);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // An aggregate without GROUP BY returns one row even when no send matches, and COALESCE
        // then makes the three sums 0 rather than NULL.
        if (await reader.ReadAsync(ct))
        {
            return new SendDashboardData
            {
                Total = reader.GetInt32("total"),
                Pendentes = reader.GetInt32("pendentes"),
                Enviados = reader.GetInt32("enviados"),
                Falhas = reader.GetInt32("falhas"),
            };
        }

        // Reached only if the reader returns no row.
        return new SendDashboardData();
    }
}
