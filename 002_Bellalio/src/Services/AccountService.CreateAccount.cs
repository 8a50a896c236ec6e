/*
 * Registers a new account with a demonstration subscription. It first checks that the CNPJ and
 * e-mail are unused, then resolves the build version, inserts the account, finds the DEMONSTRACAO
 * plan, inserts the subscription and adds default parameters and configuration, all on one
 * connection and one transaction. Any exception before the commit rolls everything back and is
 * rethrown. After the commit the subscription is read again, together with its status and plan, to
 * build the returned AccountData. A null result means either a duplicate CNPJ or e-mail, or a
 * failed re-read of an account that is already committed.
 */
using Bellalio.Helpers;
using Bellalio.Models;
using MySqlConnector;
using Serilog;

namespace Bellalio.Services;

/// <summary>
/// Serviço de gerenciamento de contas
/// </summary>
public partial class AccountService : IAccountService, ILicenseCacheInvalidation
{
    /// <summary>
    /// Registra uma nova conta no sistema.
    /// Todo o DDL (INSERT conta + assinaturas + parâmetros + configuração) ocorre em UMA única
    /// transação ACID, para que falhas possam ser revertidas sem deixar registros órfãos.
    /// </summary>
    public async Task<AccountData?> CreateAccountAsync(
        string cnpj,
        string razaoSocial,
        string nomeFantasia,
        int? municipioId,
        string email,
        string fone,
        string hashedPassword,
        string computerIdentifier,
        string? computerName,
        CancellationToken ct = default)
    {
        // The connection belongs to this call alone, and the await using disposes it when the
        // method returns, after both the transaction and the re-read.
        var connectionString = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync(ct);

        // Every write command below is built with this tx, so the uniqueness checks, inserts and
        // helper calls all see and share the same uncommitted state.
        await using var tx = await conn.BeginTransactionAsync(ct);

        int contaId;
        int planoId;
        int assinaturaId;
        // Set just before CommitAsync, so that if the commit itself throws, the catch block does
        // not try to roll back a transaction that has already been committed.
        var committed = false;

        try
        {
            // 0. Valida unicidade (CNPJ ou e-mail já cadastrados)
            await using var checkCnpjCmd = new MySqlCommand(
                "SELECT COUNT(*) FROM conta WHERE cnpj = @cnpj AND delete_at IS NULL", conn, tx);
            checkCnpjCmd.Parameters.AddWithValue("@cnpj", cnpj);
            // Only rows with a null delete_at count, so a soft-deleted account with the same CNPJ
            // does not block registration. Any count above zero ends the call with null, which
            // callers cannot tell apart from a re-read failure.
            if (Convert.ToInt32(await checkCnpjCmd.ExecuteScalarAsync(ct)) > 0)
            {
                // Nothing has been written yet, but the transaction is still rolled back
                // explicitly before leaving early.
                await tx.RollbackAsync(ct);
                return null;
            }

            await using var checkEmailCmd = new MySqlCommand(
                "SELECT COUNT(*) FROM conta WHERE email = @email AND delete_at IS NULL", conn, tx);
            checkEmailCmd.Parameters.AddWithValue("@email", email);
            // Runs only when the CNPJ is free, so a request whose CNPJ and e-mail are both taken
            // is rejected on the CNPJ alone.
            if (Convert.ToInt32(await checkEmailCmd.ExecuteScalarAsync(ct)) > 0)
            {
                await tx.RollbackAsync(ct);
                return null;
            }

            // 1. Resolve versaoId — exigido (NOT NULL). Falha rápido se a compilação não estiver cadastrada.
            int versaoId;
            // When several versao rows share the same versaoA, the ORDER BY create_at DESC picks
            // the most recently created one.
            var versaoA = ReleaseVersionInfo.VersaoA;
            await using (var versCmd = new MySqlCommand(
                             @"SELECT id FROM versao
                  WHERE versaoA = @versaoA
                  ORDER BY create_at DESC
                  LIMIT 1", conn, tx))
            {
                versCmd.Parameters.AddWithValue("@versaoA", versaoA);
                var verScalar = await versCmd.ExecuteScalarAsync(ct);
                // No matching row means the build is not registered. The throw reaches the outer
                // catch, which rolls back.
                if (verScalar is null or DBNull)
                    throw new InvalidOperationException($"Versão da compilação ({versaoA}) não encontrada na tabela versao.");
                versaoId = Convert.ToInt32(verScalar);
            }

            // 2. Insere a conta
            await using var insertCmd = new MySqlCommand(@"
                INSERT INTO conta (cnpj, razaoSocial, nomeFantasia, municipioId, email, fone, senha, versaoId)
                VALUES (@cnpj, @razaoSocial, @nomeFantasia, @municipioId, @email, @fone, @senha, @versaoId);
                SELECT LAST_INSERT_ID();", conn, tx);

            insertCmd.Parameters.AddWithValue("@cnpj", cnpj);
            // A null razaoSocial becomes SQL NULL; the other string arguments are passed through
            // without a null check.
            insertCmd.Parameters.AddWithValue("@razaoSocial", razaoSocial ?? (object)DBNull.Value);
            insertCmd.Parameters.AddWithValue("@nomeFantasia", nomeFantasia);
            // The nullable int is boxed first, so a missing municipioId is stored as NULL instead
            // of failing.
            insertCmd.Parameters.AddWithValue("@municipioId", (object?)municipioId ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("@email", email);
            insertCmd.Parameters.AddWithValue("@fone", fone);
            insertCmd.Parameters.AddWithValue("@senha", hashedPassword);
            insertCmd.Parameters.AddWithValue("@versaoId", versaoId);

            // The batch returns LAST_INSERT_ID() from its second statement, and because it runs on
            // this same connection it is the id of this account row.
            var scalarResult = await insertCmd.ExecuteScalarAsync(ct);
            contaId = Convert.ToInt32(scalarResult);

            // 3. Busca o plano DEMONSTRACAO
            await using var planoCmd = new MySqlCommand(
                "SELECT id, plano, limiteEnvio FROM plano WHERE plano = 'DEMONSTRACAO' LIMIT 1", conn, tx);

            await using (var planoReader = await planoCmd.ExecuteReaderAsync(ct))
            {
                // This throws after the account row has already been inserted, and the rollback in
                // the catch removes that row.
                if (!await planoReader.ReadAsync(ct))
                    throw new InvalidOperationException("Plano DEMONSTRACAO não encontrado no banco de dados.");

                planoId = planoReader.GetInt32("id");
            }

            // 4. Status ATIVO da assinatura foi hidratado no EnsureStatusCacheAsync.
            await EnsureStatusCacheAsync(conn, tx, ct);
            // The null-forgiving read assumes EnsureStatusCacheAsync has filled the shared
            // _ativoStatusId field. Calling that method first is required.
            var ativoId = _ativoStatusId!.Value;

            // 5. Insere a assinatura
            var vencimento = DateTime.UtcNow.AddDays(3);
            await using var subCmd = new MySqlCommand(@"
                INSERT INTO assinaturas (contaId, planoId, assinaturaStatusId, dataVencimento, computadorIdentificador, computadorNome, nomePersonalizado)
                VALUES (@contaId, @planoId, @statusId, @vencimento, @computadorIdentificador, @computadorNome, @nomePersonalizado);
                SELECT LAST_INSERT_ID();", conn, tx);

            subCmd.Parameters.AddWithValue("@contaId", contaId);
            subCmd.Parameters.AddWithValue("@planoId", planoId);
            subCmd.Parameters.AddWithValue("@statusId", ativoId);
            subCmd.Parameters.AddWithValue("@vencimento", vencimento);
            subCmd.Parameters.AddWithValue("@computadorIdentificador", computerIdentifier);
            subCmd.Parameters.AddWithValue("@computadorNome", computerName ?? (object)DBNull.Value);
            subCmd.Parameters.AddWithValue("@nomePersonalizado", "DEMONSTRACAO");

            var subScalarResult = await subCmd.ExecuteScalarAsync(ct);
            assinaturaId = Convert.ToInt32(subScalarResult);

            // 6. Parâmetros + Configuração default
            await InsertDefaultParametersAsync(conn, tx, assinaturaId, ct);
            await InsertDefaultConfigAsync(conn, tx, contaId, assinaturaId, ct);

            committed = true;
            await tx.CommitAsync(ct);
        }
        catch (Exception)
        {
            if (!committed)
                await tx.RollbackAsync(ct);
            throw;
        }

        // 7. Relê a assinatura criada após o commit
        try
        {
            // This runs after the commit and without a transaction, so it reads committed rows
            // joined with their status and plan names.
            await using var cmd = new MySqlCommand(@"
                SELECT a.id, a.assinaturaStatusId, a.dataVencimento,
                       a.computadorIdentificador, a.computadorNome,
                       s.assStatus, p.plano, p.limiteEnvio
                FROM assinaturas a
                JOIN assinaturaStatus s ON s.id = a.assinaturaStatusId
                JOIN plano p ON p.id = a.planoId
                WHERE a.id = @assinaturaId LIMIT 1", conn);
            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // If the row is missing, the account stays committed. Only the in-memory subscription
            // state is cleared, and null is returned.
            if (!await reader.ReadAsync(ct))
            {
                ClearCurrentSubscriptionState();
                Log.Error("Falha ao reler assinatura {AssinaturaId} após commit de criação de conta", assinaturaId);
                return null;
            }

            var statusId = reader.GetInt32("assinaturaStatusId");
            // The status name is trimmed so that padded values from the status table compare
            // cleanly.
            var statusNome = reader.GetString("assStatus")?.Trim();
            var planoNome = reader.GetString("plano");
            var sendLimit = reader.GetInt32("limiteEnvio");
            var dataVenc = reader.IsDBNull(reader.GetOrdinal("dataVencimento")) ? (DateTime?)null : reader.GetDateTime("dataVencimento");
            // The identifier column is read as a Guid and turned into its string form. A NULL
            // value stays null.
            var compId = reader.IsDBNull(reader.GetOrdinal("computadorIdentificador")) ? null : reader.GetGuid("computadorIdentificador").ToString();

            // Id, CNPJ and the other account fields come from the method's inputs rather than from
            // the database. CreatedAt is the clock time when this object is built, not the value
            // stored in the row.
            var account = new AccountData
            {
                Id = contaId,
                Cnpj = cnpj,
                RazaoSocial = razaoSocial,
                NomeFantasia = nomeFantasia,
                Email = email,
                Fone = fone,
                Senha = hashedPassword,
                CreatedAt = DateTime.UtcNow,
                AssinaturaId = assinaturaId,
                PlanoId = planoId,
                PlanoNome = planoNome,
                AssinaturaStatusId = statusId,
                AssinaturaStatusNome = statusNome,
                DataVencimento = dataVenc,
                SendLimit = sendLimit,
                ComputerIdentifier = compId
            };

            Log.Information("Conta criada com sucesso: {ContaId}", contaId);
            return account;
        }
        catch (Exception ex)
        {
            // Any exception during the re-read is logged and turned into a null result instead of
            // being rethrown, even though the account and its subscription remain in the database.
            ClearCurrentSubscriptionState();
            Log.Error(ex, "Exceção ao reler assinatura {AssinaturaId} após commit de criação de conta", assinaturaId);
            return null;
        }
    }
}
