using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bellalio.Services;

/// <summary>
/// Generates an access_key envelope: a random 32-byte key encrypted with
/// AES-256-GCM under a PBKDF2-SHA256 derived key, fields base64 in JSON.
/// </summary>
internal static class AccessKeyEnvelopeGenerator
{
    internal static string Generate()
    {
        var plain = RandomNumberGenerator.GetBytes(32);
        var salt = RandomNumberGenerator.GetBytes(16);
        // A 12-byte nonce and a 16-byte salt are drawn fresh on every call.
        var iv = RandomNumberGenerator.GetBytes(12);
        var pepper = Encoding.UTF8.GetBytes("<KEY_DERIVATION_PASSWORD>");
        // The iteration count must equal the iterations field written below. A 32-byte output selects
        // AES-256.
        var key = Rfc2898DeriveBytes.Pbkdf2(pepper, salt, 600000, HashAlgorithmName.SHA256, 32);
        var ciphertext = new byte[plain.Length];
        var tag = new byte[16];
        // The tag size of 16 must match the tag buffer length. GCM ciphertext has the same length
        // as the plaintext, 32 bytes.
        using (var gcm = new AesGcm(key, 16))
        {
            gcm.Encrypt(iv, plain, ciphertext, tag);
        }

        // The property names become the JSON keys read by InstanceAccessKeyService, so renaming
        // any of them changes the envelope format.
        var envelopeObj = new
        {
            version = 1,
            algorithm = "PBKDF2-SHA256-AES-256-GCM",
            iterations = 600000,
            salt = Convert.ToBase64String(salt),
            nonce = Convert.ToBase64String(iv),
            ciphertext = Convert.ToBase64String(ciphertext),
            tag = Convert.ToBase64String(tag),
        };
        return JsonSerializer.Serialize(envelopeObj);
    }
}
