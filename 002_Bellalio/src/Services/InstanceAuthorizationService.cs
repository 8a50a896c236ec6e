/*
 * Decides whether the current account may operate on a given instance folder, and whether it may
 * install a new instance. AuthorizeAsync runs an ordered chain (current account, positive ids,
 * license, folder location, access key, protected identity) and denies at the first failing step.
 * The identity must carry the same account and subscription, a 32-character lowercase hex instance
 * id and, when one is given, the expected id. When no protected identity loads, a valid legacy
 * plain-JSON identity in the folder is re-saved in protected form with the current access key.
 * AuthorizeForInstallAsync checks ownership and license, then obtains or creates the access key.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Bellalio.Helpers;
using Bellalio.Models;
using Serilog;

namespace Bellalio.Services
{
    /// <summary>
    /// Serviço responsável por autorizar operações sobre pastas de instância BellalioSender.
    /// </summary>
    public class InstanceAuthorizationService : IInstanceAuthorizationService
    {
        private readonly IAccountService _accountService;
        private readonly IInstanceAccessKeyService _accessKeyService;
        /// <summary>
        /// Loads the identity protected with the access key, and also writes migrated legacy
        /// identities.
        /// </summary>
        private readonly IInstanceOwnershipService _ownershipService;

        /// <summary>
        /// Inicializa o serviço de autorização.
        /// </summary>
        /// <param name="accountService">Serviço de conta/licença.</param>
        /// <param name="accessKeyService">Serviço de chave de acesso da instância.</param>
        /// <param name="ownershipService">Serviço de ownership protegido.</param>
        public InstanceAuthorizationService(
            IAccountService accountService,
            IInstanceAccessKeyService accessKeyService,
            IInstanceOwnershipService ownershipService)
        {
            _accountService = accountService;
            _accessKeyService = accessKeyService;
            _ownershipService = ownershipService;
        }

        /// <inheritdoc />
        public async Task<InstanceAuthorizationResult> AuthorizeAsync(
            string instanceFolder,
            string? expectedInstanceId = null,
            CancellationToken ct = default)
        {
            if (!_accountService.HasCurrentAccount)
                return InstanceAuthorizationResult.Denied;

            var contaId = _accountService.CurrentAccountId;
            var assinaturaId = _accountService.CurrentAssinaturaId;
            if (assinaturaId == null || contaId <= 0 || assinaturaId.Value <= 0)
                return InstanceAuthorizationResult.Denied;

            // License validation runs before any disk or key access, and an exception from it
            // counts as invalid.
            if (!await ValidateLicenseSafeAsync())
                return InstanceAuthorizationResult.Denied;

            // The folder is checked before it reaches any file read, so only direct children of
            // the fixed root are opened.
            if (!IsPathSafe(instanceFolder))
            {
                Log.Warning("Caminho de instância fora da raiz permitida");
                return InstanceAuthorizationResult.Denied;
            }

            // The key is only read here, never created, so a subscription without a stored key
            // cannot authorize existing instances.
            var accessKey = await _accessKeyService.GetAccessKeyAsync(ct);
            if (accessKey == null)
                return InstanceAuthorizationResult.Denied;

            var identity = await _ownershipService.LoadProtectedIdentityAsync(instanceFolder, accessKey, ct);
            if (identity == null)
            {
                // Migration is tried only when the protected identity is missing or unreadable,
                // and it refuses when an ownership file already exists.
                identity = await TryMigrateLegacyIdentityAsync(instanceFolder, contaId, assinaturaId.Value, accessKey, ct);
                if (identity == null)
                    return InstanceAuthorizationResult.Denied;
            }

            // A protected identity loaded from disk may belong to another account or subscription,
            // so its ids are compared here.
            if (identity.ContaId != contaId || identity.AssinaturaId != assinaturaId.Value)
                return InstanceAuthorizationResult.Denied;

            if (!InstanceIdRegex.IsMatch(identity.InstanceId))
                return InstanceAuthorizationResult.Denied;

            // A blank expectedInstanceId skips this check; otherwise an ordinal, case-sensitive
            // match is required.
            if (!string.IsNullOrWhiteSpace(expectedInstanceId) &&
                !string.Equals(identity.InstanceId, expectedInstanceId, StringComparison.Ordinal))
                return InstanceAuthorizationResult.Denied;

            return new InstanceAuthorizationResult
            {
                IsAuthorized = true,
                ContaId = identity.ContaId,
                AssinaturaId = identity.AssinaturaId,
                InstanceId = identity.InstanceId
            };
        }

        /// <inheritdoc />
        public async Task<InstanceInstallAuthorizationResult?> AuthorizeForInstallAsync(CancellationToken ct = default)
        {
            if (!_accountService.HasCurrentAccount)
                return null;

            var contaId = _accountService.CurrentAccountId;
            var assinaturaId = _accountService.CurrentAssinaturaId;
            if (assinaturaId == null || contaId <= 0 || assinaturaId.Value <= 0)
                return null;

            // Ownership is confirmed here before license validation, and again inside
            // GetOrCreateAccessKeyAsync before any key is read or written.
            if (!await _accountService.ValidateSubscriptionOwnershipAsync(contaId, assinaturaId.Value, default))
                return null;

            if (!await ValidateLicenseSafeAsync())
                return null;

            // This may create and persist a key for the subscription on first install. Null covers
            // an unreadable stored key, a failed ownership check and database errors.
            var accessKey = await _accessKeyService.GetOrCreateAccessKeyAsync(ct);
            if (accessKey == null)
                return null;

            return new InstanceInstallAuthorizationResult
            {
                ContaId = contaId,
                AssinaturaId = assinaturaId.Value,
                AccessKey = accessKey
            };
        }

        /// <summary>
        /// Returns a legacy identity only after it is validated and saved in protected form. IO,
        /// JSON and save exceptions are logged and yield null, so the caller denies.
        /// </summary>
        private async Task<InstanceIdentity?> TryMigrateLegacyIdentityAsync(
            string instanceFolder,
            int contaId,
            int assinaturaId,
            byte[] accessKey,
            CancellationToken ct)
        {
            try
            {
                var legacyIdentityPath = RuntimePaths.GetIdentityPath(instanceFolder);
                if (!File.Exists(legacyIdentityPath))
                    return null;

                // An existing ownership file means a protected identity exists but did not load
                // with this key. Migrating would replace it, so null is returned instead.
                if (File.Exists(RuntimePaths.GetOwnershipPath(instanceFolder)))
                    return null;

                var json = await File.ReadAllTextAsync(legacyIdentityPath, ct);
                if (string.IsNullOrWhiteSpace(json)) return null;

                var legacyIdentity = JsonSerializer.Deserialize<InstanceIdentity>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // Every field must be plausible: version 1, a non-blank instance id and name,
                // positive ids, a port from 1 to 65535 and a non-default creation time.
                if (legacyIdentity == null || legacyIdentity.Version != 1 ||
                    string.IsNullOrWhiteSpace(legacyIdentity.InstanceId) ||
                    legacyIdentity.ContaId <= 0 || legacyIdentity.AssinaturaId <= 0 ||
                    legacyIdentity.Port <= 0 || legacyIdentity.Port > 65535 ||
                    legacyIdentity.CreatedAtUtc == default || string.IsNullOrWhiteSpace(legacyIdentity.Name))
                {
                    Log.Warning("Identidade legada com campos inválidos em {Path}", LogSanitizer.SanitizePath(instanceFolder));
                    return null;
                }

                if (legacyIdentity.ContaId != contaId || legacyIdentity.AssinaturaId != assinaturaId)
                {
                    Log.Debug("Identidade legada ignorada: conta/assinatura não coincidem em {Path}", LogSanitizer.SanitizePath(instanceFolder));
                    return null;
                }

                if (!InstanceIdRegex.IsMatch(legacyIdentity.InstanceId))
                {
                    Log.Warning("Identidade legada com instanceId inválido em {Path}", LogSanitizer.SanitizePath(instanceFolder));
                    return null;
                }

                // The legacy file is not deleted. Later calls load the protected identity first,
                // and the ownership-file check above blocks a second migration.
                await _ownershipService.SaveProtectedIdentityAsync(instanceFolder, legacyIdentity, accessKey, ct);
                Log.Information("Identidade legada migrada para ownership em {Path}", LogSanitizer.SanitizePath(instanceFolder));
                return legacyIdentity;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Falha ao migrar identidade legada em {Path}", LogSanitizer.SanitizePath(instanceFolder));
                return null;
            }
        }

        /// <summary>
        /// Turns any exception from license validation into false, so authorization is denied.
        /// </summary>
        private async Task<bool> ValidateLicenseSafeAsync()
        {
            try
            {
                return await _accountService.ValidateLicenseAsync();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when the resolved folder is an immediate child of the instances root, compared
        /// case-insensitively. Example: C:\Bellalio\Instancias\abc passes, but
        /// C:\Bellalio\Instancias\abc\sub fails the parent check. C:\Bellalio\InstanciasX\abc fails
        /// the prefix check, because a separator is required right after the root.
        /// </summary>
        private static bool IsPathSafe(string instanceFolder)
        {
            try
            {
                var sendersRoot = "C:\\Bellalio\\Instancias";

                // GetFullPath resolves '..' segments before the comparison, so
                // C:\Bellalio\Instancias\..\x ends up outside the root and fails. Trailing
                // separators are trimmed so the parent comparison is exact, and a path that cannot
                // be resolved throws into the catch and returns false.
                var fullInstanceFolder = System.IO.Path.GetFullPath(instanceFolder).TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar);
                var fullSendersRoot = System.IO.Path.GetFullPath(sendersRoot).TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar);

                return fullInstanceFolder.StartsWith(fullSendersRoot + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(System.IO.Path.GetDirectoryName(fullInstanceFolder), fullSendersRoot, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The pattern is anchored at both ends and allows exactly 32 lowercase hex characters, so
        /// uppercase hex is rejected.
        /// </summary>
        private static readonly Regex InstanceIdRegex = new Regex("^[a-f0-9]{32}$", RegexOptions.Compiled);
    }
}
