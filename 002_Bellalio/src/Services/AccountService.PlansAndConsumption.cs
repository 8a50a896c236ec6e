/*
 * Reads plans, counts and records message consumption, and manages the signed-in account and its
 * subscriptions, all against MySQL. SetCurrentAccountAsync and ClearCurrentAccountAsync fill or
 * reset the per-instance fields that the consumption and subscription methods check before they
 * touch the database. A send is recorded as an envio row; UpdateConsumptionStatusAsync finalizes
 * only rows still marked RESERVADO, and CleanupAbandonedReservationsAsync marks old RESERVADO rows
 * as FALHA. Each method opens and disposes its own connection. Failure handling differs by method:
 * some return null, an empty list, 0 or false, while others log and rethrow.
 */
using System.Data;
using System.Text.Json;
using Bellalio.Models;
using MySqlConnector;
using Serilog;

namespace Bellalio.Services;

public partial class AccountService : IAccountService, ILicenseCacheInvalidation
{
    /// <summary>
    /// Busca os dados de um plano pelo ID.
    /// </summary>
    public async Task<PlanData?> GetPlanByIdAsync(int planoId, CancellationToken ct = default)
    {
        try
        {
            // A blank connection string yields null without touching the database; any other
            // failure is logged and also ends in null, so callers cannot tell a missing plan from
            // an error.
            var cs = DbConnectionFactory.RequireConnectionString();
            if (string.IsNullOrWhiteSpace(cs))
            {
                return null;
            }

            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync(ct);

            const string query = @"SELECT id, plano, descricao, valor, limiteEnvio FROM plano WHERE id = @planoId LIMIT 1";

            await using var cmd = new MySqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@planoId", planoId);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct))
            {
                // No row for the id means the plan does not exist.
                return null;
            }

            // Only descricao and valor are checked for NULL; plano and limiteEnvio are read as
            // required columns.
            return new PlanData
            {
                Id = reader.GetInt32("id"),
                Nome = reader.GetString("plano"),
                Descricao = reader.IsDBNull(reader.GetOrdinal("descricao")) ? null : reader.GetString("descricao"),
                Valor = reader.IsDBNull(reader.GetOrdinal("valor")) ? null : reader.GetDecimal("valor"),
                LimiteEnvio = reader.GetInt32("limiteEnvio")
            };
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao consultar plano por id");
            return null;
        }
    }

    /// <summary>
    /// Busca todos os planos disponíveis.
    /// </summary>
    public async Task<List<PlanData>> GetPlansAsync(CancellationToken ct = default)
    {
        try
        {
            // As with GetPlanByIdAsync, a blank connection string or any exception ends in an
            // empty list rather than an error.
            var cs = DbConnectionFactory.RequireConnectionString();
            if (string.IsNullOrWhiteSpace(cs))
            {
                return new List<PlanData>();
            }

            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync(ct);

            // Only plans marked available ('S') are listed, in ascending id order.
            const string query = @"SELECT id, plano, descricao, valor, limiteEnvio, disponivel FROM plano WHERE disponivel = 'S' ORDER BY id";

            await using var cmd = new MySqlCommand(query, conn);
            await using var reader = await cmd.ExecuteReaderAsync(ct);

            var plans = new List<PlanData>();
            while (await reader.ReadAsync(ct))
            {
                plans.Add(new PlanData
                {
                    Id = reader.GetInt32("id"),
                    Nome = reader.GetString("plano"),
                    Descricao = reader.IsDBNull(reader.GetOrdinal("descricao")) ? null : reader.GetString("descricao"),
                    Valor = reader.IsDBNull(reader.GetOrdinal("valor")) ? null : reader.GetDecimal("valor"),
                    LimiteEnvio = reader.GetInt32("limiteEnvio"),
                    Disponivel = reader.IsDBNull(reader.GetOrdinal("disponivel")) ? "S" : reader.GetString("disponivel")
                });
            }

            return plans;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao consultar planos");
            return new List<PlanData>();
        }
    }

    /// <summary>
    /// Busca o consumo acumulado (total de mensagens enviadas e reservadas).
    /// Filtra por contaId e assinaturaId para contar apenas a assinatura corrente.
    /// </summary>
    public async Task<int> GetTotalConsumptionAsync(int contaId, CancellationToken ct = default)
    {
        try
        {
            // Consumption is only counted for the account held in memory; a different contaId, or
            // no signed-in account, gives 0 without querying.
            if (!_currentAccountId.HasValue || _currentAccountId.Value != contaId)
            {
                return 0;
            }

            // Without a current subscription there is nothing to scope the count to, so the result
            // is 0.
            if (!_currentAssinaturaId.HasValue)
            {
                return 0;
            }

            var cs = DbConnectionFactory.RequireConnectionString();
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync(ct);

            // Both pending reservations and sent messages count against the quota, while FALHA
            // rows do not. Example: 3 ENVIADA, 2 RESERVADO and 1 FALHA rows for the current
            // subscription give 5.
            const string query = @"SELECT COUNT(*) FROM envio WHERE contaId = @contaId AND assinaturaId = @assinaturaId AND status IN ('RESERVADO', 'ENVIADA')";

            await using var cmd = new MySqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@contaId", contaId);
            cmd.Parameters.AddWithValue("@assinaturaId", _currentAssinaturaId.Value);

            var result = await cmd.ExecuteScalarAsync(ct);
            // COUNT(*) comes back as a 64-bit value, so it is narrowed to int here.
            return Convert.ToInt32(result);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao consultar consumo acumulado");
            // Unlike the plan lookups, a database failure here is rethrown rather than turned into
            // 0.
            throw;
        }
    }

    /// <summary>
    /// Busca o limite de envio do plano.
    /// </summary>
    public async Task<int> GetMessageLimitAsync(int contaId, CancellationToken ct = default)
    {
        try
        {
            // Same account and subscription guard as GetTotalConsumptionAsync; 0 is also the
            // result on mismatch, missing row or error, so 0 does not by itself mean the plan
            // allows no messages.
            if (!_currentAccountId.HasValue || _currentAccountId.Value != contaId)
            {
                return 0;
            }

            if (!_currentAssinaturaId.HasValue)
            {
                return 0;
            }

            var cs = DbConnectionFactory.RequireConnectionString();
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync(ct);

            // The limit comes from the plan joined to the current subscription, and the contaId
            // filter keeps the lookup inside the signed-in account.
            const string query = @"
                SELECT p.limiteEnvio FROM assinaturas a
                JOIN plano p ON p.id = a.planoId
                WHERE a.contaId = @contaId AND a.id = @assinaturaId
                LIMIT 1";

            await using var cmd = new MySqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@contaId", contaId);
            cmd.Parameters.AddWithValue("@assinaturaId", _currentAssinaturaId.Value);

            var result = await cmd.ExecuteScalarAsync(ct);
            // ExecuteScalarAsync returns null when no row matches, which maps to 0; a NULL
            // limiteEnvio would make Convert.ToInt32 throw and land in the catch below, which also
            // returns 0.
            return result == null ? 0 : Convert.ToInt32(result);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao consultar limite de envio do plano");
            return 0;
        }
    }

    /// <summary>
    /// Registra o consumo de uma mensagem na tabela envio.
    /// </summary>
    public async Task RecordConsumptionAsync(
        int contaId,
        int? assinaturaId,
        int campanhaId,
        int listaNomeId,
        string? instanciaNome,
        string destinatarioNome,
        string destinatarioFone,
        string status,
        string? mensagemErro = null,
        CancellationToken ct = default)
    {
        // All three guards throw rather than return, so a mismatched account or subscription never
        // writes a row.
        if (!_currentAccountId.HasValue || _currentAccountId.Value != contaId)
        {
            throw new InvalidOperationException("Conta informada não corresponde à conta autenticada.");
        }

        if (!assinaturaId.HasValue)
        {
            throw new InvalidOperationException("assinaturaId é obrigatório para registrar consumo.");
        }

        // The subscription passed in must equal the one loaded by SetCurrentAccountAsync, so
        // consumption cannot be charged to another subscription of the same account.
        if (!_currentAssinaturaId.HasValue || assinaturaId.Value != _currentAssinaturaId.Value)
        {
            throw new InvalidOperationException("Assinatura informada não corresponde à assinatura corrente.");
        }

        var cs = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        const string query = @"
            INSERT INTO envio (contaId, assinaturaId, campanhaId, listaNomeId, destinatarioNome, destinatarioFone, status, mensagemErro)
            VALUES (@contaId, @assinaturaId, @campanhaId, @listaNomeId, @destinatarioNome, @destinatarioFone, @status, @mensagemErro)";

        await using var cmd = new MySqlCommand(query, conn);
        cmd.Parameters.AddWithValue("@contaId", contaId);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId.Value);
        cmd.Parameters.AddWithValue("@campanhaId", campanhaId);
        cmd.Parameters.AddWithValue("@listaNomeId", listaNomeId);
        cmd.Parameters.AddWithValue("@destinatarioNome", destinatarioNome);
        cmd.Parameters.AddWithValue("@destinatarioFone", destinatarioFone);
        cmd.Parameters.AddWithValue("@status", status);
        // A null error text is stored as SQL NULL.
        cmd.Parameters.AddWithValue("@mensagemErro", (object?)mensagemErro ?? DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Atualiza o status de um consumo previamente reservado.
    /// Filtra por contaId e assinaturaId e também por status='RESERVADO' para operar somente sobre
    /// reservas pendentes.
    /// </summary>
    public async Task UpdateConsumptionStatusAsync(
        int consumoId,
        string status,
        string? mensagemErro = null,
        CancellationToken ct = default)
    {
        // The account and subscription come from memory rather than parameters, so only rows of
        // the signed-in account's current subscription can be changed.
        if (!_currentAccountId.HasValue)
        {
            throw new InvalidOperationException("Conta não autenticada para atualizar consumo.");
        }

        if (!_currentAssinaturaId.HasValue)
        {
            throw new InvalidOperationException("Assinatura corrente não disponível para atualizar consumo.");
        }

        var cs = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        // The status = 'RESERVADO' condition makes each reservation finalizable once: a second
        // call for the same id matches no row and throws below.
        const string query = @"UPDATE envio SET status = @status, mensagemErro = @mensagemErro WHERE id = @id AND contaId = @contaId AND assinaturaId = @assinaturaId AND status = 'RESERVADO'";

        await using var cmd = new MySqlCommand(query, conn);
        cmd.Parameters.AddWithValue("@id", consumoId);
        cmd.Parameters.AddWithValue("@contaId", _currentAccountId.Value);
        cmd.Parameters.AddWithValue("@assinaturaId", _currentAssinaturaId.Value);
        cmd.Parameters.AddWithValue("@status", status);
        cmd.Parameters.AddWithValue("@mensagemErro", (object?)mensagemErro ?? DBNull.Value);

        var affected = await cmd.ExecuteNonQueryAsync(ct);

        // Zero rows means the id does not exist, belongs to another account or subscription, or
        // was already finalized (including by the abandoned-reservation cleanup).
        if (affected == 0)
        {
            Log.Warning("Nenhuma reserva encontrada ou já finalizada ao atualizar consumoId={ConsumoId} para status={Status} (linhas afetadas=0).", consumoId, status);
            throw new InvalidOperationException($"Nenhuma reserva encontrada ou já finalizada para consumoId={consumoId}.");
        }
        else if (affected > 1)
        {
            // The filter includes the row id, so more than one affected row is reported as an
            // inconsistency.
            Log.Warning("Inconsistência ao atualizar consumoId={ConsumoId} para status={Status}: linhas afetadas={Affected}.", consumoId, status, affected);
            throw new InvalidOperationException($"Inconsistência: {affected} linhas afetadas ao atualizar consumoId={consumoId}.");
        }
    }

    /// <summary>
    /// Limpa reservas abandonadas (status='RESERVADO' há mais de timeoutMinutes minutos).
    /// Recomendado chamar periodicamente em background.
    /// </summary>
    public async Task<int> CleanupAbandonedReservationsAsync(int timeoutMinutes = 10, CancellationToken ct = default)
    {
        // This cleanup is not scoped to the current account; it finalizes stale reservations of
        // every account.
        try
        {
            var cs = DbConnectionFactory.RequireConnectionString();
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync(ct);

            // Atualiza reservas antigas que ainda estão como RESERVADO
            const string query = @"
                UPDATE envio
                SET status = 'FALHA', mensagemErro = 'Reserva abandonada: timeout sem atualização de status'
                WHERE status = 'RESERVADO'
                  AND create_at < DATE_SUB(UTC_TIMESTAMP(), INTERVAL @timeout MINUTE)";

            await using var cmd = new MySqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@timeout", timeoutMinutes);

            var count = await cmd.ExecuteNonQueryAsync(ct);
            if (count > 0)
            {
                Log.Information("Limpeza de reservas abandonadas: {Count} registros finalizados como FALHA", count);
            }

            // The returned count is the number of reservations just finalized; 0 is not logged.
            return count;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao limpar reservas abandonadas");
            throw;
        }
    }

    /// <summary>
    /// Loads the signed-in account into the fields that the guards in this class check. Any
    /// pending-payment subscription id from a previous account is dropped and the license cache is
    /// invalidated, so later license checks are not answered from the old account's data.
    /// </summary>
    public Task SetCurrentAccountAsync(AccountData account, CancellationToken ct = default)
    {
        _currentAccountId = account.Id;
        _currentAssinaturaId = account.AssinaturaId;
        _currentPlan = account.PlanoNome;
        _currentExpiration = account.DataVencimento;
        _currentAssinaturaStatusId = account.AssinaturaStatusId;
        _currentAssinaturaStatusName = account.AssinaturaStatusNome?.Trim();
        _currentComputerIdentifier = account.ComputerIdentifier;
        _currentSendLimit = account.SendLimit;
        _pendingPaymentAssinaturaId = null;
        InvalidateLicenseCache();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Resets every in-memory account field, after which the account-scoped methods return 0 or
    /// false or throw, and invalidates the license cache.
    /// </summary>
    public Task ClearCurrentAccountAsync(CancellationToken ct = default)
    {
        _currentAccountId = null;
        _currentAssinaturaId = null;
        _currentAssinaturaNome = null;
        _currentPlan = null;
        _currentSendLimit = 0;
        _currentExpiration = null;
        _currentAssinaturaStatusId = null;
        _currentAssinaturaStatusName = null;
        _currentComputerIdentifier = null;
        _pendingPaymentAssinaturaId = null;
        InvalidateLicenseCache();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates a new subscription for the signed-in account in one transaction and, once committed,
    /// remembers its id in _pendingPaymentAssinaturaId. Returns false when no account is loaded or
    /// on any failure; exceptions are logged, not thrown.
    /// </summary>
    public async Task<bool> CreateNewPendingPaidSubscriptionAsync(string computerIdentifier, string? computerName, int planoId, string? nome = null, CancellationToken ct = default)
    {
        try
        {
            if (!_currentAccountId.HasValue)
            {
                return false;
            }

            var cs = DbConnectionFactory.RequireConnectionString();
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync(ct);

            // The row lock, status lookup, plan lookup, subscription insert and default parameters
            // and config all share this transaction, so a failure in any step leaves no partial
            // subscription.
            await using var tx = await conn.BeginTransactionAsync(ct);

            // The due date is set to the day before today's UTC date, so the new subscription
            // starts with a due date in the past.
            var dataVencimento = DateTime.UtcNow.Date.AddDays(-1);
            // Set just before CommitAsync so that a failure during the commit itself is rethrown
            // without attempting a rollback.
            var commitStarted = false;
            int assinaturaId;

            try
            {
                // Lock da conta
                await using (var lockCmd = new MySqlCommand("SELECT id FROM conta WHERE id = @contaId FOR UPDATE", conn, tx))
                {
                    lockCmd.Parameters.AddWithValue("@contaId", _currentAccountId.Value);
                    // SELECT ... FOR UPDATE locks the account row until commit or rollback, so
                    // concurrent creations for the same account run one after another.
                    await lockCmd.ExecuteScalarAsync(ct);
                }

                await EnsureStatusCacheAsync(conn, tx, ct);
                // The new subscription gets the id held in _suspensoStatusId; if that field is
                // still null, .Value throws InvalidOperationException, which rolls back and ends
                // in false.
                var statusId = _suspensoStatusId!.Value;

                // Obtém o nome do plano escolhido
                string planoNome;
                await using (var planoCmd = new MySqlCommand("SELECT plano, limiteEnvio FROM plano WHERE id = @planoId LIMIT 1", conn, tx))
                {
                    planoCmd.Parameters.AddWithValue("@planoId", planoId);
                    await using var planoReader = await planoCmd.ExecuteReaderAsync(ct);

                    if (!await planoReader.ReadAsync(ct))
                    {
                        // An unknown planoId aborts the whole transaction.
                        throw new InvalidOperationException("Plano não encontrado no banco de dados.");
                    }

                    planoNome = planoReader.GetString("plano");
                    planoReader.GetInt32("limiteEnvio");
                }

                // Cria nova linha em assinaturas
                const string insQuery = @"
                    INSERT INTO assinaturas (contaId, planoId, assinaturaStatusId, dataVencimento, computadorIdentificador, computadorNome, nomePersonalizado)
                    VALUES (@contaId, @planoId, @statusId, @vencimento, @computadorIdentificador, @computadorNome, @nomePersonalizado);
                    SELECT LAST_INSERT_ID();";
                // The INSERT returns no result set, so ExecuteScalarAsync yields the id from
                // SELECT LAST_INSERT_ID() on the same connection.
                await using (var insCmd = new MySqlCommand(insQuery, conn, tx))
                {
                    insCmd.Parameters.AddWithValue("@contaId", _currentAccountId.Value);
                    insCmd.Parameters.AddWithValue("@planoId", planoId);
                    insCmd.Parameters.AddWithValue("@statusId", statusId);
                    insCmd.Parameters.AddWithValue("@vencimento", dataVencimento);
                    insCmd.Parameters.AddWithValue("@computadorIdentificador", computerIdentifier);
                    insCmd.Parameters.AddWithValue("@computadorNome", (object?)computerName ?? DBNull.Value);
                    // Name fallback order: the trimmed nome, else the trimmed plan name, else
                    // "Assinatura". Example: nome "  " and plan " Pro " give "Pro".
                    insCmd.Parameters.AddWithValue("@nomePersonalizado", string.IsNullOrWhiteSpace(nome) ? (string.IsNullOrWhiteSpace(planoNome) ? "Assinatura" : planoNome.Trim()) : nome.Trim());

                    var insResult = await insCmd.ExecuteScalarAsync(ct);
                    assinaturaId = Convert.ToInt32(insResult);

                    // Cria parâmetros e config default para assinatura paga
                    await InsertDefaultParametersAsync(conn, tx, assinaturaId, ct);
                    // Default parameters and config are written with the same connection and
                    // transaction, so they commit together with the subscription row.
                    await InsertDefaultConfigAsync(conn, tx, _currentAccountId.Value, assinaturaId, ct);

                    commitStarted = true;
                    await tx.CommitAsync(ct);
                }
            }
            catch
            {
                if (!commitStarted)
                {
                    // Rollback runs only when the commit was not started; the exception is then
                    // rethrown to the outer catch, which logs and returns false.
                    await tx.RollbackAsync(ct);
                }

                throw;
            }

            // Relê a assinatura criada para guardar o id pendente de pagamento
            try
            {
                // This runs after the commit, on the same connection but outside the transaction;
                // a false result from here does not undo the subscription already committed.
                const string reloadQuery = @"
                SELECT a.id
                FROM assinaturas a
                WHERE a.id = @assinaturaId LIMIT 1";

                await using var reloadCmd = new MySqlCommand(reloadQuery, conn);
                reloadCmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);

                await using var reader = await reloadCmd.ExecuteReaderAsync(ct);
                if (!await reader.ReadAsync(ct))
                {
                    Log.Error("Falha ao reler assinatura {AssinaturaId} após commit", assinaturaId);
                    return false;
                }

                var pendingId = reader.GetInt32("id");
                // The reader is closed before the in-memory state is updated.
                await reader.CloseAsync();

                // The pending id is only recorded once the row has been read back after the
                // commit.
                _pendingPaymentAssinaturaId = pendingId;
                Log.Information("Nova assinatura pendente {AssinaturaId} criada para contratação na conta {ContaId} no computador {Computer}", assinaturaId, _currentAccountId.Value, computerIdentifier);
                return true;
            }
            catch (Exception exReload)
            {
                Log.Error(exReload, "Exceção ao reler assinatura após commit de nova assinatura pendente");
                return false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao criar nova assinatura pendente para contratação");
            return false;
        }
    }

    /// <summary>
    /// Renames a subscription of the signed-in account; returns false when no account is loaded,
    /// when the name is empty or blank after trimming, or when no row matched.
    /// </summary>
    public async Task<bool> UpdateSubscriptionNameAsync(int assinaturaId, string nome, CancellationToken ct = default)
    {
        if (!_currentAccountId.HasValue)
        {
            return false;
        }

        var trimmed = nome?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        var cs = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        // The contaId condition limits the rename to subscriptions of the signed-in account;
        // another account's id matches nothing and gives false.
        const string query = @"
            UPDATE assinaturas
            SET nomePersonalizado = @nomePersonalizado
            WHERE id = @assinaturaId AND contaId = @contaId";

        await using var cmd = new MySqlCommand(query, conn);
        cmd.Parameters.AddWithValue("@nomePersonalizado", trimmed);
        cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
        cmd.Parameters.AddWithValue("@contaId", _currentAccountId.Value);

        var affected = await cmd.ExecuteNonQueryAsync(ct);

        // Atualiza o estado atual caso seja a mesma assinatura carregada em memória
        if (affected > 0)
        {
            // The in-memory name is changed only when the renamed subscription is the current one,
            // so the loaded state matches the database.
            if (_currentAssinaturaId == assinaturaId)
            {
                _currentAssinaturaNome = trimmed;
            }
        }

        return affected > 0;
    }
}
