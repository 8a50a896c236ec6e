/*
 * Checks in MySQL whether a subscription row is linked to an account, opening a fresh connection
 * per call and reducing every outcome to true or false.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using Bellalio.Models;
using Serilog;

namespace Bellalio.Services;

public partial class AccountService : IAccountService, ILicenseCacheInvalidation
{
    private static readonly TimeSpan LicenseCacheTtl = TimeSpan.FromSeconds(45);
    private DateTime _lastLicenseCheckUtc = DateTime.MinValue;

    /// <summary>
    /// Valida se a assinatura pertence à conta autenticada.
    /// Verifica no banco de dados se existe correspondência válida.
    /// </summary>
    public async Task<bool> ValidateSubscriptionOwnershipAsync(int contaId, int assinaturaId, CancellationToken ct = default)
    {
        try
        {
            var connString = DbConnectionFactory.RequireConnectionString();
            // An empty or whitespace connection string yields false without touching the database.
            if (string.IsNullOrWhiteSpace(connString))
            {
                return false;
            }

            // await using disposes the command and connection when the method exits, including on
            // early return or exception.
            await using var conn = new MySqlConnection(connString);
            await conn.OpenAsync(ct);

            await using var cmd = new MySqlCommand(@"
                SELECT COUNT(1) FROM assinaturas
                WHERE id = @assinaturaId AND contaId = @contaId
                LIMIT 1", conn);

            cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);
            cmd.Parameters.AddWithValue("@contaId", contaId);

            var result = await cmd.ExecuteScalarAsync(ct);
            // COUNT(1) gives 0 when no row matches both ids; e.g. subscription 7 stored under
            // account 3 returns 1 for account 3 and 0 for account 4.
            var count = Convert.ToInt32(result);
            return count > 0;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through ct, is logged with both ids and
            // reported as false, so a caller cannot tell a failed check from a non-owner.
            Log.Error(ex, "Erro ao validar propriedade da assinatura {AssinaturaId} para conta {ContaId}",
                assinaturaId, contaId);
            return false;
        }
    }
}
