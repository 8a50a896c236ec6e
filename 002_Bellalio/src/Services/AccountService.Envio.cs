/*
 * Reads and writes envio rows in MySQL, each scoped by account, subscription, campaign and list
 * ids, and also holds helpers that map subscription rows and seed default parametros and
 * configuracoes rows inside a caller's transaction. Each public method opens its own connection
 * from DbConnectionFactory.RequireConnectionString, runs one parameterized statement and disposes
 * connection, command and reader when it returns. Rows enter envio through CopyListToEnvioAsync;
 * the other methods read them back, change one row's status or enviar flag, or reset, count or
 * delete a whole campaign and list slice. The two update methods, the reset, the delete and the
 * count catch and log every exception with Serilog, returning 0 or a new EnvioCounts where they
 * have a result; the copy, the read and the option methods let exceptions reach the caller. The
 * two option methods take account and subscription from the in-memory state and throw
 * InvalidOperationException when it is missing or inactive.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bellalio.Models;
using MySqlConnector;
using Serilog;

namespace Bellalio.Services;

/// <summary>
/// Concrete implementation of account management: loads data from MySQL and
/// maintains an in-memory holder for the active account and subscription.
/// </summary>
public partial class AccountService : IAccountService, ILicenseCacheInvalidation
{
    /// <summary>
    /// Runs the caller's command and maps every result row to a SubscriptionData. The query must
    /// return every column named here, because GetOrdinal and the named getters throw on an unknown
    /// column. The reader is disposed on return, but the command and its connection stay owned by
    /// the caller.
    /// </summary>
    private static async Task<List<SubscriptionData>> ReadSubscriptionsAsync(MySqlCommand cmd, CancellationToken ct)
    {
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var list = new List<SubscriptionData>();
        while (await reader.ReadAsync(ct))
        {
            list.Add(new SubscriptionData
            {
                AssinaturaId = reader.GetInt32("assinaturaId"),
                PlanoId = reader.GetInt32("planoId"),
                AssinaturaStatusId = reader.GetInt32("assinaturaStatusId"),
                Nome = reader.IsDBNull(reader.GetOrdinal("assinaturaNome")) ? null : reader.GetString("assinaturaNome"),
                PlanoNome = reader.IsDBNull(reader.GetOrdinal("planoNome")) ? string.Empty : reader.GetString("planoNome"),
                PlanoDescricao = reader.IsDBNull(reader.GetOrdinal("planoDescricao")) ? null : reader.GetString("planoDescricao"),
                PlanoValor = reader.IsDBNull(reader.GetOrdinal("planoValor")) ? (decimal?)null : reader.GetDecimal("planoValor"),
                StatusNome = reader.IsDBNull(reader.GetOrdinal("statusNome")) ? null : reader.GetString("statusNome"),
                StatusDescricao = reader.IsDBNull(reader.GetOrdinal("statusDescricao")) ? null : reader.GetString("statusDescricao"),
                DataVencimento = reader.IsDBNull(reader.GetOrdinal("dataVencimento")) ? null : reader.GetDateTime("dataVencimento"),
                ComputerIdentifier = reader.IsDBNull(reader.GetOrdinal("computadorIdentificador")) ? null : Convert.ToString(reader.GetValue(reader.GetOrdinal("computadorIdentificador"))),
                ComputerName = reader.IsDBNull(reader.GetOrdinal("computadorNome")) ? null : reader.GetString("computadorNome")
            });
        }
        return list;
    }

    /// <summary>
    /// Uses the caller's connection and transaction, so the row commits or rolls back together with
    /// the caller's other statements. The five parm columns get fixed literal text and delete_at is
    /// NULL, so the row counts as live. Each call inserts another row, because nothing checks for
    /// an existing one.
    /// </summary>
    private static async Task InsertDefaultParametersAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int assinaturaId,
        CancellationToken ct)
    {
        await using var cmd = new MySqlCommand(@"
            INSERT INTO parametros (assinaturaId, parm1, parm2, parm3, parm4, parm5, create_at, update_at, delete_at)
            VALUES (@aid, 'Parm1', 'Parm2', 'Parm3', 'Parm4', 'Parm5', CURRENT_TIMESTAMP, CURRENT_TIMESTAMP, NULL)", conn, tx);
        cmd.Parameters.AddWithValue("@aid", assinaturaId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Inserts the default configuracoes row for an account and subscription pair only when none
    /// exists, inside the caller's transaction. Calling it twice for the same pair leaves one row,
    /// because the second INSERT ... SELECT finds a match in NOT EXISTS and selects nothing.
    /// </summary>
    private static async Task InsertDefaultConfigAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int contaId,
        int assinaturaId,
        CancellationToken ct)
    {
        const int defaultExcluirLogsDays = 7;

        await using var cmd = new MySqlCommand(@"
            INSERT INTO configuracoes (contaId, assinaturaId, excluirLogs)
            SELECT @contaId, @assinaturaId, @valor
            FROM DUAL
            WHERE NOT EXISTS (
                SELECT 1 FROM configuracoes
                WHERE contaId = @contaId AND assinaturaId = @assinaturaId
            )", conn, tx);
        cmd.Parameters.AddWithValue("@contaId", contaId);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
        // The value goes in as text, so 7 is sent as "7".
        cmd.Parameters.AddWithValue("@valor", defaultExcluirLogsDays.ToString());
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns the live envio rows of one campaign and list, ordered by id ascending. An empty or
    /// whitespace connection string yields an empty list instead of an error. Rows whose
    /// envioStatus or enviar is NULL, and rows with delete_at set, are filtered out by the query.
    /// </summary>
    public async Task<List<EnvioRecord>> GetEnvioRecordsAsync(int contaId, int assinaturaId, int campanhaId, int listaNomeId, CancellationToken ct = default)
    {
        var connString = DbConnectionFactory.RequireConnectionString();
        if (string.IsNullOrWhiteSpace(connString))
            return new List<EnvioRecord>();

        await using var conn = new MySqlConnection(connString);
        await conn.OpenAsync(ct);

        // The LEFT JOIN keeps rows whose destinatarioDddId has no matching ddd row;
        // destinatarioDdd then comes back NULL and maps to null.
        await using var cmd = new MySqlCommand(@"
            SELECT e.id, e.contaId, e.assinaturaId, e.campanhaId, e.listaNomeId,
                   e.destinatarioDddId, d.ddd AS destinatarioDdd,
                   e.destinatarioNome, e.destinatarioFone,
                   e.parm1, e.parm2, e.parm3, e.parm4, e.parm5,
                   e.envioStatus, e.enviar, e.create_at
            FROM envio e
            LEFT JOIN ddd d ON d.id = e.destinatarioDddId
            WHERE e.contaId = @contaId AND e.assinaturaId = @assinaturaId
              AND e.campanhaId = @campanhaId
              AND e.listaNomeId = @listaNomeId
              AND e.envioStatus IS NOT NULL
              AND e.enviar IS NOT NULL
              AND e.delete_at IS NULL
            ORDER BY e.id", conn);
        cmd.Parameters.AddWithValue("@contaId", contaId);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
        cmd.Parameters.AddWithValue("@campanhaId", campanhaId);
        cmd.Parameters.AddWithValue("@listaNomeId", listaNomeId);

        var list = new List<EnvioRecord>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // The ordinals of envioStatus and enviar are looked up once per row and reused for the
            // null check and the read.
            var envioStatusOrd = reader.GetOrdinal("envioStatus");
            var enviarOrd = reader.GetOrdinal("enviar");
            list.Add(new EnvioRecord
            {
                Id = reader.GetInt32("id"),
                ContaId = reader.GetInt32("contaId"),
                AssinaturaId = reader.GetInt32("assinaturaId"),
                CampanhaId = reader.GetInt32("campanhaId"),
                ListaNomeId = reader.GetInt32("listaNomeId"),
                DestinatarioDddId = reader.IsDBNull(reader.GetOrdinal("destinatarioDddId")) ? null : reader.GetInt32("destinatarioDddId"),
                DestinatarioDdd = reader.IsDBNull(reader.GetOrdinal("destinatarioDdd")) ? null : reader.GetString("destinatarioDdd"),
                DestinatarioNome = reader.IsDBNull(reader.GetOrdinal("destinatarioNome")) ? string.Empty : reader.GetString("destinatarioNome"),
                DestinatarioFone = reader.IsDBNull(reader.GetOrdinal("destinatarioFone")) ? string.Empty : reader.GetString("destinatarioFone"),
                Parm1 = reader.IsDBNull(reader.GetOrdinal("parm1")) ? null : reader.GetString("parm1"),
                Parm2 = reader.IsDBNull(reader.GetOrdinal("parm2")) ? null : reader.GetString("parm2"),
                Parm3 = reader.IsDBNull(reader.GetOrdinal("parm3")) ? null : reader.GetString("parm3"),
                Parm4 = reader.IsDBNull(reader.GetOrdinal("parm4")) ? null : reader.GetString("parm4"),
                Parm5 = reader.IsDBNull(reader.GetOrdinal("parm5")) ? null : reader.GetString("parm5"),
                EnvioStatus = reader.IsDBNull(envioStatusOrd) ? 1 : reader.GetInt32(envioStatusOrd),
                Enviar = reader.IsDBNull(enviarOrd) ? "S" : reader.GetString(enviarOrd),
                CreateAt = reader.IsDBNull(reader.GetOrdinal("create_at")) ? DateTime.UtcNow : reader.GetDateTime("create_at")
            });
        }
        return list;
    }

    /// <summary>
    /// Copies the live contacts of one list into envio as new rows with envioStatus 1 and enviar
    /// 'S', and returns the number of rows inserted. Example: a list of 10 live contacts, one with
    /// an empty phone and three whose phone already has a live envio row for this campaign and
    /// list, inserts 6 and returns 6.
    /// </summary>
    public async Task<int> CopyListToEnvioAsync(int contaId, int assinaturaId, int campanhaId, int listaNomeId, CancellationToken ct = default)
    {
        var connString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connString);
        await conn.OpenAsync(ct);

        // The JOIN on listaNome with ln.assinaturaId keeps a list of another subscription from
        // being copied. NULL parm values are stored as empty strings. NOT EXISTS skips any phone
        // that already has a live envio row for this account, subscription, campaign and list, so
        // calling the method again adds only contacts that are new since the last call.
        await using var cmd = new MySqlCommand(@"
                INSERT INTO envio (contaId, assinaturaId, campanhaId, listaNomeId, destinatarioDddId, destinatarioNome, destinatarioFone, parm1, parm2, parm3, parm4, parm5, envioStatus, enviar)
                SELECT @contaId, @assinaturaId, @campanhaId, l.listaNomeId, l.dddId, l.nomeContato, l.fone, COALESCE(l.parm1, ''), COALESCE(l.parm2, ''), COALESCE(l.parm3, ''), COALESCE(l.parm4, ''), COALESCE(l.parm5, ''), 1, 'S'
                FROM lista l
                JOIN listaNome ln ON ln.id = l.listaNomeId
                WHERE l.listaNomeId = @listaNomeId
                  AND ln.assinaturaId = @assinaturaId
                  AND l.delete_at IS NULL AND ln.delete_at IS NULL AND l.fone <> ''
                  AND NOT EXISTS (
                      SELECT 1 FROM envio e
                      WHERE e.contaId = @contaId AND e.assinaturaId = @assinaturaId
                        AND e.campanhaId = @campanhaId
                        AND e.listaNomeId = l.listaNomeId
                        AND e.destinatarioFone = l.fone
                        AND e.envioStatus IS NOT NULL
                        AND e.enviar IS NOT NULL
                        AND e.delete_at IS NULL
                  )", conn);
        cmd.Parameters.AddWithValue("@contaId", contaId);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
        cmd.Parameters.AddWithValue("@campanhaId", campanhaId);
        cmd.Parameters.AddWithValue("@listaNomeId", listaNomeId);

        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Sets one row's envioStatus and update_at. Matching also on contaId and assinaturaId means an
    /// id that belongs to another account changes nothing. Every exception, cancellation included,
    /// is logged and swallowed, so the caller cannot tell a failed update from a successful one.
    /// </summary>
    public async Task UpdateEnvioStatusAsync(int contaId, int assinaturaId, int envioId, int envioStatus, CancellationToken ct = default)
    {
        try
        {
            var connString = DbConnectionFactory.RequireConnectionString();
            await using var conn = new MySqlConnection(connString);
            await conn.OpenAsync(ct);
            await using var cmd = new MySqlCommand(
                "UPDATE envio SET envioStatus = @envioStatus, update_at = CURRENT_TIMESTAMP WHERE id = @id AND contaId = @contaId AND assinaturaId = @assinaturaId",
                conn);
            cmd.Parameters.AddWithValue("@envioStatus", envioStatus);
            cmd.Parameters.AddWithValue("@id", envioId);
            cmd.Parameters.AddWithValue("@contaId", contaId);
            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao atualizar envioStatus do envio {EnvioId}", envioId);
        }
    }

    /// <summary>
    /// Sets one row's enviar flag under the same account and subscription match. Unlike the status
    /// update, it leaves update_at unchanged. Failures are logged and swallowed in the same way.
    /// </summary>
    public async Task UpdateEnvioEnviarAsync(int contaId, int assinaturaId, int envioId, string enviar, CancellationToken ct = default)
    {
        try
        {
            var connString = DbConnectionFactory.RequireConnectionString();
            await using var conn = new MySqlConnection(connString);
            await conn.OpenAsync(ct);
            await using var cmd = new MySqlCommand(
                "UPDATE envio SET enviar = @enviar WHERE id = @id AND contaId = @contaId AND assinaturaId = @assinaturaId",
                conn);
            cmd.Parameters.AddWithValue("@enviar", enviar);
            cmd.Parameters.AddWithValue("@id", envioId);
            cmd.Parameters.AddWithValue("@contaId", contaId);
            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao atualizar enviar do envio {EnvioId}", envioId);
        }
    }

    /// <summary>
    /// Puts every live row of the campaign and list back to envioStatus 1 and returns the row count
    /// the server reports. If anything throws, the error is logged and 0 is returned, so 0 can mean
    /// either no rows or a failure.
    /// </summary>
    public async Task<int> ResetEnvioStatusAsync(int contaId, int assinaturaId, int campanhaId, int listaNomeId, CancellationToken ct = default)
    {
        try
        {
            var connString = DbConnectionFactory.RequireConnectionString();
            await using var conn = new MySqlConnection(connString);
            await conn.OpenAsync(ct);
            await using var cmd = new MySqlCommand(@"
                UPDATE envio SET envioStatus = 1
                WHERE contaId = @contaId AND assinaturaId = @assinaturaId
                  AND campanhaId = @campanhaId
                  AND listaNomeId = @listaNomeId
                  AND delete_at IS NULL", conn);
            cmd.Parameters.AddWithValue("@contaId", contaId);
            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            cmd.Parameters.AddWithValue("@campanhaId", campanhaId);
            cmd.Parameters.AddWithValue("@listaNomeId", listaNomeId);
            return await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao reiniciar envios");
            return 0;
        }
    }

    /// <summary>
    /// Physically removes the live rows of the campaign and list. Rows that already have delete_at
    /// set are kept. It returns the deleted count, or 0 after a logged failure.
    /// </summary>
    public async Task<int> DeleteEnvioRecordsAsync(int contaId, int assinaturaId, int campanhaId, int listaNomeId, CancellationToken ct = default)
    {
        try
        {
            var connString = DbConnectionFactory.RequireConnectionString();
            await using var conn = new MySqlConnection(connString);
            await conn.OpenAsync(ct);
            await using var cmd = new MySqlCommand(@"
                DELETE FROM envio
                WHERE contaId = @contaId AND assinaturaId = @assinaturaId
                  AND campanhaId = @campanhaId
                  AND listaNomeId = @listaNomeId
                  AND delete_at IS NULL", conn);
            cmd.Parameters.AddWithValue("@contaId", contaId);
            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            cmd.Parameters.AddWithValue("@campanhaId", campanhaId);
            cmd.Parameters.AddWithValue("@listaNomeId", listaNomeId);
            return await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao excluir envios");
            return 0;
        }
    }

    /// <summary>
    /// Counts the live rows of a campaign and list in one pass. A blank connection string, an empty
    /// result or an exception all give a new EnvioCounts.
    /// </summary>
    public async Task<EnvioCounts> GetEnvioCountsAsync(int contaId, int assinaturaId, int campanhaId, int listaNomeId, CancellationToken ct = default)
    {
        try
        {
            var connString = DbConnectionFactory.RequireConnectionString();
            if (string.IsNullOrWhiteSpace(connString)) return new EnvioCounts();
            await using var conn = new MySqlConnection(connString);
            await conn.OpenAsync(ct);
            // In MySQL a comparison such as envioStatus = 1 evaluates to 1 or 0, so SUM counts the
            // matches. A NULL status makes the comparison NULL, which SUM skips, while COUNT(*)
            // still counts that row. COALESCE turns the NULL that SUM gives over zero rows into 0.
            // Example: statuses 1, 1, 2, 3 and NULL give total 5, pendentes 2, enviados 1 and
            // falhas 1.
            await using var cmd = new MySqlCommand(@"
                SELECT
                    COUNT(*) AS total,
                    COALESCE(SUM(envioStatus = 1), 0) AS pendentes,
                    COALESCE(SUM(envioStatus = 2), 0) AS enviados,
                    COALESCE(SUM(envioStatus = 3), 0) AS falhas
                FROM envio
                WHERE contaId = @contaId AND assinaturaId = @assinaturaId
                  AND campanhaId = @campanhaId
                  AND listaNomeId = @listaNomeId
                  AND delete_at IS NULL", conn);
            cmd.Parameters.AddWithValue("@contaId", contaId);
            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            cmd.Parameters.AddWithValue("@campanhaId", campanhaId);
            cmd.Parameters.AddWithValue("@listaNomeId", listaNomeId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (await reader.ReadAsync(ct))
            {
                return new EnvioCounts
                {
                    Total = reader.GetInt32("total"),
                    Pendentes = reader.GetInt32("pendentes"),
                    Enviados = reader.GetInt32("enviados"),
                    Falhas = reader.GetInt32("falhas")
                };
            }
            return new EnvioCounts();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao consultar contadores de envio");
            return new EnvioCounts();
        }
    }

    /// <summary>
    /// Lists the distinct campaigns that have envio rows for the current account and subscription,
    /// for use as filter options. The ids come from the in-memory state, so both checks below must
    /// pass before any query runs.
    /// </summary>
    public async Task<System.Collections.Generic.List<EnvioCampaignFilterOption>> GetEnvioCampaignOptionsAsync(CancellationToken ct = default)
    {
        if (!HasCurrentAccount || !_currentAssinaturaId.HasValue)
            throw new InvalidOperationException("Conta ou assinatura não disponível.");
        if (!HasActiveSubscription)
            throw new InvalidOperationException("Assinatura não está ativa.");

        var contaId = CurrentAccountId;
        var assinaturaId = _currentAssinaturaId.Value;

        var connString = DbConnectionFactory.RequireConnectionString();
        if (string.IsNullOrWhiteSpace(connString))
            throw new InvalidOperationException("String de conexão não configurada.");

        await using var conn = new MySqlConnection(connString);
        await conn.OpenAsync(ct);

        // The LEFT JOIN also matches on assinaturaId, so a campaign name from another subscription
        // is never attached. Rows with no matching campaign sort first, because NULL names come
        // first in MySQL ascending order.
        await using var cmd = new MySqlCommand(@"
            SELECT DISTINCT e.campanhaId, c.nomeCampanha AS campanhaNome
            FROM envio e
            LEFT JOIN campanha c ON c.id = e.campanhaId AND c.assinaturaId = e.assinaturaId
            WHERE e.contaId = @contaId AND e.assinaturaId = @assinaturaId
            ORDER BY c.nomeCampanha, e.campanhaId", conn);
        cmd.Parameters.AddWithValue("@contaId", contaId);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);

        var list = new System.Collections.Generic.List<EnvioCampaignFilterOption>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            list.Add(new EnvioCampaignFilterOption
            {
                CampaignId = reader.GetInt32("campanhaId"),
                CampaignName = reader.IsDBNull(reader.GetOrdinal("campanhaNome"))
                    ? reader.GetInt32("campanhaId").ToString()
                    : reader.GetString("campanhaNome")
            });
        }
        return list;
    }

    /// <summary>
    /// Lists the distinct lists that have envio rows for the current account and subscription,
    /// labeled with their group name. The inner JOIN on listaNome drops envio rows whose list row
    /// does not exist.
    /// </summary>
    public async Task<System.Collections.Generic.List<EnvioListFilterOption>> GetEnvioListaOptionsAsync(CancellationToken ct = default)
    {
        if (!HasCurrentAccount || !_currentAssinaturaId.HasValue)
            throw new InvalidOperationException("Conta ou assinatura não disponível.");
        if (!HasActiveSubscription)
            throw new InvalidOperationException("Assinatura não está ativa.");

        var contaId = CurrentAccountId;
        var assinaturaId = _currentAssinaturaId.Value;

        var connString = DbConnectionFactory.RequireConnectionString();
        if (string.IsNullOrWhiteSpace(connString))
            throw new InvalidOperationException("String de conexão não configurada.");

        await using var conn = new MySqlConnection(connString);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand(@"
            SELECT DISTINCT e.listaNomeId, ln.nome AS listaNome, g.nomeGrupo AS grupoNome
            FROM envio e
            JOIN listaNome ln ON ln.id = e.listaNomeId
            LEFT JOIN grupo g ON g.id = ln.grupoId AND g.assinaturaId = ln.assinaturaId
            WHERE e.contaId = @contaId AND e.assinaturaId = @assinaturaId
            ORDER BY g.nomeGrupo, ln.nome", conn);
        cmd.Parameters.AddWithValue("@contaId", contaId);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);

        var list = new System.Collections.Generic.List<EnvioListFilterOption>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var id = reader.GetInt32("listaNomeId");
            var nome = reader.IsDBNull(reader.GetOrdinal("listaNome")) ? "" : reader.GetString("listaNome");
            var grupo = reader.IsDBNull(reader.GetOrdinal("grupoNome")) ? "" : reader.GetString("grupoNome");
            // The label prefers "group / list" and falls back to whichever part is present, then
            // to the id. Examples: group "A" with list "B" gives "A / B", group "A" with a blank
            // name gives "A", no group with list "B" gives "B", and neither gives the id, such as
            // "7".
            var displayName = string.IsNullOrWhiteSpace(grupo)
                ? (string.IsNullOrWhiteSpace(nome) ? id.ToString() : nome)
                : (string.IsNullOrWhiteSpace(nome) ? grupo : grupo + " / " + nome);
            list.Add(new EnvioListFilterOption { ListaNomeId = id, DisplayName = displayName });
        }
        return list;
    }
}
