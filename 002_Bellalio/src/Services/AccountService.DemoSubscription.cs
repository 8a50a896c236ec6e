/*
 * Creates a three-day demonstration subscription for the current account and then loads it into
 * the service's in-memory subscription fields. The account row is locked, existing subscriptions
 * are counted, the DEMONSTRACAO plan is looked up, and the subscription row plus its default
 * parameters and config are inserted, all in one transaction. After the commit, the new row is
 * read back with its status and plan joined, and that read fills the current-subscription fields.
 * Failures are logged and reported as false instead of being thrown to the caller.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Bellalio.Helpers;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using QRCoder;
using Serilog;

namespace Bellalio.Services
{
    public partial class AccountService : IAccountService, ILicenseCacheInvalidation
    {
        public async Task<bool> ActivateDemoSubscriptionAsync(string computerIdentifier, string? computerName, CancellationToken ct = default)
        {
            // Without a logged-in account nothing touches the database and the result is false.
            if (_currentAccountId == null) return false;
            try
            {
                var connString = DbConnectionFactory.RequireConnectionString();
                await using var conn = new MySqlConnection(connString);
                await conn.OpenAsync(ct);
                await using var tx = await conn.BeginTransactionAsync(ct);
                bool committed = false;
                int newId;
                try
                {
                    // FOR UPDATE locks the account row until commit or rollback, so a second
                    // activation for the same account waits here and then sees the first one's row
                    // in the count below.
                    await using var checkCmd = new MySqlCommand("SELECT id FROM conta WHERE id = @contaId FOR UPDATE", conn, tx);
                    checkCmd.Parameters.AddWithValue("@contaId", _currentAccountId.Value);
                    await checkCmd.ExecuteScalarAsync(ct);

                    await using var countCmd = new MySqlCommand("SELECT COUNT(*) FROM assinaturas WHERE contaId = @contaId AND delete_at IS NULL", conn, tx);
                    countCmd.Parameters.AddWithValue("@contaId", _currentAccountId.Value);
                    // Any non-deleted subscription of any plan blocks the demo, so a count of 1 or
                    // more rolls back and returns false.
                    if (Convert.ToInt32(await countCmd.ExecuteScalarAsync(ct)) > 0)
                    {
                        await tx.RollbackAsync(ct);
                        Log.Warning("Ativação de demonstração ignorada: já existe assinatura para a conta {ContaId}", _currentAccountId.Value);
                        return false;
                    }

                    int planoId;
                    await using (var planCmd = new MySqlCommand(
                        "SELECT id, plano, limiteEnvio FROM plano WHERE plano = 'DEMONSTRACAO' LIMIT 1", conn, tx))
                    {
                        await using var r = await planCmd.ExecuteReaderAsync(ct);
                        if (!await r.ReadAsync(ct))
                            throw new InvalidOperationException("Plano DEMONSTRACAO não encontrado no banco de dados.");
                        planoId = r.GetInt32("id");
                        r.GetString("plano");
                        r.GetInt32("limiteEnvio");
                    }

                    // EnsureStatusCacheAsync is relied on to fill _ativoStatusId; if it stays
                    // null, .Value throws InvalidOperationException, the transaction is rolled
                    // back and the outer catch returns false.
                    await EnsureStatusCacheAsync(conn, tx, ct);
                    var statusId = _ativoStatusId!.Value;
                    // The due date is three days from now in UTC, e.g. activation at 10:00 UTC on
                    // day 1 expires at 10:00 UTC on day 4.
                    var venc = DateTime.UtcNow.AddDays(3);

                    await using var insCmd = new MySqlCommand(@"
                    INSERT INTO assinaturas (contaId, planoId, assinaturaStatusId, dataVencimento, computadorIdentificador, computadorNome, nomePersonalizado)
                    VALUES (@contaId, @planoId, @statusId, @vencimento, @computadorIdentificador, @computadorNome, @nomePersonalizado);
                    SELECT LAST_INSERT_ID();", conn, tx);
                    insCmd.Parameters.AddWithValue("@contaId", _currentAccountId.Value);
                    insCmd.Parameters.AddWithValue("@planoId", planoId);
                    insCmd.Parameters.AddWithValue("@statusId", statusId);
                    insCmd.Parameters.AddWithValue("@vencimento", venc);
                    insCmd.Parameters.AddWithValue("@computadorIdentificador", computerIdentifier);
                    insCmd.Parameters.AddWithValue("@computadorNome", (object?)computerName ?? DBNull.Value);
                    insCmd.Parameters.AddWithValue("@nomePersonalizado", "DEMONSTRACAO");

                    // The trailing SELECT LAST_INSERT_ID() returns the new subscription id, which
                    // keys the default parameters and config rows inserted next in the same
                    // transaction.
                    newId = Convert.ToInt32(await insCmd.ExecuteScalarAsync(ct));
                    await InsertDefaultParametersAsync(conn, tx, newId, ct);
                    await InsertDefaultConfigAsync(conn, tx, _currentAccountId.Value, newId, ct);
                    // The flag is set before CommitAsync, so an exception thrown by the commit
                    // itself is rethrown without a rollback call.
                    committed = true;
                    await tx.CommitAsync(ct);
                }
                catch (Exception)
                {
                    if (!committed) await tx.RollbackAsync(ct);
                    throw;
                }

                // The reread runs after the commit, so a failure here leaves the committed
                // subscription in place while the in-memory state is cleared and false is
                // returned.
                try
                {
                    const string sql = @"
                    SELECT a.id, a.assinaturaStatusId, a.dataVencimento,
                           a.computadorIdentificador, a.computadorNome,
                           s.assStatus, p.plano, p.limiteEnvio
                    FROM assinaturas a
                    JOIN assinaturaStatus s ON s.id = a.assinaturaStatusId
                    JOIN plano p ON p.id = a.planoId
                    WHERE a.id = @assinaturaId LIMIT 1";
                    // No transaction is passed because the one above has already ended.
                    await using var cmd = new MySqlCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@assinaturaId", newId);
                    await using var reader = await cmd.ExecuteReaderAsync(ct);
                    if (await reader.ReadAsync(ct))
                    {
                        var idColIndex = reader.GetOrdinal("computadorIdentificador");
                        // A NULL identifier column becomes null; other values are converted with
                        // Convert.ToString whatever their stored type.
                        var identifier = reader.IsDBNull(idColIndex) ? null
                            : Convert.ToString(reader.GetValue(idColIndex));

                        _currentAssinaturaId = reader.GetInt32("id");
                        _currentPlan = reader.GetString("plano");
                        _currentSendLimit = reader.GetInt32("limiteEnvio");
                        // A NULL due date leaves _currentExpiration null.
                        _currentExpiration = reader.IsDBNull(reader.GetOrdinal("dataVencimento"))
                            ? null : reader.GetDateTime("dataVencimento");
                        _currentAssinaturaStatusId = reader.GetInt32("assinaturaStatusId");
                        _currentAssinaturaStatusName = reader.GetString("assStatus")?.Trim();
                        _currentComputerIdentifier = identifier;
                        Log.Information("Assinatura do plano {Plano} ativada para conta {ContaId} no computador {Computer}",
                            _currentPlan, _currentAccountId.Value, computerIdentifier);
                        return true;
                    }

                    // Reached when no row matches the new id, so the fields are reset rather than
                    // left with a previous subscription's values.
                    ClearCurrentSubscriptionState();
                    Log.Error("Falha ao reler assinatura {AssinaturaId} após commit", newId);
                    return false;
                }
                catch (Exception ex)
                {
                    ClearCurrentSubscriptionState();
                    Log.Error(ex, "Exceção ao reler assinatura após commit de demonstração");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from connecting, a missing plan, cancellation or the insert lands
                // here; the method returns false instead of rethrowing.
                Log.Error(ex, "Erro ao ativar assinatura de demonstração");
                return false;
            }
        }
    }
}
