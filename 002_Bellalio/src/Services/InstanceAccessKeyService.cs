/*
 * Resolves the 32-byte instance access key for the current account's subscription. It reads a JSON
 * envelope from the chaveAcessoInstancia column of the matching assinaturas row, checks the
 * envelope's fixed parameters and decrypts it with AES-GCM under a PBKDF2-derived key.
 * GetAccessKeyAsync only reads. GetOrCreateAccessKeyAsync reads first and, only when the column is
 * empty, stores a generated envelope through a conditional UPDATE and decrypts that. Both paths
 * need positive account and subscription ids and an ownership confirmation from the account
 * service before querying, and their failures end in null rather than an exception.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bellalio.Helpers;
using MySqlConnector;
using Serilog;

namespace Bellalio.Services
{
    /// <summary>
    /// Serviço de chave de acesso da instância vinculada à assinatura atual.
    /// </summary>
    public class InstanceAccessKeyService : IInstanceAccessKeyService
    {
        /// <summary>
        /// Supplies the current account and subscription ids and the ownership check. They are read
        /// on every call, so results follow whichever account is current at that moment.
        /// </summary>
        private readonly IAccountService _accountService;

        /// <summary>
        /// Inicializa o serviço.
        /// </summary>
        /// <param name="accountService">Serviço de conta/licença.</param>
        public InstanceAccessKeyService(IAccountService accountService)
        {
            _accountService = accountService;
        }

        /// <inheritdoc />
        public async Task<byte[]?> GetAccessKeyAsync(CancellationToken ct = default)
        {
            // Null here covers every read failure: no current account, non-positive ids, a
            // subscription of another account, a missing row, a blank column or a database error.
            // It short-circuits before any JSON parsing.
            var storedValue = await ReadCurrentSubscriptionKeyAsync(ct);
            if (string.IsNullOrWhiteSpace(storedValue))
                return null;

            // This can still be null when the stored text is not an acceptable envelope, and
            // callers cannot tell that apart from a missing key.
            return DecryptAccessKey(storedValue);
        }

        /// <inheritdoc />
        public async Task<byte[]?> GetOrCreateAccessKeyAsync(CancellationToken ct = default)
        {
            var contaId = _accountService.CurrentAccountId;
            var assinaturaId = _accountService.CurrentAssinaturaId;

            // A missing subscription id, or an id of zero or less, means there is no usable
            // subscription, so nothing is read or created.
            if (assinaturaId == null || contaId <= 0 || assinaturaId.Value <= 0)
                return null;

            if (!await _accountService.ValidateSubscriptionOwnershipAsync(contaId, assinaturaId.Value, default))
            {
                Log.Warning("Assinatura não pertence à conta");
                return null;
            }

            // An already valid stored key is tried first, so it is returned without any write.
            // This call repeats the ownership check inside ReadCurrentSubscriptionKeyAsync.
            var existingKey = await GetAccessKeyAsync(ct);
            if (existingKey != null)
                return existingKey;

            // This is reached only when no key could be decrypted. A non-blank value here means an
            // envelope is stored but unreadable, so it is left untouched rather than overwritten,
            // and instances tied to it stay unavailable instead of being re-keyed.
            var storedValue = await ReadStoredKeyAsync(contaId, assinaturaId.Value, ct);
            if (!string.IsNullOrWhiteSpace(storedValue))
            {
                Log.Warning("chaveAcessoInstancia inválida ou formato incompatível; instâncias permanecerão indisponíveis");
                return null;
            }

            // Only a NULL or blank column gets a new key. The UPDATE repeats that condition, so a
            // key written by another caller since the read above is kept.
            var createdKey = await CreateAccessKeyIfMissingAsync(contaId, assinaturaId.Value, ct);
            if (createdKey == null)
                return null;

            // The returned value may have been written by a concurrent caller, so it passes the
            // same envelope checks as a read value.
            return DecryptAccessKey(createdKey);
        }

        /// <summary>
        /// Returns the raw stored envelope text for the current subscription. It returns null when
        /// there is no current account, when an id is not positive, or when the ownership check
        /// fails, which is logged as a warning.
        /// </summary>
        private async Task<string?> ReadCurrentSubscriptionKeyAsync(CancellationToken ct)
        {
            if (!_accountService.HasCurrentAccount)
                return null;

            var contaId = _accountService.CurrentAccountId;
            var assinaturaId = _accountService.CurrentAssinaturaId;

            if (assinaturaId == null || contaId <= 0 || assinaturaId.Value <= 0)
                return null;

            if (!await _accountService.ValidateSubscriptionOwnershipAsync(contaId, assinaturaId.Value, default))
            {
                Log.Warning("Assinatura não pertence à conta");
                return null;
            }

            return await ReadStoredKeyAsync(contaId, assinaturaId.Value, ct);
        }

        private async Task<string?> ReadStoredKeyAsync(int contaId, int assinaturaId, CancellationToken ct)
        {
            try
            {
                // A blank connection string gives null. Any exception in this block, including one
                // from the factory, is logged by the catch below and also gives null.
                var connectionString = DbConnectionFactory.RequireConnectionString();
                if (string.IsNullOrWhiteSpace(connectionString))
                    return null;

                await using var conn = new MySqlConnection(connectionString);
                await conn.OpenAsync(ct);

                // The row must match both ids and not be soft-deleted (delete_at set), so a
                // subscription id belonging to another account yields nothing.
                const string sql = @"
                SELECT a.chaveAcessoInstancia
                FROM assinaturas a
                WHERE a.id = @assinaturaId
                  AND a.contaId = @contaId
                  AND a.delete_at IS NULL
                LIMIT 1";

                await using var cmd = new MySqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@contaId", contaId);
                cmd.Parameters.AddWithValue("@assinaturaId", assinaturaId);

                var result = await cmd.ExecuteScalarAsync(ct);
                // Null means no matching row, and DBNull means the row exists with a NULL column;
                // both count as no key.
                if (result == null || result is DBNull)
                {
                    Log.Warning("chaveAcessoInstancia não encontrada");
                    return null;
                }

                var value = result.ToString();
                if (string.IsNullOrWhiteSpace(value))
                {
                    Log.Warning("chaveAcessoInstancia vazia");
                    return null;
                }

                return value;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao ler chaveAcessoInstancia do banco");
                return null;
            }
        }
        /// <summary>
        /// Writes a generated envelope only if the column is NULL or whitespace-only. It then
        /// returns either the value it wrote or, when no row changed, whatever the row now holds.
        /// Example: when two callers race, the first UPDATE affects 1 row and returns its own
        /// envelope, while the second affects 0 rows and re-reads the first caller's envelope.
        /// </summary>
        private static async Task<string?> CreateAccessKeyIfMissingAsync(int contaId, int assinaturaId, CancellationToken ct)
        {
            try
            {
                var connectionString = DbConnectionFactory.RequireConnectionString();
                if (string.IsNullOrWhiteSpace(connectionString))
                    return null;

                await using var conn = new MySqlConnection(connectionString);
                await conn.OpenAsync(ct);

                // The envelope is generated before the UPDATE, so the exact stored string can be
                // returned without a second read when the write succeeds.
                var generatedStored = AccessKeyEnvelopeGenerator.Generate();

                const string updateSql = @"
                UPDATE assinaturas
                SET chaveAcessoInstancia = @chave
                WHERE id = @assinaturaId
                  AND contaId = @contaId
                  AND delete_at IS NULL
                  AND (chaveAcessoInstancia IS NULL OR TRIM(chaveAcessoInstancia) = '')";

                await using var update = new MySqlCommand(updateSql, conn);
                update.Parameters.AddWithValue("@contaId", contaId);
                update.Parameters.AddWithValue("@assinaturaId", assinaturaId);
                update.Parameters.AddWithValue("@chave", generatedStored);

                var rows = await update.ExecuteNonQueryAsync(ct);
                // rows is 0 when the row is missing, when it is soft-deleted, or when it already
                // holds a non-blank key.
                if (rows > 0)
                {
                    Log.Information("chaveAcessoInstancia criada na instalação para conta {ContaId}, assinatura {AssinaturaId}", contaId, assinaturaId);
                    return generatedStored;
                }

                const string selectSql = @"
                SELECT a.chaveAcessoInstancia
                FROM assinaturas a
                WHERE a.id = @assinaturaId
                  AND a.contaId = @contaId
                  AND a.delete_at IS NULL
                LIMIT 1";

                await using var select = new MySqlCommand(selectSql, conn);
                select.Parameters.AddWithValue("@contaId", contaId);
                select.Parameters.AddWithValue("@assinaturaId", assinaturaId);

                var result = await select.ExecuteScalarAsync(ct);
                // A missing row gives a null result and DBNull converts to an empty string; both
                // become null.
                var storedValue = result?.ToString();
                return string.IsNullOrWhiteSpace(storedValue) ? null : storedValue;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao criar chaveAcessoInstancia para conta {ContaId}, assinatura {AssinaturaId}", contaId, assinaturaId);
                return null;
            }
        }

        /// <summary>
        /// Accepts only an envelope with version 1, algorithm PBKDF2-SHA256-AES-256-GCM, exactly
        /// 600000 iterations and non-empty Base64 salt, nonce, ciphertext and tag strings. Any
        /// deviation returns null before decryption is attempted.
        /// </summary>
        private static byte[]? DecryptAccessKey(string storedValue)
        {
            try
            {
                using var document = JsonDocument.Parse(storedValue);
                var root = document.RootElement;

                // GetInt32 throws InvalidOperationException when a value is not a JSON number, and
                // FormatException when it does not fit an int. The filtered catch turns both into
                // null.
                if (!root.TryGetProperty("version", out var versionElement) || versionElement.GetInt32() != 1)
                    return null;

                if (!root.TryGetProperty("algorithm", out var algorithmElement) ||
                    !string.Equals(algorithmElement.GetString(), "PBKDF2-SHA256-AES-256-GCM", StringComparison.Ordinal))
                    return null;

                if (!root.TryGetProperty("iterations", out var iterationsElement))
                    return null;

                if (!root.TryGetProperty("salt", out var saltElement) ||
                    !root.TryGetProperty("nonce", out var nonceElement) ||
                    !root.TryGetProperty("ciphertext", out var ciphertextElement) ||
                    !root.TryGetProperty("tag", out var tagElement))
                    return null;

                var saltBase64 = saltElement.GetString();
                var nonceBase64 = nonceElement.GetString();
                var ciphertextBase64 = ciphertextElement.GetString();
                var tagBase64 = tagElement.GetString();

                if (string.IsNullOrEmpty(saltBase64) || string.IsNullOrEmpty(nonceBase64) ||
                    string.IsNullOrEmpty(ciphertextBase64) || string.IsNullOrEmpty(tagBase64))
                    return null;

                var salt = Convert.FromBase64String(saltBase64);
                var nonce = Convert.FromBase64String(nonceBase64);
                var ciphertext = Convert.FromBase64String(ciphertextBase64);
                var tag = Convert.FromBase64String(tagBase64);

                // The nonce must be 12 bytes and the tag 16 bytes, matching the tag size given to
                // AesGcm below. The salt must be at least 16 bytes and the ciphertext non-empty.
                if (salt.Length < 16 || nonce.Length != 12 || tag.Length != 16 || ciphertext.Length == 0)
                    return null;

                // A stored envelope with any other iteration count is rejected rather than derived
                // with that count.
                var iterations = iterationsElement.GetInt32();
                if (iterations != 600000)
                    return null;

                // Derives a 32-byte AES-256 key from a constant password and the envelope's salt,
                // so the derived key varies only with the stored salt.
                var derivedKey = Rfc2898DeriveBytes.Pbkdf2(
                    Encoding.UTF8.GetBytes("<KEY_DERIVATION_PASSWORD>"),
                    salt,
                    iterations,
                    HashAlgorithmName.SHA256,
                    32);

                // GCM plaintext has the same length as its ciphertext, so the buffer is sized from
                // it. Decrypt throws CryptographicException when the tag does not authenticate,
                // and the catch maps that to null.
                var plaintext = new byte[ciphertext.Length];
                using var aesGcm = new AesGcm(derivedKey, 16);
                aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);

                // Only a 32-byte plaintext is accepted as a key. For example, a 16-byte ciphertext
                // can decrypt and authenticate but still returns null here.
                if (plaintext.Length != 32)
                    return null;

                return plaintext;
            }
            catch (Exception ex) when (ex is JsonException || ex is CryptographicException ||
                                       ex is FormatException || ex is ArgumentOutOfRangeException ||
                                       ex is ArgumentException || ex is OverflowException ||
                                       ex is InvalidOperationException)
            {
                // Exceptions of other types propagate to the caller. This warning is logged
                // without the exception object.
                Log.Warning("Falha ao descriptografar chaveAcessoInstancia");
                return null;
            }
        }
    }
}
