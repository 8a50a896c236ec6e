/*
 * Loads the non-cancelled, non-deleted subscriptions of one account from MySQL. Before reading,
 * GetSubscriptionsAsync runs an UPDATE on the same open connection that resets each subscription's
 * status id from its due date, so the SELECT after it sees the refreshed status. A failure of that
 * UPDATE is only logged and the read still happens. Any other failure is logged and rethrown,
 * while a blank connection string yields an empty list. IsSubscriptionValid judges a single loaded
 * row by its status id alone.
 */
using Bellalio.Models;
using MySqlConnector;
using Serilog;
using System.Collections.Generic;

namespace Bellalio.Services;

/// <summary>
/// Lista as assinaturas da conta.
/// </summary>
public class SubscriptionAccessService : ISubscriptionAccessService
{
    public async Task<List<SubscriptionAccessData>> GetSubscriptionsAsync(int contaId, CancellationToken ct = default)
    {
        var list = new List<SubscriptionAccessData>();

        try
        {
            var connectionString = DbConnectionFactory.RequireConnectionString();
            // A blank connection string ends the call with the empty list instead of an error.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return list;
            }

            await using var connection = new MySqlConnection(connectionString);
            await connection.OpenAsync(ct);

            try
            {
                // Status follows the date part of dataVencimento. A due date before today sets id
                // 2, today or later sets id 1, and a NULL due date keeps the current id. Rows
                // whose current status trims and upper-cases to CANCELADA, such as ' cancelada',
                // are left alone, and the LEFT JOIN keeps rows with no matching status row
                // eligible.
                await using var updateCommand = new MySqlCommand(
                    """
                    UPDATE assinaturas a
                    LEFT JOIN assinaturaStatus statusAtual ON statusAtual.id = a.assinaturaStatusId
                    SET a.assinaturaStatusId = CASE
                        WHEN a.dataVencimento IS NOT NULL AND CAST(a.dataVencimento AS DATE) < CURDATE() THEN 2
                        WHEN a.dataVencimento IS NOT NULL AND CAST(a.dataVencimento AS DATE) >= CURDATE() THEN 1
                        ELSE a.assinaturaStatusId
                    END
                    WHERE a.contaId = @contaId
                      AND (statusAtual.assStatus IS NULL OR TRIM(UPPER(statusAtual.assStatus)) <> 'CANCELADA')
                    """, connection);
                updateCommand.Parameters.AddWithValue("@contaId", contaId);
                await updateCommand.ExecuteNonQueryAsync(ct);
            }
            catch (Exception ex)
            {
                // Swallowed here, so the list is still read with the statuses already stored.
                Log.Warning(ex, "Falha ao atualizar status das assinaturas da conta {ContaId} antes da consulta", contaId);
            }

            // Inner joins drop subscriptions lacking a matching account, plan or status row.
            // Soft-deleted rows (delete_at set) and cancelled ones, compared after TRIM and UPPER,
            // are excluded, and rows come back in ascending subscription id.
            await using var command = new MySqlCommand(
                """
                SELECT
                    b.id AS contaId,
                    a.id AS assinaturaId,
                    a.nomePersonalizado AS nome,
                    c.plano,
                    d.id AS assinaturaStatusId,
                    d.assStatus,
                    a.computadorIdentificador,
                    a.dataVencimento
                FROM assinaturas AS a
                INNER JOIN conta AS b
                    ON a.contaId = b.id
                INNER JOIN plano AS c
                    ON a.planoId = c.id
                INNER JOIN assinaturaStatus AS d
                    ON a.assinaturaStatusId = d.id
                WHERE b.id = @contaId
                  AND a.delete_at IS NULL
                  AND TRIM(UPPER(d.assStatus)) <> 'CANCELADA'
                ORDER BY a.id
                """, connection);

            command.Parameters.AddWithValue("@contaId", contaId);

            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // computadorIdentificador is read through GetValue and Convert.ToString, so a
                // non-text column value still becomes a string; NULL columns map to null
                // throughout.
                var computerIndex = reader.GetOrdinal("computadorIdentificador");
                list.Add(new SubscriptionAccessData
                {
                    ContaId = reader.GetInt32("contaId"),
                    AssinaturaId = reader.GetInt32("assinaturaId"),
                    Nome = reader.IsDBNull(reader.GetOrdinal("nome"))
                        ? null
                        : reader.GetString("nome"),
                    Plano = reader.IsDBNull(reader.GetOrdinal("plano"))
                        ? null
                        : reader.GetString("plano"),
                    AssinaturaStatusId = reader.GetInt32("assinaturaStatusId"),
                    AssStatus = reader.IsDBNull(reader.GetOrdinal("assStatus"))
                        ? null
                        : reader.GetString("assStatus"),
                    ComputerIdentifier = reader.IsDBNull(computerIndex)
                        ? null
                        : Convert.ToString(reader.GetValue(computerIndex)),
                    DataVencimento = reader.IsDBNull(reader.GetOrdinal("dataVencimento"))
                        ? null
                        : reader.GetDateTime("dataVencimento")
                });
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao consultar assinaturas de acesso da conta {ContaId}", contaId);
            // Rethrown after logging, so callers receive the original exception rather than an
            // empty list.
            throw;
        }

        return list;
    }

    public bool IsSubscriptionValid(SubscriptionAccessData subscription)
    {
        // Only status id 3 makes a subscription invalid; ids 1 and 2, which the update assigns
        // from the due date, both pass.
        return subscription.AssinaturaStatusId != 3;
    }
}
