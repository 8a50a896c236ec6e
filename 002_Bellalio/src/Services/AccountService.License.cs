/*
 * ValidateLicenseAsync decides whether the current account's selected subscription counts as a
 * valid license, and caches the boolean result with a timestamp for LicenseCacheTtl. On a cache
 * miss it opens a MySQL connection and first lets NormalizeCurrentSubscriptionAsync act on the
 * subscription. It then reads the subscription row, joined with its status and plan, and copies
 * those values into the service's current-subscription fields. Failed normalization and exceptions
 * fall back to HasActiveSubscription, keeping the current state instead of clearing it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using Serilog;

namespace Bellalio.Services
{
    public partial class AccountService : IAccountService, ILicenseCacheInvalidation
    {
        /// <summary>
        /// Needs both the account id and the subscription id to be set beforehand; if either is
        /// missing it returns false and leaves the cache unchanged.
        /// </summary>
        public async Task<bool> ValidateLicenseAsync(CancellationToken ct = default)
        {
            if (!_currentAccountId.HasValue)
                return false;

            if (!_currentAssinaturaId.HasValue)
                return false; // Deve haver uma assinatura selecionada obrigatoriamente

            // Serve o resultado cacheado enquanto ainda estiver fresco (TTL), com o
            // estado corrente intacto.
            var agora = DateTime.UtcNow;
            // A stored result is reused only while it is younger than LicenseCacheTtl. For
            // example, a result stored one minute earlier is returned as-is whenever the TTL is
            // longer than one minute.
            if (_lastLicenseResult.HasValue && agora - _lastLicenseCheckUtc < LicenseCacheTtl)
                return _lastLicenseResult.Value;

            try
            {
                var connString = DbConnectionFactory.RequireConnectionString();
                await using var conn = new MySqlConnection(connString);

                await conn.OpenAsync(ct);

                // When normalization reports false, the query is skipped, and the cached result
                // comes from HasActiveSubscription with the current timestamp.
                if (!await NormalizeCurrentSubscriptionAsync(conn, _currentAccountId.Value, _currentAssinaturaId.Value, ct))
                {
                    _lastLicenseResult = HasActiveSubscription;
                    _lastLicenseCheckUtc = agora;
                    return _lastLicenseResult.Value;
                }

                // Filtering on both ids means a subscription id that belongs to another account
                // finds no row. The LEFT JOINs keep the row even without a matching status or
                // plan, which is why statusNome and plano are null-checked.
                const string query = @"
                SELECT a.id, a.assinaturaStatusId, a.dataVencimento, a.computadorIdentificador,
                       a.nomePersonalizado AS assinaturaNome,
                       s.assStatus AS statusNome,
                       p.plano, p.limiteEnvio
                FROM assinaturas a
                LEFT JOIN assinaturaStatus s ON s.id = a.assinaturaStatusId
                LEFT JOIN plano p ON p.id = a.planoId
                WHERE a.id = @assinaturaId AND a.contaId = @contaId
                LIMIT 1";

                await using var cmd = new MySqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@assinaturaId", _currentAssinaturaId.Value);
                cmd.Parameters.AddWithValue("@contaId", _currentAccountId.Value);

                await using var reader = await cmd.ExecuteReaderAsync(ct);

                if (await reader.ReadAsync(ct))
                {
                    var id = reader.GetInt32("id");
                    var assinaturaStatusId = reader.GetInt32("assinaturaStatusId");
                    var statusName = reader.IsDBNull(reader.GetOrdinal("statusNome")) ? null : reader.GetString("statusNome")?.Trim();
                    var assinaturaNome = reader.IsDBNull(reader.GetOrdinal("assinaturaNome")) ? null : reader.GetString("assinaturaNome");
                    var planName = reader.IsDBNull(reader.GetOrdinal("plano")) ? null : reader.GetString("plano");
                    var sendLimit = reader.GetInt32("limiteEnvio");

                    DateTime? expiration = null;
                    if (!reader.IsDBNull(reader.GetOrdinal("dataVencimento")))
                        expiration = reader.GetDateTime("dataVencimento");

                    var dbComputerIdOrd = reader.GetOrdinal("computadorIdentificador");
                    // Reading through GetValue and Convert.ToString turns the identifier into a
                    // string whatever the column's stored type.
                    string? dbComputerId = reader.IsDBNull(dbComputerIdOrd)
                        ? null
                        : Convert.ToString(reader.GetValue(dbComputerIdOrd));

                    await reader.CloseAsync();

                    _currentAssinaturaId = id;
                    _currentAssinaturaNome = assinaturaNome;
                    _currentPlan = planName;
                    _currentSendLimit = sendLimit;
                    _currentExpiration = expiration;
                    _currentAssinaturaStatusId = assinaturaStatusId;
                    _currentAssinaturaStatusName = statusName;
                    _currentComputerIdentifier = dbComputerId;
                    // Valid only when the status equals the active status id (1 if _ativoStatusId
                    // is unset) and an expiration exists. Only date parts are compared, so a
                    // subscription expiring today still counts as valid.
                    _lastLicenseResult = assinaturaStatusId == _ativoStatusId.GetValueOrDefault(1) && expiration.HasValue && expiration.Value.Date >= DateTime.UtcNow.Date;
                    _lastLicenseCheckUtc = agora;

                    return _lastLicenseResult.Value;
                }
                else
                {
                    // No matching row for this account clears the held subscription state and
                    // caches false until the TTL lapses.
                    ClearCurrentSubscriptionState();
                    _lastLicenseResult = false;
                    _lastLicenseCheckUtc = agora;

                    return _lastLicenseResult.Value;
                }
            }
            catch (Exception ex)
            {
                // Em falha ambígua, preserva o estado atual e assume o que a própria UI
                // já usa como sinal de cliente pagante.
                Serilog.Log.Error(ex, "Exceção ao validar licença para conta {ContaId}; estado corrente preservado", _currentAccountId.Value);
                // The fallback is cached like a normal result, so the failing query is not retried
                // until LicenseCacheTtl passes.
                _lastLicenseResult = HasActiveSubscription;
                _lastLicenseCheckUtc = agora;
                return _lastLicenseResult.Value;
            }
        }
    }
}
