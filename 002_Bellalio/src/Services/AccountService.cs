/*
 * Keeps the logged-in account's in-memory session state and runs the MySQL queries for sign-in,
 * registration checks, password reset, profile editing, municipality lookup and subscription
 * listing. Most public methods open their own connection from DbConnectionFactory, run one
 * parameterized command against conta, municipios, assinaturas or plano, and map the row into a
 * model. The _current* fields hold a snapshot of the selected subscription, which the read-only
 * properties expose. ClearCurrentSubscriptionState empties that snapshot and
 * NormalizeCurrentSubscriptionAsync refreshes it. NormalizeCurrentSubscriptionAsync first rewrites
 * the subscription status in the database from its due date, and only then reloads the snapshot;
 * if either step throws, the old snapshot is kept.
 */
using System.Text.Json;
using MySqlConnector;
using Serilog;
using Bellalio.Helpers;
using Bellalio.Models;

namespace Bellalio.Services;

/// <summary>
/// Implementação com acesso ao banco MySQL
/// </summary>
public partial class AccountService : IAccountService, ILicenseCacheInvalidation
{
    /// <summary>
    /// Anchors the session: HasCurrentAccount and CurrentAccountId read it,
    /// GetAccountSubscriptionsAsync returns an empty list while it is null, and
    /// ClearCurrentSubscriptionState leaves it untouched.
    /// </summary>
    private int? _currentAccountId;
    /// <summary>
    /// The fields from here to _currentComputerIdentifier form the subscription snapshot.
    /// NormalizeCurrentSubscriptionAsync fills them from the assinaturas and plano rows, and
    /// ClearCurrentSubscriptionState resets all of them together.
    /// </summary>
    private int? _currentAssinaturaId;
    private string? _currentAssinaturaNome;
    private string? _currentPlan;
    /// <summary>
    /// Uses 0 instead of null for "no subscription", which matches the value documented on
    /// CurrentSendLimit.
    /// </summary>
    private int _currentSendLimit;
    private DateTime? _currentExpiration;
    private int? _currentAssinaturaStatusId;
    private string? _currentAssinaturaStatusName;
    private string? _currentComputerIdentifier;

    /// <summary>
    /// Database ids of the ATIVO and SUSPENSO status rows, filled by EnsureStatusCacheAsync. While
    /// _ativoStatusId is still null, HasActiveSubscription treats id 1 as ATIVO.
    /// </summary>
    private int? _ativoStatusId;
    private int? _suspensoStatusId;

    // Cache curto da licença para evitar hammering do banco a cada envio.
    // Invalidado por qualquer operação que mute assinaturaStatusId (suspend / cancel / switch).
    private bool? _lastLicenseResult;

    /// <summary>
    /// Resets the cached license result to null and its check time to DateTime.MinValue. These are
    /// the same two resets that ClearCurrentSubscriptionState performs.
    /// </summary>
    public void InvalidateLicenseCache()
    {
        _lastLicenseResult = null;
        _lastLicenseCheckUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Drops the selected subscription, the pending PIX subscription id and the license cache, but
    /// keeps _currentAccountId, so the account stays logged in with no subscription.
    /// NormalizeCurrentSubscriptionAsync calls this when the reloaded subscription row is not
    /// found.
    /// </summary>
    private void ClearCurrentSubscriptionState()
    {
        _currentAssinaturaId = null;
        _currentAssinaturaNome = null;
        _currentPlan = null;
        _currentSendLimit = 0;
        _currentExpiration = null;
        _currentAssinaturaStatusId = null;
        _currentAssinaturaStatusName = null;
        _currentComputerIdentifier = null;
        _pendingPaymentAssinaturaId = null;
        _lastLicenseResult = null;
        _lastLicenseCheckUtc = DateTime.MinValue;
    }

    /// <summary>Indica se uma conta está logada no momento.</summary>
    public bool HasCurrentAccount => _currentAccountId.HasValue;

    /// <summary>ID da conta atualmente autenticada (0 se não logado).</summary>
    public int CurrentAccountId => _currentAccountId ?? 0;

    /// <summary>ID da assinatura selecionada para a sessão atual (null se não logado).</summary>
    public int? CurrentAssinaturaId => _currentAssinaturaId;

    /// <summary>Apelido definido pelo usuário para a assinatura atual.</summary>
    public string? CurrentAssinaturaNome => _currentAssinaturaNome;

    /// <summary>Nome do plano da assinatura atual (null se não logado).</summary>
    public string? CurrentPlan => _currentPlan;

    /// <summary>Limite de envios/dia do plano atual (0 se não logado).</summary>
    public int CurrentSendLimit => _currentSendLimit;

    /// <summary>Data de vencimento da licença atual (null se não logado).</summary>
    public DateTime? CurrentExpiration => _currentExpiration;

    /// <summary>ID do status de licença atual (null se não logado).</summary>
    public int? CurrentAssinaturaStatusId => _currentAssinaturaStatusId;

    /// <summary>
    /// Retorna o identificador do computador definido na assinatura corrente.
    /// Null quando não há conta logada ou quando o identificador ainda não foi vinculado.
    /// </summary>
    public string? CurrentComputerIdentifier => _currentComputerIdentifier;

    /// <summary>ID da assinatura onde o último pagamento PIX foi criado</summary>
    public int? PendingPaymentAssinaturaId => _pendingPaymentAssinaturaId;
    /// <summary>
    /// ClearCurrentSubscriptionState resets this together with the rest of the subscription
    /// snapshot.
    /// </summary>
    private int? _pendingPaymentAssinaturaId;

    /// <summary>Indica se existe assinatura ativa</summary>
    public bool HasActiveSubscription
    {
        get
        {
            // Requires a selected subscription, a status equal to the ATIVO id (1 before the cache
            // is loaded) and a due date. It checks only the in-memory snapshot and never queries
            // the database.
            if (_currentAssinaturaId == null || _currentAssinaturaStatusId == null || _currentAssinaturaStatusId != (_ativoStatusId ?? 1) || _currentExpiration == null)
                return false;
            // Compares calendar dates in UTC and ignores the time of day, so a subscription due
            // today still counts as active and one due yesterday does not.
            return _currentExpiration.Value.Date >= DateTime.UtcNow.Date;
        }
    }

    /// <summary>
    /// Loads the ATIVO and SUSPENSO ids once per service instance, and returns early once both are
    /// known. If either name is missing from assinaturaStatus, the query runs again on every call.
    /// The optional transaction lets a caller run the lookup inside its own transaction.
    /// </summary>
    private async Task EnsureStatusCacheAsync(MySqlConnection conn, MySqlTransaction? tx = null, CancellationToken ct = default)
    {
        if (_ativoStatusId.HasValue && _suspensoStatusId.HasValue)
            return;

        // TRIM and UPPER in SQL let stored names with extra spaces or lower case match. The C#
        // side trims again and compares case-insensitively to choose which field to fill.
        await using var cmd = new MySqlCommand("SELECT id, assStatus FROM assinaturaStatus WHERE TRIM(UPPER(assStatus)) IN ('ATIVO', 'SUSPENSO')", conn, tx);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var id = reader.GetInt32("id");
            var nome = reader.GetString("assStatus")?.Trim();
            // If several rows carry the same name, the last row read wins.
            if (string.Equals(nome, "ATIVO", StringComparison.OrdinalIgnoreCase))
                _ativoStatusId = id;
            else if (string.Equals(nome, "SUSPENSO", StringComparison.OrdinalIgnoreCase))
                _suspensoStatusId = id;
        }
    }

    /// <summary>
    /// Verifica se o CNPJ já está cadastrado no sistema.
    /// </summary>
    public async Task<bool> CnpjExistsAsync(string cnpj, CancellationToken ct = default)
    {
        var cs = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        // Rows with delete_at set count as deleted and are ignored, so the CNPJ of a deleted
        // account is reported as free.
        await using var cmd = new MySqlCommand("SELECT COUNT(*) FROM conta WHERE cnpj = @cnpj AND delete_at IS NULL", conn);
        cmd.Parameters.AddWithValue("@cnpj", cnpj);

        var count = await cmd.ExecuteScalarAsync(ct);
        // COUNT(*) always returns one row, so the scalar is present. Any count above zero,
        // including duplicates, gives true.
        return Convert.ToInt32(count!) > 0;
    }

    /// <summary>
    /// Verifica se o email já está cadastrado no sistema.
    /// </summary>
    public async Task<bool> EmailExistsAsync(string email, CancellationToken ct = default)
    {
        var cs = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        // Applies the same deleted-row rule as CnpjExistsAsync, here to the email column.
        await using var cmd = new MySqlCommand("SELECT COUNT(*) FROM conta WHERE email = @email AND delete_at IS NULL", conn);
        cmd.Parameters.AddWithValue("@email", email);

        var count = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(count!) > 0;
    }

    /// <summary>
    /// Busca o ID do DDD pelo código do DDD.
    /// </summary>
    public async Task<int?> GetDddIdAsync(string ddd, CancellationToken ct = default)
    {
        var cs = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand("SELECT id FROM ddd WHERE ddd = @ddd LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@ddd", ddd);

        var result = await cmd.ExecuteScalarAsync(ct);
        // ExecuteScalarAsync yields null when no row matches, and that becomes a null id instead
        // of an exception.
        return result != null ? Convert.ToInt32(result) : null;
    }

    /// <summary>
    /// Autentica conta e verifica assinatura.
    /// </summary>
    public async Task<AccountData?> AuthenticateAsync(string email, string password, string? computerIdentifier, CancellationToken ct = default)
    {
        // Every failure is logged and turned into null, the same result as an unknown email or a
        // wrong password. This includes RequireConnectionString throwing, a failed connection or a
        // query error.
        try
        {
            var cs = DbConnectionFactory.RequireConnectionString();
            // Also returns null when RequireConnectionString hands back a blank value instead of
            // throwing.
            if (string.IsNullOrWhiteSpace(cs))
                return null;
            await using var conn = new MySqlConnection(cs);
            await conn.OpenAsync(ct);

            // 1) Buscar conta por email
            await using (var accCmd = new MySqlCommand(@"
                SELECT c.id, c.cnpj, c.nomeFantasia, c.email, c.fone, c.senha
                FROM conta c
                WHERE c.email = @email AND c.delete_at IS NULL
                LIMIT 1", conn))
            {
                accCmd.Parameters.AddWithValue("@email", email);
                await using var accReader = await accCmd.ExecuteReaderAsync(ct);
                if (!await accReader.ReadAsync(ct))
                {
                    await accReader.CloseAsync();
                    return null;
                }

                var contaId = accReader.GetInt32("id");
                var cnpj = accReader.GetString("cnpj");
                var nomeFantasia = accReader.GetString("nomeFantasia");
                var accEmail = accReader.GetString("email");
                var accFone = accReader.GetString("fone");
                // senha holds a hash, and PasswordHelper.VerifyPassword checks it. The SQL filters
                // only by email, so the password never reaches the query.
                var storedHash = accReader.GetString("senha");
                await accReader.CloseAsync();

                if (!PasswordHelper.VerifyPassword(password, storedHash))
                    return null;

                // Only the account columns and the supplied computer identifier are filled; every
                // subscription field stays null and SendLimit is 0. Senha carries the stored hash,
                // and no _current* field is set here.
                return new AccountData
                {
                    Id = contaId,
                    Cnpj = cnpj,
                    NomeFantasia = nomeFantasia,
                    Email = accEmail,
                    Fone = accFone,
                    Senha = storedHash,
                    AssinaturaId = null,
                    PlanoId = null,
                    PlanoNome = null,
                    AssinaturaStatusId = null,
                    AssinaturaStatusNome = null,
                    DataVencimento = null,
                    SendLimit = 0,
                    ComputerIdentifier = computerIdentifier
                };
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao autenticar conta");
            return null;
        }
    }

    /// <summary>
    /// Busca uma conta pelo email para recuperação de senha.
    /// </summary>
    public async Task<AccountData?> GetAccountByEmailAsync(string email, CancellationToken ct = default)
    {
        // Unlike AuthenticateAsync, this method lets errors reach the caller and does not select
        // the password hash.
        var cs = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        await using var cmd = new MySqlCommand(@"
            SELECT id, cnpj, nomeFantasia, email, fone
            FROM conta
            WHERE email = @email AND delete_at IS NULL
            LIMIT 1", conn);

        cmd.Parameters.AddWithValue("@email", email);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        if (!await reader.ReadAsync(ct))
            return null;

        return new AccountData
        {
            Id = reader.GetInt32("id"),
            Cnpj = reader.GetString("cnpj"),
            NomeFantasia = reader.GetString("nomeFantasia"),
            Email = reader.GetString("email"),
            Fone = reader.GetString("fone")
        };
    }

    /// <summary>
    /// Atualiza a senha de uma conta pelo email.
    /// </summary>
    public async Task<bool> UpdatePasswordAsync(string email, string hashedPassword, CancellationToken ct = default)
    {
        var cs = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        // Matches by email, not by id. A deleted account is skipped and gives false, and every
        // live row sharing that email would receive the new hash.
        await using var cmd = new MySqlCommand(@"
            UPDATE conta SET senha = @senha, update_at = NOW()
            WHERE email = @email AND delete_at IS NULL", conn);

        cmd.Parameters.AddWithValue("@senha", hashedPassword);
        cmd.Parameters.AddWithValue("@email", email);

        var rows = await cmd.ExecuteNonQueryAsync(ct);
        return rows > 0;
    }

    /// <summary>
    /// Busca os dados editáveis da conta atual (CNPJ, razão social, nome fantasia, email, fone e município).
    /// </summary>
    public async Task<AccountProfileData?> GetAccountProfileAsync(int contaId, CancellationToken ct = default)
    {
        var cs = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        // The LEFT JOIN keeps the account when municipioId is null or matches no municipality. In
        // that case the municipality columns come back null and are mapped to null below.
        await using var cmd = new MySqlCommand(@"
            SELECT c.id, c.cnpj, c.razaoSocial, c.nomeFantasia, c.email, c.fone,
                   c.municipioId, m.nomeMunicipio, m.nomeUf
            FROM conta c
            LEFT JOIN municipios m ON m.id = c.municipioId
            WHERE c.id = @contaId AND c.delete_at IS NULL
            LIMIT 1", conn);

        cmd.Parameters.AddWithValue("@contaId", contaId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            return null;

        return new AccountProfileData
        {
            Id = reader.GetInt32("id"),
            Cnpj = reader.GetString("cnpj"),
            RazaoSocial = reader.IsDBNull(reader.GetOrdinal("razaoSocial")) ? null : reader.GetString("razaoSocial"),
            NomeFantasia = reader.GetString("nomeFantasia"),
            Email = reader.GetString("email"),
            Fone = reader.GetString("fone"),
            MunicipioId = reader.IsDBNull(reader.GetOrdinal("municipioId")) ? null : reader.GetInt32("municipioId"),
            MunicipioNome = reader.IsDBNull(reader.GetOrdinal("nomeMunicipio")) ? null : reader.GetString("nomeMunicipio"),
            UfSigla = reader.IsDBNull(reader.GetOrdinal("nomeUf")) ? null : reader.GetString("nomeUf")
        };
    }

    /// <summary>
    /// Atualiza razão social, nome fantasia, município, email e fone da conta atual, cada um opcional.
    /// Os campos informados são atualizados; os demais mantêm os valores atuais.
    /// CNPJ não é editável.
    /// </summary>
    public async Task<bool> UpdateAccountProfileAsync(
        int contaId,
        string? razaoSocial = null,
        string? nomeFantasia = null,
        int? municipioId = null,
        string? email = null,
        string? fone = null,
        CancellationToken ct = default)
    {
        var cs = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        // A null argument leaves that column unchanged, so this method cannot clear them to NULL.
        var sets = new List<string> { "update_at = NOW()" };
        // update_at is always in the SET list, so the statement stays valid when every optional
        // argument is null; it then only refreshes the timestamp.
        if (razaoSocial != null) sets.Add("razaoSocial = @razaoSocial");
        if (nomeFantasia != null) sets.Add("nomeFantasia = @nomeFantasia");
        if (municipioId.HasValue) sets.Add("municipioId = @municipioId");
        if (email != null) sets.Add("email = @email");
        if (fone != null) sets.Add("fone = @fone");

        // Only the fixed column fragments from sets are interpolated into the SQL; every value is
        // passed as a parameter.
        await using var cmd = new MySqlCommand($@"
            UPDATE conta
            SET {string.Join(", ", sets)}
            WHERE id = @contaId AND delete_at IS NULL", conn);

        cmd.Parameters.AddWithValue("@razaoSocial", (object?)razaoSocial ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@nomeFantasia", (object?)nomeFantasia ?? DBNull.Value);
        if (municipioId.HasValue) cmd.Parameters.AddWithValue("@municipioId", municipioId.Value);
        if (email != null) cmd.Parameters.AddWithValue("@email", email);
        if (fone != null) cmd.Parameters.AddWithValue("@fone", fone);
        cmd.Parameters.AddWithValue("@contaId", contaId);

        var rows = await cmd.ExecuteNonQueryAsync(ct);
        // False when the id does not exist or the account is marked deleted.
        return rows > 0;
    }

    /// <summary>
    /// Busca municípios na tabela <c>municipios</c>, filtrando por nome (prefixo, case-insensitive) quando informado.
    /// </summary>
    public async Task<List<MunicipioData>> GetMunicipiosAsync(string? search = null, int limit = 50, CancellationToken ct = default)
    {
        var cs = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        var sql = "SELECT id, nomeMunicipio, nomeUf FROM municipios";
        // The WHERE clause is added only for a non-blank term, and the parameter is bound under
        // the same test, so the SQL and the parameter set always match.
        if (!string.IsNullOrWhiteSpace(search))
            sql += " WHERE nomeMunicipio LIKE @search";
        sql += " ORDER BY nomeMunicipio LIMIT @limit";

        await using var cmd = new MySqlCommand(sql, conn);
        if (!string.IsNullOrWhiteSpace(search))
            cmd.Parameters.AddWithValue("@search", search.Trim().ToUpperInvariant() + "%");
        // limit is bound as a parameter, so even without a search term at most limit rows come
        // back, ordered by name.
        cmd.Parameters.AddWithValue("@limit", limit);

        var list = new List<MunicipioData>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            list.Add(new MunicipioData
            {
                Id = reader.GetInt32("id"),
                Nome = reader.GetString("nomeMunicipio"),
                NomeUf = reader.IsDBNull(reader.GetOrdinal("nomeUf")) ? string.Empty : reader.GetString("nomeUf")
            });
        return list;
    }

    /// <summary>
    /// Aligns one subscription's status with its due date, then reloads the snapshot only if that
    /// subscription is the session's current one. Returns false if the update or the reload throws,
    /// keeping the snapshot, and false with the snapshot cleared if the reloaded row is missing.
    /// Otherwise it returns true.
    /// </summary>
    private async Task<bool> NormalizeCurrentSubscriptionAsync(MySqlConnection conn, int contaId, int assinaturaId, CancellationToken ct)
    {
        try
        {
            await EnsureStatusCacheAsync(conn, null, ct);

            // A due date before today sets status 2, today or later sets 1, and no due date keeps
            // the current status. For example, a subscription due yesterday becomes 2. CANCELADA
            // rows are excluded, so this never reactivates them, and the LEFT JOIN still updates
            // rows whose status id has no matching row.
            await using var updateCmd = new MySqlCommand(@"
                UPDATE assinaturas a
                LEFT JOIN assinaturaStatus statusAtual ON statusAtual.id = a.assinaturaStatusId
                SET a.assinaturaStatusId = CASE
                    WHEN a.dataVencimento IS NOT NULL AND CAST(a.dataVencimento AS DATE) < CURDATE() THEN 2
                    WHEN a.dataVencimento IS NOT NULL AND CAST(a.dataVencimento AS DATE) >= CURDATE() THEN 1
                    ELSE a.assinaturaStatusId
                END
                WHERE a.id = @assinaturaId
                  AND a.contaId = @contaId
                  AND (statusAtual.assStatus IS NULL OR TRIM(UPPER(statusAtual.assStatus)) <> 'CANCELADA')", conn);
            updateCmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            updateCmd.Parameters.AddWithValue("@contaId", contaId);
            await updateCmd.ExecuteNonQueryAsync(ct);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Exceção ao normalizar assinatura {AssinaturaId} para conta {ContaId}; estado corrente preservado", assinaturaId, contaId);
            return false;
        }

        // A normalização da assinatura ocorre primeiro para garantir a consistência do banco.
        // O estado em memória só é substituído depois que a releitura confirmar a assinatura normalizada.
        if (_currentAccountId.HasValue && _currentAccountId.Value == contaId && _currentAssinaturaId.HasValue && _currentAssinaturaId.Value == assinaturaId)
        {
            // The reload uses inner joins on status and plan, so a subscription whose status or
            // plan row is missing is treated as not found and clears the snapshot.
            try
            {
                await using var reloadCmd = new MySqlCommand(@"
                    SELECT a.id, a.assinaturaStatusId, s.assStatus, a.dataVencimento,
                           a.computadorIdentificador, a.computadorNome, a.nomePersonalizado AS assinaturaNome, p.plano, p.limiteEnvio
                    FROM assinaturas a
                    JOIN assinaturaStatus s ON s.id = a.assinaturaStatusId
                    JOIN plano p ON p.id = a.planoId
                    WHERE a.id = @assinaturaId AND a.contaId = @contaId LIMIT 1", conn);
                reloadCmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
                reloadCmd.Parameters.AddWithValue("@contaId", contaId);

                await using var reader = await reloadCmd.ExecuteReaderAsync(ct);
                if (await reader.ReadAsync(ct))
                {
                    var assinaturaStatusId = reader.GetInt32("assinaturaStatusId");
                    var assinaturaStatusNome = reader.GetString("assStatus")?.Trim();
                    var expires = reader.IsDBNull(reader.GetOrdinal("dataVencimento"))
                        ? null
                        : (DateTime?)reader.GetDateTime("dataVencimento");
                    var planName = reader.IsDBNull(reader.GetOrdinal("plano")) ? null : reader.GetString("plano");
                    var assinaturaNome = reader.IsDBNull(reader.GetOrdinal("assinaturaNome")) ? null : reader.GetString("assinaturaNome");
                    var sendLimit = reader.GetInt32("limiteEnvio");
                    var computerIdentifierOrdinal = reader.GetOrdinal("computadorIdentificador");
                    // GetValue with Convert.ToString turns the identifier into text whatever the
                    // column's type is.
                    var computerIdentifier = reader.IsDBNull(computerIdentifierOrdinal)
                        ? null
                        : Convert.ToString(reader.GetValue(computerIdentifierOrdinal));

                    // Every column is read before any field is assigned, so a read error leaves
                    // the previous snapshot whole instead of half-updated.
                    _currentAssinaturaStatusId = assinaturaStatusId;
                    _currentAssinaturaStatusName = assinaturaStatusNome;
                    _currentExpiration = expires;
                    _currentAssinaturaNome = assinaturaNome;
                    _currentPlan = planName;
                    _currentSendLimit = sendLimit;
                    _currentComputerIdentifier = computerIdentifier;

                    return true;
                }

                ClearCurrentSubscriptionState();
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exceção ao reler assinatura {AssinaturaId} após normalização; estado corrente preservado", assinaturaId);
                return false;
            }
        }

        // Reached when the normalized subscription is not the session's current one: the database
        // row may have changed, but no in-memory state does.
        return true;
    }

    /// <summary>
    /// Retorna as assinaturas válidas da conta logada para exibição na UI.
    /// </summary>
    public async Task<List<SubscriptionData>> GetAccountSubscriptionsAsync(CancellationToken ct = default)
    {
        // An empty list, not null, when no account is logged in; no connection is opened.
        if (_currentAccountId == null)
            return new List<SubscriptionData>();

        var cs = DbConnectionFactory.RequireConnectionString();
        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync(ct);

        // Lists only subscriptions with status 1 or 2 that are not deleted, newest first. The LEFT
        // JOINs keep rows whose plan or status row is missing, and statusDescricao is always NULL.
        await using var cmd = new MySqlCommand(@"
            SELECT a.id AS assinaturaId, a.planoId, a.assinaturaStatusId, a.dataVencimento,
                   a.computadorIdentificador, a.computadorNome,
                   a.nomePersonalizado AS assinaturaNome,
                   s.assStatus AS statusNome, NULL AS statusDescricao,
                   p.plano AS planoNome, p.descricao AS planoDescricao, p.valor AS planoValor
            FROM assinaturas a
            LEFT JOIN assinaturaStatus s ON s.id = a.assinaturaStatusId
            LEFT JOIN plano p ON p.id = a.planoId
            WHERE a.contaId = @contaId
              AND a.delete_at IS NULL
              AND a.assinaturaStatusId IN (1, 2)
            ORDER BY a.id DESC", conn);

        cmd.Parameters.AddWithValue("@contaId", _currentAccountId.Value);

        // ReadSubscriptionsAsync receives the rows under the aliases selected above and builds the
        // SubscriptionData list from them.
        return await ReadSubscriptionsAsync(cmd, ct);
    }
}
