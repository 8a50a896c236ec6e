/*
 * Keeps a per-machine identity in a JSON file under a fixed folder, and creates and saves one when
 * none can be read. GetOrCreateIdentityAsync asks ReadIdentityAsync for the stored pair.
 * ReadIdentityAsync turns every failure into null, and a null makes the caller build a new
 * identity from a fresh GUID and the machine name, then persist it through WriteIdentityAsync.
 * Each value is encrypted on its own with Windows DPAPI in current-user scope and stored as
 * Base64, so the file can be decrypted only under the Windows user that wrote it.
 */
using System.Security.Cryptography;
using System.Text.Json;

using Bellalio.Models;

namespace Bellalio.Services;

public class ComputerIdentityService : IComputerIdentityService
{
    private const string BasePath = "C:\\Bellalio";

    private readonly IActionLogService _actionLog;

    /// <summary>
    /// With no logger injected a fresh ActionLogService is created, so the field is never null.
    /// </summary>
    public ComputerIdentityService(IActionLogService? actionLogService = null)
    {
        _actionLog = actionLogService ?? new ActionLogService();
    }

    private static string GetIdentityPath()
    {
        return Path.Combine(BasePath, "computer-identity.json");
    }

    public async Task<ComputerIdentity> GetOrCreateIdentityAsync(CancellationToken cancellationToken = default)
    {
        using var timer = _actionLog.BeginAction(
            "GetOrCreateComputerIdentity",
            "ComputerIdentityService");

        try
        {
            var path = GetIdentityPath();
            // A missing, unreadable or blank-valued file all come back as null here, so any of
            // them leads to a new identity that overwrites the file on disk.
            var existing = await ReadIdentityAsync(path, cancellationToken);
            if (existing is null)
            {
                existing = new ComputerIdentity
                {
                    CodeId = Guid.NewGuid().ToString(),
                    PassId = Environment.MachineName
                };
                await WriteIdentityAsync(path, existing, cancellationToken);
            }

            timer.Complete();
            return existing;
        }
        catch (OperationCanceledException)
        {
            timer.Cancel();
            throw;
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            throw;
        }
    }

    /// <summary>
    /// Returns null instead of throwing. A missing file or a JSON null returns at once, and any
    /// exception from reading, Base64 decoding or DPAPI unprotect is logged as a warning first.
    /// </summary>
    private static async Task<ComputerIdentity?> ReadIdentityAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
            return null;

        try
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken);
            var persisted = JsonSerializer.Deserialize<PersistedComputerIdentity>(json, JsonOptions);
            if (persisted is null)
                return null;

            var codeId = DecryptValue(persisted.CodeId);
            var passId = DecryptValue(persisted.PassId);

            // If either value is blank after decryption, the whole identity counts as missing.
            if (string.IsNullOrWhiteSpace(codeId) || string.IsNullOrWhiteSpace(passId))
                return null;

            return new ComputerIdentity { CodeId = codeId, PassId = passId };
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Falha ao ler ou descriptografar identidade do computador de {Path}", path);
            return null;
        }
    }

    private static async Task WriteIdentityAsync(string path, ComputerIdentity identity, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(BasePath);
        var persisted = new PersistedComputerIdentity
        {
            CodeId = EncryptValue(identity.CodeId),
            PassId = EncryptValue(identity.PassId)
        };
        var json = JsonSerializer.Serialize(persisted, JsonOptions);
        await File.WriteAllTextAsync(path, json, cancellationToken);
    }

    private static string EncryptValue(string plainText)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(plainText);
        // No extra entropy is passed, so only the scope ties the ciphertext to the current user.
        var protectedData = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedData);
    }

    private static string DecryptValue(string encryptedBase64)
    {
        var protectedData = Convert.FromBase64String(encryptedBase64);
        var bytes = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Holds the Base64 ciphertext of each value, not the plain text; with the camelCase options
    /// the keys are codeId and passId.
    /// </summary>
    private sealed class PersistedComputerIdentity
    {
        public string CodeId { get; set; } = string.Empty;
        public string PassId { get; set; } = string.Empty;
    }
}
