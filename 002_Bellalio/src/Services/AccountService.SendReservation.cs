/*
 * Reserves one send slot for the current account and subscription by inserting an envio row with
 * status RESERVADO inside a single MySQL transaction, returning the new row id, or null when the
 * plan quota is used up. The short overload forwards to TryReserveEnvioAsync, which checks the
 * arguments against the service's current account and subscription. It then runs these steps on
 * one connection and transaction: lock the account row, confirm the subscription belongs to the
 * account, refresh its status from the due date, read status and quota, count slots in use, and
 * insert. Errors roll back the transaction and are rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using Serilog;

namespace Bellalio.Services;

public partial class AccountService : IAccountService, ILicenseCacheInvalidation
{
    /// <summary>
    /// The quota is read from plano.limiteEnvio inside the reservation, so the caller's
    /// instanciaNome and limiteEnvio are not used here.
    /// </summary>
    public Task<int?> TryReserveSendSlotAsync(int contaId, int? assinaturaId, int campanhaId, int listaNomeId, string instanciaNome, string destinatarioNome, string destinatarioFone, string? mensagemErro, int limiteEnvio, CancellationToken ct = default)
        => TryReserveEnvioAsync(contaId, assinaturaId, campanhaId, listaNomeId, destinatarioNome, destinatarioFone, mensagemErro, ct);

    /// <summary>
    /// Returns null only when the quota is reached. Ownership or identity mismatches, a missing
    /// subscription and a suspended or expired subscription all throw InvalidOperationException
    /// instead.
    /// </summary>
    public async Task<int?> TryReserveEnvioAsync(int contaId, int? assinaturaId, int? campanhaId, int? listaNomeId, string destinatarioNome, string destinatarioFone, string? mensagemErro, CancellationToken ct)
    {
        if (!assinaturaId.HasValue)
        {
            throw new InvalidOperationException("assinaturaId é obrigatório para reservar slot.");
        }

        // Reservations are limited to the account and subscription held in this instance's fields.
        // An unset or different value throws before any connection is opened.
        if (!_currentAccountId.HasValue || contaId != _currentAccountId.Value)
        {
            throw new InvalidOperationException("Conta informada não corresponde à conta corrente.");
        }

        if (!_currentAssinaturaId.HasValue || assinaturaId.Value != _currentAssinaturaId.Value)
        {
            throw new InvalidOperationException("Assinatura informada não corresponde à assinatura corrente.");
        }

        var connectionString = DbConnectionFactory.RequireConnectionString();

        await using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync(ct);

        await using var tx = await connection.BeginTransactionAsync(ct);

        try
        {
            // FOR UPDATE holds a lock on the account row until commit or rollback. This serializes
            // concurrent reservations for the same account, so two callers cannot both count the
            // same usage and both insert past the limit. The scalar result is discarded because
            // only the lock matters.
            await using (var lockCmd = new MySqlCommand(@"SELECT id FROM conta WHERE id = @contaId FOR UPDATE", connection, tx))
            {
                lockCmd.Parameters.AddWithValue("@contaId", contaId);
                await lockCmd.ExecuteScalarAsync(ct);
            }

            await using (var vincCmd = new MySqlCommand(@"SELECT COUNT(*) FROM assinaturas WHERE id = @assinaturaId AND contaId = @contaId", connection, tx))
            {
                vincCmd.Parameters.AddWithValue("@assinaturaId", assinaturaId.Value);
                vincCmd.Parameters.AddWithValue("@contaId", contaId);
                var vincResult = await vincCmd.ExecuteScalarAsync(ct);
                // A count of zero means the subscription id does not exist or belongs to another
                // account.
                if (Convert.ToInt32(vincResult) == 0)
                {
                    await tx.RollbackAsync(ct);
                    throw new InvalidOperationException("Assinatura não pertence à conta informada.");
                }
            }

            await EnsureStatusCacheAsync(connection, tx, ct);

            // The status is recomputed from the due date before it is read. A date before today
            // sets status 2, today or later sets 1, and a null date keeps the current status. Rows
            // whose status text is CANCELADA, ignoring case and surrounding spaces, are not
            // changed. For example, a subscription due yesterday becomes 2 and is rejected below.
            await using (var statusUpdateCmd = new MySqlCommand(@"
                UPDATE assinaturas a
                LEFT JOIN assinaturaStatus statusAtual ON statusAtual.id = a.assinaturaStatusId
                SET a.assinaturaStatusId = CASE
                    WHEN a.dataVencimento IS NOT NULL AND CAST(a.dataVencimento AS DATE) < CURDATE() THEN 2
                    WHEN a.dataVencimento IS NOT NULL AND CAST(a.dataVencimento AS DATE) >= CURDATE() THEN 1
                    ELSE a.assinaturaStatusId
                END
                WHERE a.id = @assinaturaId AND a.contaId = @contaId
                  AND (statusAtual.assStatus IS NULL OR TRIM(UPPER(statusAtual.assStatus)) <> 'CANCELADA')", connection, tx))
            {
                statusUpdateCmd.Parameters.AddWithValue("@assinaturaId", assinaturaId.Value);
                statusUpdateCmd.Parameters.AddWithValue("@contaId", contaId);
                await statusUpdateCmd.ExecuteNonQueryAsync(ct);
            }

            int statusId;
            DateTime? dataVencimento;
            int limiteEnvio;

            await using (var statusCmd = new MySqlCommand(@"
                SELECT a.assinaturaStatusId, a.dataVencimento, p.limiteEnvio
                FROM assinaturas a
                JOIN plano p ON p.id = a.planoId
                WHERE a.id = @assinaturaId AND a.contaId = @contaId", connection, tx))
            {
                statusCmd.Parameters.AddWithValue("@assinaturaId", assinaturaId.Value);
                statusCmd.Parameters.AddWithValue("@contaId", contaId);

                await using var reader = await statusCmd.ExecuteReaderAsync(ct);
                if (!await reader.ReadAsync(ct))
                {
                    await tx.RollbackAsync(ct);
                    throw new InvalidOperationException("Assinatura corrente não encontrada.");
                }

                statusId = reader.GetInt32("assinaturaStatusId");
                dataVencimento = reader.IsDBNull(reader.GetOrdinal("dataVencimento"))
                    ? null
                    : reader.GetDateTime("dataVencimento");
                limiteEnvio = reader.GetInt32("limiteEnvio");
            }

            // Only status 1 with a due date on or after today's UTC date passes. A null due date
            // is rejected even when the status is 1.
            if (statusId != 1 || !dataVencimento.HasValue || dataVencimento.Value.Date < DateTime.UtcNow.Date)
            {
                await tx.RollbackAsync(ct);
                throw new InvalidOperationException("Assinatura suspensa ou expirada.");
            }

            await using var usageCmd = new MySqlCommand(@"SELECT COUNT(*) FROM envio WHERE contaId = @contaId AND assinaturaId = @assinaturaId AND status IN ('RESERVADO', 'ENVIADA')", connection, tx);
            usageCmd.Parameters.AddWithValue("@contaId", contaId);
            usageCmd.Parameters.AddWithValue("@assinaturaId", assinaturaId.Value);

            // Both RESERVADO and ENVIADA rows count against the quota.
            var used = Convert.ToInt32(await usageCmd.ExecuteScalarAsync(ct));
            // A limiteEnvio of zero or less means no limit. With a limit of 100, a count of 99
            // allows one more insert, which brings usage to 100, while a count of 100 returns
            // null.
            if (limiteEnvio > 0 && used >= limiteEnvio)
            {
                await tx.RollbackAsync(ct);
                return null;
            }

            // LAST_INSERT_ID in the same batch returns the id generated on this connection, and
            // ExecuteScalar reads it as the method result.
            await using var insertCmd = new MySqlCommand(@"
                INSERT INTO envio (contaId, assinaturaId, campanhaId, listaNomeId, destinatarioNome, destinatarioFone, status, mensagemErro)
                VALUES (@contaId, @assinaturaId, @campanhaId, @listaNomeId, @destinatarioNome, @destinatarioFone, 'RESERVADO', @mensagemErro);
                SELECT LAST_INSERT_ID();", connection, tx);

            insertCmd.Parameters.AddWithValue("@contaId", contaId);
            insertCmd.Parameters.AddWithValue("@assinaturaId", assinaturaId.Value);
            insertCmd.Parameters.AddWithValue("@campanhaId", campanhaId);
            insertCmd.Parameters.AddWithValue("@listaNomeId", listaNomeId);
            insertCmd.Parameters.AddWithValue("@destinatarioNome", destinatarioNome);
            insertCmd.Parameters.AddWithValue("@destinatarioFone", destinatarioFone);
            // A null error message is stored as SQL NULL.
            insertCmd.Parameters.AddWithValue("@mensagemErro", mensagemErro ?? (object)DBNull.Value);

            var insertResult = await insertCmd.ExecuteScalarAsync(ct);
            var id = Convert.ToInt32(insertResult);

            // Committing makes the reservation visible and releases the account row lock taken
            // above.
            await tx.CommitAsync(ct);

            return id;
        }
        catch
        {
            // Rollback is attempted only while the transaction is still attached to a connection.
            if (tx.Connection is not null)
            {
                await tx.RollbackAsync(ct);
            }
            throw;
        }
    }
}
