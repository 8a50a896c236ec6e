using System;

namespace Bellalio.Models;

/// <summary>
/// Representa um código de verificação efêmero para validação de contato.
/// </summary>
public class VerificationCode
{
    /// <summary>
    /// Código numérico de verificação.
    /// </summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Data/hora de criação do código.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Data/hora de expiração do código.
    /// </summary>
    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// Indica se o código já foi utilizado em uma verificação bem-sucedida.
    /// </summary>
    public bool IsUsed { get; set; }

    /// <summary>
    /// Número de tentativas de uso do código.
    /// </summary>
    public int Attempts { get; set; }

    /// <summary>
    /// Valida se o código informado corresponde ao armazenado e não expirou.
    /// </summary>
    public bool IsValid(string input)
    {
        // A used code is rejected before expiry or content is checked. Attempts is not counted
        // here.
        if (IsUsed) return false;
        // Compared with UtcNow, so ExpiresAt must be in UTC. An unset ExpiresAt is
        // DateTime.MinValue, so the code is always expired.
        if (DateTime.UtcNow > ExpiresAt) return false;
        // Exact ordinal match with no trimming. A null input never matches.
        return string.Equals(Code, input, StringComparison.Ordinal);
    }
}
