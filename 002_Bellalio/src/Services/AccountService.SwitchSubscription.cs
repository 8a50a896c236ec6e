/*
 * Switches the signed-in account to another of its subscriptions, and copies a list's contacts
 * into a campaign's send queue. The switch runs in three steps on one connection: an ownership and
 * status check, a call to NormalizeCurrentSubscriptionAsync, then a re-read. Only after those does
 * it overwrite the account's in-memory subscription fields and clear the license cache. The sync
 * first refreshes contact data on queue rows that already exist, then inserts queue rows for
 * contacts not yet queued.
 */
using MySqlConnector;

namespace Bellalio.Services;

public partial class AccountService : IAccountService, ILicenseCacheInvalidation
{
    /// <summary>
    /// Returns true only when the subscription belongs to the current account, is not deleted, has
    /// status id 1 or 2, normalizes successfully and has a plan send limit; any other case returns
    /// false.
    /// </summary>
    public async Task<bool> SwitchCurrentSubscriptionAsync(int assinaturaId, CancellationToken ct)
    {
        // With no signed-in account there is nothing to check ownership against, so the switch is
        // refused.
        if (!_currentAccountId.HasValue) return false;
        var cs = DbConnectionFactory.RequireConnectionString();
        await using var cn = new MySqlConnection(cs);
        await cn.OpenAsync(ct);
        await using var cmd = new MySqlCommand(
            @"
            SELECT a.id AS assinaturaId, a.planoId, a.assinaturaStatusId, a.dataVencimento,
                   a.computadorIdentificador, a.computadorNome,
                   s.assStatus AS statusNome,
                   p.plano AS planoNome, p.limiteEnvio
            FROM assinaturas a
            LEFT JOIN assinaturaStatus s ON s.id = a.assinaturaStatusId
            LEFT JOIN plano p ON p.id = a.planoId
            WHERE a.id = @assinaturaId AND a.contaId = @contaId
              AND a.delete_at IS NULL
              AND a.assinaturaStatusId IN (1, 2)
            LIMIT 1", cn);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
        cmd.Parameters.AddWithValue("@contaId", _currentAccountId.Value);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // No row means a missing, deleted or foreign subscription, or one with another status, so
        // nothing is normalized.
        if (!await r.ReadAsync(ct)) return false;
        // A MySQL connection allows only one open reader, so this one must close before
        // normalization runs commands on the same connection.
        await r.CloseAsync();

        // A false result stops the switch before any in-memory field changes.
        var normalized = await NormalizeCurrentSubscriptionAsync(cn, _currentAccountId.Value, assinaturaId, ct);
        if (!normalized) return false;

        // The re-read after normalization also loads the custom name, so the cached values match
        // the row as it stands after normalization.
        await using var cmd2 = new MySqlCommand(
            @"
            SELECT a.id AS assinaturaId, a.planoId, a.assinaturaStatusId, a.dataVencimento,
                   a.computadorIdentificador, a.computadorNome,
                   a.nomePersonalizado AS assinaturaNome,
                   s.assStatus AS statusNome,
                   p.plano AS planoNome, p.limiteEnvio
            FROM assinaturas a
            LEFT JOIN assinaturaStatus s ON s.id = a.assinaturaStatusId
            LEFT JOIN plano p ON p.id = a.planoId
            WHERE a.id = @assinaturaId AND a.contaId = @contaId
              AND a.delete_at IS NULL
              AND a.assinaturaStatusId IN (1, 2)
            LIMIT 1", cn);
        cmd2.Parameters.AddWithValue("@assinaturaId", assinaturaId);
        cmd2.Parameters.AddWithValue("@contaId", _currentAccountId.Value);
        await using var r2 = await cmd2.ExecuteReaderAsync(ct);
        if (!await r2.ReadAsync(ct)) return false;

        var statusId = r2.GetInt32("assinaturaStatusId");
        // A null status name stays null, and a present one is trimmed.
        var statusName = (r2.IsDBNull(r2.GetOrdinal("statusNome")) ? null : r2.GetString("statusNome"))?.Trim();
        DateTime? expiration = r2.IsDBNull(r2.GetOrdinal("dataVencimento")) ? null : r2.GetDateTime("dataVencimento");
        var planName = r2.IsDBNull(r2.GetOrdinal("planoNome")) ? null : r2.GetString("planoNome");
        var assinaturaNome = r2.IsDBNull(r2.GetOrdinal("assinaturaNome")) ? null : r2.GetString("assinaturaNome");
        // A plan without a send limit, or a missing plan from the left join, fails the switch
        // while the previous subscription's fields are still in place.
        if (r2.IsDBNull(r2.GetOrdinal("limiteEnvio"))) return false;
        var sendLimit = r2.GetInt32("limiteEnvio");
        var computerIdentifierOrdinal = r2.GetOrdinal("computadorIdentificador");
        // Reading the raw value and converting it accepts the identifier column whatever its
        // stored type.
        var computerIdentifier = r2.IsDBNull(computerIdentifierOrdinal)
            ? null
            : Convert.ToString(r2.GetValue(computerIdentifierOrdinal));
        await r2.CloseAsync();

        // Fields are assigned only after every read succeeded, so the in-memory state never mixes
        // two subscriptions.
        _currentAssinaturaId = assinaturaId;
        _currentAssinaturaNome = assinaturaNome;
        _currentPlan = planName;
        _currentSendLimit = sendLimit;
        _currentExpiration = expiration;
        _currentAssinaturaStatusId = statusId;
        _currentAssinaturaStatusName = statusName;
        _currentComputerIdentifier = computerIdentifier;
        // Any pending-payment subscription id from before the switch is cleared.
        _pendingPaymentAssinaturaId = null;
        // Invalidation comes last, after every field holds the new subscription's values.
        InvalidateLicenseCache();
        return true;
    }

    // ── Bulk operations ──

    public async Task<int> SyncNewContactsToEnvioAsync(int contaId, int assinaturaId, int campanhaId, int listaNomeId, CancellationToken ct)
    {
        var cs = DbConnectionFactory.RequireConnectionString();
        await using var cn = new MySqlConnection(cs);
        await cn.OpenAsync(ct);

        // Rows already queued for this account, subscription, campaign and list get the current
        // name, area code and parameters from the list row with the same phone; a null parameter
        // becomes an empty string.
        await using (var refresh = new MySqlCommand(@"
                UPDATE envio e
                JOIN lista l ON l.listaNomeId = e.listaNomeId AND l.fone = e.destinatarioFone
                SET e.destinatarioNome = l.nomeContato,
                    e.destinatarioDddId = l.dddId,
                    e.parm1 = COALESCE(l.parm1, ''),
                    e.parm2 = COALESCE(l.parm2, ''),
                    e.parm3 = COALESCE(l.parm3, ''),
                    e.parm4 = COALESCE(l.parm4, ''),
                    e.parm5 = COALESCE(l.parm5, ''),
                    e.update_at = CURRENT_TIMESTAMP
                WHERE e.contaId = @contaId AND e.assinaturaId = @assinaturaId
                  AND e.campanhaId = @campanhaId
                  AND e.listaNomeId = @listaNomeId
                  AND e.delete_at IS NULL
                  AND l.delete_at IS NULL
                  AND l.fone <> ''", cn))
        {
            refresh.Parameters.AddWithValue("@contaId", contaId);
            refresh.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            refresh.Parameters.AddWithValue("@campanhaId", campanhaId);
            refresh.Parameters.AddWithValue("@listaNomeId", listaNomeId);
            await refresh.ExecuteNonQueryAsync(ct);
        }

        // Inserts a queue row with status 1 and send flag 'S' for each live contact with a
        // non-empty phone whose list belongs to the subscription and has no live queue row with
        // that phone. A queue row whose status or send flag is null does not count as queued, so
        // that contact gets another row.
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
                  )", cn);
        cmd.Parameters.AddWithValue("@contaId", contaId);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
        cmd.Parameters.AddWithValue("@campanhaId", campanhaId);
        cmd.Parameters.AddWithValue("@listaNomeId", listaNomeId);
        // Only the insert's affected-row count is returned. For example, with 10 contacts of which
        // 7 are already queued, the refresh updates those 7 and the method returns 3.
        return await cmd.ExecuteNonQueryAsync(ct);
    }
}
