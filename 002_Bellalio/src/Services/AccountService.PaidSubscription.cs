/*
 * Makes a subscription current for billing on the signed-in account, creating one when the account
 * has none. Any previous current subscription is normalized first. Inside one transaction it locks
 * the account row, finds the newest subscription, and inserts a suspended, already-expired one
 * with default parameters and config when none exists. After the commit it re-reads the row with
 * its status and plan, and copies it into the instance's current-subscription fields. All failures
 * are logged and end in false rather than an exception.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using MySqlConnector;
using Serilog;

namespace Bellalio.Services;

public partial class AccountService : IAccountService, ILicenseCacheInvalidation
{
    /// <summary>
    /// Forwards to SetCurrentAssinaturaForCobrancaAsync with the arguments reordered so that
    /// planoId comes first.
    /// </summary>
    public Task<bool> CreatePendingPaidSubscriptionAsync(string computerIdentifier, string? computerName, int planoId, string? nome = null, CancellationToken ct = default)
        => SetCurrentAssinaturaForCobrancaAsync(planoId, computerIdentifier, computerName, nome, ct);

    /// <summary>
    /// Returns true only after the chosen subscription is re-read and stored as current. It returns
    /// false when no account is set, when normalization fails, when any step throws, or when the
    /// committed row can't be read back.
    /// </summary>
    public async Task<bool> SetCurrentAssinaturaForCobrancaAsync(int planoId, string computerIdentifier, string? computerName, string? nome, CancellationToken ct = default)
    {
        try
        {
            // Without a signed-in account nothing is opened or written.
            if (!_currentAccountId.HasValue)
            {
                return false;
            }

            var cs = DbConnectionFactory.RequireConnectionString();
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync(ct);

            // Se já temos uma assinatura corrente, normaliza antes de definir para cobrança.
            if (_currentAssinaturaId.HasValue)
            {
                // Runs on the connection before the transaction and before the lock. A false
                // result stops the whole operation with no other write.
                var normalized = await NormalizeCurrentSubscriptionAsync(conn, _currentAccountId.Value, _currentAssinaturaId.Value, ct);
                if (!normalized)
                {
                    return false;
                }
            }
            await using var tx = await conn.BeginTransactionAsync(ct);
            // These values stay zero, null or empty until the lookup below reads a row. An
            // assinaturaId of 0 means the account has no subscription.
            int assinaturaId = 0, statusId = 0;
            DateTime? vencimento = null;
            string planoNome = string.Empty;
            int limiteEnvio = 0;
            // Guards the catch so a rollback is attempted only while the commit hasn't been
            // reached.
            var committed = false;
            try
            {
                // Row-level lock on the conta row prevents concurrent calls from also reading "no existing assinatura"
                await using (var lockCmd = new MySqlCommand("SELECT id FROM conta WHERE id = @contaId FOR UPDATE", conn, tx))
                {
                    lockCmd.Parameters.AddWithValue("@contaId", _currentAccountId.Value);
                    // The returned id is discarded, because the statement is run only for its
                    // lock. The lock is held until commit or rollback.
                    await lockCmd.ExecuteScalarAsync(ct);
                }

                // Verifica se existe assinatura da conta
                await using (var checkCmd = new MySqlCommand("\r\n                    SELECT a.id, a.assinaturaStatusId, a.dataVencimento, p.plano, p.limiteEnvio\r\n                    FROM assinaturas a\r\n                    LEFT JOIN plano p ON p.id = a.planoId\r\n                    WHERE a.contaId = @contaId\r\n                    ORDER BY a.id DESC LIMIT 1 FOR UPDATE", conn, tx))
                {
                    // Picks the highest id as the newest subscription. LEFT JOIN keeps the row
                    // even without a matching plan, and the null checks then leave the name empty
                    // and the limit 0.
                    checkCmd.Parameters.AddWithValue("@contaId", _currentAccountId.Value);
                    await using var reader = await checkCmd.ExecuteReaderAsync(ct);
                    if (await reader.ReadAsync(ct))
                    {
                        assinaturaId = reader.GetInt32("id");
                        statusId = reader.GetInt32("assinaturaStatusId");
                        vencimento = reader.IsDBNull(reader.GetOrdinal("dataVencimento")) ? null : reader.GetDateTime("dataVencimento");
                        planoNome = reader.IsDBNull(reader.GetOrdinal("plano")) ? string.Empty : reader.GetString("plano");
                        if (!reader.IsDBNull(reader.GetOrdinal("limiteEnvio"))) limiteEnvio = reader.GetInt32("limiteEnvio");
                    }
                }

                // An existing subscription is reused as it is. planoId, the computer values and
                // nome are then ignored, and nothing is inserted.
                if (assinaturaId == 0)
                {
                    // Nenhuma assinatura existente: cria assinatura usando plano informado
                    // Precisamos criar a assinatura dentro desta mesma transaction para evitar nova transaction aninhada.

                    await EnsureStatusCacheAsync(conn, tx, ct);

                    // Depends on EnsureStatusCacheAsync having filled _suspensoStatusId. If it is
                    // still null, .Value throws, the transaction rolls back and the method returns
                    // false.
                    statusId = _suspensoStatusId!.Value; // status inicial = Suspenso

                    // Busca nome e limite do plano
                    planoNome = string.Empty; limiteEnvio = 0;
                    await using (var planoCmd = new MySqlCommand("SELECT plano, limiteEnvio FROM plano WHERE id = @planoId LIMIT 1", conn, tx))
                    {
                        planoCmd.Parameters.AddWithValue("@planoId", planoId);
                        await using var planoReader = await planoCmd.ExecuteReaderAsync(ct);
                        // An unknown planoId throws here, which rolls back the transaction and
                        // makes the method return false.
                        if (!await planoReader.ReadAsync(ct))
                        {
                            throw new InvalidOperationException("Plano não encontrado no banco de dados.");
                        }
                        planoNome = planoReader.GetString("plano");
                        limiteEnvio = planoReader.GetInt32("limiteEnvio");
                        // The reader is closed first because the connection can't run the INSERT
                        // while a reader is still open on it.
                        await planoReader.CloseAsync();

                        // Calcula vencimento padrão (sempre ontem, para garantir bloqueio)
                        vencimento = DateTime.UtcNow.Date.AddDays(-1);
                        // The INSERT and LAST_INSERT_ID run as one batch on the same connection,
                        // so the scalar is the id of the row just inserted.
                        await using var cmd = new MySqlCommand(@"
                        INSERT INTO assinaturas (contaId, planoId, assinaturaStatusId, dataVencimento, computadorIdentificador, computadorNome, nomePersonalizado)
                        VALUES (@contaId, @planoId, @statusId, @vencimento, @computadorIdentificador, @computadorNome, @nomePersonalizado);
                        SELECT LAST_INSERT_ID();", conn, tx);
                        cmd.Parameters.AddWithValue("@contaId", _currentAccountId.Value);
                        cmd.Parameters.AddWithValue("@planoId", planoId);
                        cmd.Parameters.AddWithValue("@statusId", statusId);
                        cmd.Parameters.AddWithValue("@vencimento", vencimento!.Value);
                        cmd.Parameters.AddWithValue("@computadorIdentificador", computerIdentifier);
                        // A null computer name is stored as SQL NULL.
                        cmd.Parameters.AddWithValue("@computadorNome", computerName ?? (object)DBNull.Value);
                        // A non-blank nome is trimmed, so "  Loja  " becomes "Loja". Otherwise the
                        // trimmed plan name is used, so " Pro " becomes "Pro". If both are blank
                        // the name is "Assinatura".
                        cmd.Parameters.AddWithValue("@nomePersonalizado", string.IsNullOrWhiteSpace(nome) ? (string.IsNullOrWhiteSpace(planoNome) ? "Assinatura" : planoNome.Trim()) : nome.Trim());
                        var newIdObj = await cmd.ExecuteScalarAsync(ct);
                        // The generated id is later used to insert the defaults and to re-read the
                        // row after the commit.
                        assinaturaId = Convert.ToInt32(newIdObj);

                        // Insere parâmetros padrão da assinatura
                        await InsertDefaultParametersAsync(conn, tx, assinaturaId, ct);

                        // Insere configuração padrão da assinatura (tabela configuracao)
                        await InsertDefaultConfigAsync(conn, tx, _currentAccountId.Value, assinaturaId, ct);
                    }
                }

                committed = true;
                await tx.CommitAsync(ct);
            }
            catch
            {
                if (!committed)
                {
                    await tx.RollbackAsync(ct);
                }
                // The rethrow reaches the outer catch, which logs the error and returns false.
                throw;
            }

            // The re-read runs on the same connection but outside the committed transaction. Its
            // inner JOINs need matching status and plan rows, or no row comes back.
            try
            {
                // Agora recarrega assinatura definitiva completa
                await using var sel = new MySqlCommand(@"
                SELECT a.id, a.assinaturaStatusId, a.dataVencimento,
                       a.computadorIdentificador, a.computadorNome,
                       s.assStatus, p.plano, p.limiteEnvio
                FROM assinaturas a
                JOIN assinaturaStatus s ON s.id = a.assinaturaStatusId
                JOIN plano p ON p.id = a.planoId
                WHERE a.id = @assinaturaId LIMIT 1", conn);
                sel.Parameters.AddWithValue("@assinaturaId", assinaturaId);
                await using var readerSel = await sel.ExecuteReaderAsync(ct);
                if (!await readerSel.ReadAsync(ct))
                {
                    // Clears the current-subscription state so no earlier subscription stays
                    // current after a failed re-read.
                    ClearCurrentSubscriptionState();
                    Log.Error("Falha ao reler assinatura {AssinaturaId} após commit", assinaturaId);
                    return false;
                }
                {
                    var id = readerSel.GetInt32("id");
                    var plano = readerSel.GetString("plano");
                    var limite = readerSel.GetInt32("limiteEnvio");
                    // A null due date stays null in _currentExpiration.
                    var vc = readerSel.IsDBNull(readerSel.GetOrdinal("dataVencimento")) ? (DateTime?)null : readerSel.GetDateTime("dataVencimento");
                    var stId = readerSel.GetInt32("assinaturaStatusId");
                    var stName = readerSel.GetString("assStatus")?.Trim();
                    var compIdOrdinal = readerSel.GetOrdinal("computadorIdentificador");
                    // The identifier is read through GetValue and Convert.ToString, so a
                    // non-string column value still becomes a string.
                    var compId = readerSel.IsDBNull(compIdOrdinal) ? null : Convert.ToString(readerSel.GetValue(compIdOrdinal));

                    // The fields are assigned only after every column has been read, so a read
                    // error leaves the previous state untouched until the catch clears it.
                    _currentAssinaturaId = id;
                    _currentPlan = plano;
                    _currentSendLimit = limite;
                    _currentExpiration = vc;
                    _currentAssinaturaStatusId = stId;
                    _currentAssinaturaStatusName = stName;
                    _currentComputerIdentifier = compId;

                    // The log shows the computerIdentifier argument, which for a reused
                    // subscription can differ from the stored identifier.
                    Log.Information("Assinatura {AssinaturaId} definida como corrente para cobrança na conta {ContaId} no computador {Computer}", assinaturaId, _currentAccountId.Value, computerIdentifier);
                    return true;
                }
            }
            catch (Exception exReload)
            {
                // Any failure after the commit clears the state. The committed rows stay in the
                // database.
                ClearCurrentSubscriptionState();
                Log.Error(exReload, "Exceção ao reler assinatura após commit de assinatura pendente paga");
                return false;
            }
        }
        catch (Exception ex)
        {
            // Catches errors from opening the connection, normalization and the rethrow of the
            // transaction block.
            Log.Error(ex, "Erro ao definir assinatura para cobrança");
            return false;
        }
    }
}
