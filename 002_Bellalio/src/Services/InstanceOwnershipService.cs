/*
 * Stores an instance's identity as an encrypted file and reads it back. Saving serializes the
 * identity to camelCase JSON, encrypts it with AES-GCM under the caller's key and a fresh random
 * nonce, and writes a versioned envelope of base64 nonce, ciphertext and tag. Loading reverses
 * those steps with the same key, then runs ValidateIdentityFields on the result. Save rethrows
 * every failure. Load returns null for a missing file, a malformed envelope, a wrong key or
 * tampered data, invalid fields, or any other error, and rethrows only cancellation.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bellalio.Services;

public class InstanceOwnershipService : IInstanceOwnershipService
{
    private readonly IActionLogService _actionLog;
    /// <summary>
    /// 12 bytes is the standard AES-GCM nonce length and 16 bytes is the full-length tag, and the
    /// same tag size is passed to AesGcm on save and load.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// Both the envelope and the decrypted identity must carry version 1. A file with any other
    /// version in either place loads as null.
    /// </summary>
    private const int CurrentVersion = 1;

    public InstanceOwnershipService(IActionLogService? actionLogService = null)
    {
        _actionLog = actionLogService ?? new ActionLogService();
    }
    /// <summary>
    /// Both the envelope and the identity are written and read with these options, so property
    /// names such as "ciphertext" match between save and load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Keeps the three binary AES-GCM outputs as base64 strings so the envelope can be stored as
    /// plain JSON.
    /// </summary>
    private sealed class ProtectedIdentityEnvelope
    {
        public int Version { get; set; }
        public string Nonce { get; set; } = string.Empty;
        public string Ciphertext { get; set; } = string.Empty;
        public string Tag { get; set; } = string.Empty;
    }

    /// <summary>
    /// Returns false instead of throwing. For example, port 0 or 70000, a non-positive ContaId or
    /// AssinaturaId, or a CreatedAtUtc left at its default value each make the identity invalid.
    /// </summary>
    public bool ValidateIdentityFields(Models.InstanceIdentity identity)
    {
        if (identity == null) return false;
        if (identity.Version != CurrentVersion) return false;
        if (string.IsNullOrWhiteSpace(identity.InstanceId)) return false;
        if (identity.ContaId <= 0) return false;
        if (identity.AssinaturaId <= 0) return false;
        if (identity.Port <= 0 || identity.Port > 65535) return false;
        if (identity.CreatedAtUtc == default) return false;
        if (string.IsNullOrWhiteSpace(identity.Name)) return false;
        return true;
    }

    public async System.Threading.Tasks.Task SaveProtectedIdentityAsync(string instanceFolder, Models.InstanceIdentity identity, byte[] accessKey, System.Threading.CancellationToken cancellationToken = default)
    {
        using var timer = _actionLog.BeginAction("SaveProtectedIdentityAsync", "InstanceOwnershipService", instanceFolder);
        try
        {
            var path = Helpers.RuntimePaths.GetOwnershipPath(instanceFolder);
            var json = JsonSerializer.Serialize(identity, JsonOptions);
            var plaintext = Encoding.UTF8.GetBytes(json);
            // A new random nonce on each save means the same identity saved twice gives different
            // ciphertext, and a nonce is never repeated under one key.
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            // GCM ciphertext has exactly the plaintext's length, and the authentication tag is
            // returned separately.
            var ciphertext = new byte[plaintext.Length];
            var tag = new byte[TagSize];
            // The AesGcm constructor throws unless the key is 16, 24 or 32 bytes long. That
            // exception reaches the catch below, which logs it and rethrows it.
            using var aes = new AesGcm(accessKey, TagSize);
            aes.Encrypt(nonce, plaintext, ciphertext, tag);
            var envelope = new ProtectedIdentityEnvelope
            {
                Version = CurrentVersion,
                Nonce = Convert.ToBase64String(nonce),
                Ciphertext = Convert.ToBase64String(ciphertext),
                Tag = Convert.ToBase64String(tag)
            };
            var envelopeJson = JsonSerializer.Serialize(envelope, JsonOptions);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The envelope goes to a .tmp file first and is then moved over the target, so the
            // final path holds either the old file or the complete new one, never a partly written
            // file.
            var tempPath = path + ".tmp";
            await File.WriteAllTextAsync(tempPath, envelopeJson, cancellationToken);
            File.Move(tempPath, path, overwrite: true);
            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Serilog.Log.Error(ex, "Erro ao salvar identidade protegida em {Path}", Helpers.LogSanitizer.SanitizePath(instanceFolder));
            throw;
        }
    }

    public async System.Threading.Tasks.Task<Models.InstanceIdentity?> LoadProtectedIdentityAsync(string instanceFolder, byte[] accessKey, System.Threading.CancellationToken cancellationToken = default)
    {
        using var timer = _actionLog.BeginAction("LoadProtectedIdentityAsync", "InstanceOwnershipService", instanceFolder);
        try
        {
            var path = Helpers.RuntimePaths.GetOwnershipPath(instanceFolder);
            // A missing file is not an error: the timer completes and the result is null.
            if (!File.Exists(path))
            {
                timer.Complete();
                return null;
            }
            var json = await File.ReadAllTextAsync(path, cancellationToken);
            var envelope = JsonSerializer.Deserialize<ProtectedIdentityEnvelope>(json, JsonOptions);
            // The envelope is checked before any base64 decoding. A null result, a wrong version
            // or an empty field gives null with a warning.
            if (envelope == null || envelope.Version != CurrentVersion || string.IsNullOrWhiteSpace(envelope.Nonce) || string.IsNullOrWhiteSpace(envelope.Ciphertext) || string.IsNullOrWhiteSpace(envelope.Tag))
            {
                Serilog.Log.Warning("Envelope de identidade inválido em {Path}", Helpers.LogSanitizer.SanitizePath(instanceFolder));
                timer.Complete();
                return null;
            }
            // Invalid base64 throws FormatException, which lands in the general catch and returns
            // null.
            var nonce = Convert.FromBase64String(envelope.Nonce);
            var ciphertext = Convert.FromBase64String(envelope.Ciphertext);
            var tag = Convert.FromBase64String(envelope.Tag);
            var plaintext = new byte[ciphertext.Length];
            using var aes = new AesGcm(accessKey, TagSize);
            // Decrypt throws a CryptographicException when the key differs from the one used to
            // save or when the nonce, ciphertext or tag has changed.
            aes.Decrypt(nonce, ciphertext, tag, plaintext);
            var identityJson = Encoding.UTF8.GetString(plaintext);
            var identity = JsonSerializer.Deserialize<Models.InstanceIdentity>(identityJson, JsonOptions);
            if (identity == null || !ValidateIdentityFields(identity))
            {
                Serilog.Log.Warning("Identidade descriptografada com campos inválidos em {Path}", Helpers.LogSanitizer.SanitizePath(instanceFolder));
                timer.Complete();
                return null;
            }
            timer.Complete();
            return identity;
        }
        catch (CryptographicException ex)
        {
            // A decryption failure is logged only as a warning and completes the timer. The caller
            // sees null, just as it would for a missing file.
            Serilog.Log.Warning(ex, "Falha ao descriptografar identidade em {Path}", Helpers.LogSanitizer.SanitizePath(instanceFolder));
            timer.Complete();
            return null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the only exception this method lets reach its caller.
            timer.Cancel();
            throw;
        }
        catch (Exception ex)
        {
            // Any other error marks the action as failed and still returns null, so the caller
            // cannot tell this case apart from a missing file.
            timer.Fail(ex);
            Serilog.Log.Error(ex, "Erro ao carregar identidade protegida de {Path}", Helpers.LogSanitizer.SanitizePath(instanceFolder));
            return null;
        }
    }
}
