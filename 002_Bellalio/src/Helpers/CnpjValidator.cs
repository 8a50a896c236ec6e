using System;
using System.Linq;

namespace Bellalio.Helpers;

/// <summary>
/// Valida CNPJs brasileiros no formato tradicional e alfanumérico da Receita Federal.
/// </summary>
public static class CnpjValidator
{
    /// <summary>
    /// Weights for the first check digit, applied to the first 12 characters.
    /// </summary>
    private static readonly int[] Multiplier1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
    /// <summary>
    /// Weights for the second check digit, applied to the first 13 characters, including the first
    /// check digit.
    /// </summary>
    private static readonly int[] Multiplier2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };

    /// <summary>
    /// Verifica se o CNPJ informado é válido, aceitando tanto o formato tradicional
    /// (apenas dígitos) quanto o alfanumérico.
    /// </summary>
    /// <param name="cnpj">CNPJ informado pelo usuário. Pode ser nulo ou vazio.</param>
    /// <returns>`true` se o CNPJ passa nas validações de tamanho e dígitos verificadores; `false` caso contrário.</returns>
    public static bool IsValid(string cnpj)
    {
        if (string.IsNullOrWhiteSpace(cnpj))
        {
            return false;
        }

        var normalized = Normalize(cnpj);
        // Null means an unsupported character. Exactly 14 characters must remain once separators
        // are removed.
        if (normalized == null || normalized.Length != 14)
        {
            return false;
        }

        // Rejeita CNPJs numéricos com todos os dígitos iguais (ex: "00000000000000",
        // "11111111111111").
        if (normalized.All(char.IsDigit) && new string(normalized[0], 14) == normalized)
        {
            return false;
        }

        var values = new int[14];
        for (var i = 0; i < 14; i++)
        {
            // Letters count as 17 and up ('A' = 17, 'Z' = 42). A letter in either check position
            // can never equal a 0–9 digit, so it always fails.
            values[i] = CharToValue(normalized[i]);
        }

        var remainder1 = ComputeRemainder(values.AsSpan(0, 12), Multiplier1);
        // A remainder of 0 or 1 gives digit 0, otherwise 11 − remainder. For example, remainder 3
        // gives 8.
        var digit1 = remainder1 < 2 ? 0 : 11 - remainder1;

        if (values[12] != digit1)
        {
            return false;
        }

        // The second sum is computed only after the first digit matches, since it includes
        // values[12].
        var remainder2 = ComputeRemainder(values.AsSpan(0, 13), Multiplier2);
        var digit2 = remainder2 < 2 ? 0 : 11 - remainder2;

        if (values[13] != digit2)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Remove separadores (espaços, pontos, hífens, barras) do CNPJ e converte
    /// para maiúsculo, retornando `null` se contiver caracteres não suportados.
    /// </summary>
    /// <param name="cnpj">CNPJ com ou sem formatação.</param>
    /// <returns>CNPJ apenas com dígitos e caracteres alfanuméricos maiúsculos, ou `null` se houver caracteres inválidos.</returns>
    public static string? Normalize(string cnpj)
    {
        // The output is never longer than the input, so the buffer is sized to it.
        var buffer = new char[cnpj.Length];
        var count = 0;

        foreach (var c in cnpj)
        {
            if (c >= '0' && c <= '9')
            {
                buffer[count++] = c;
            }
            else if (c >= 'A' && c <= 'Z')
            {
                buffer[count++] = c;
            }
            else if (c >= 'a' && c <= 'z')
            {
                buffer[count++] = char.ToUpperInvariant(c);
            }
            else if (c != ' ' && c != '-' && c != '.' && c != '/')
            {
                // Any other character, such as '_' or an accented letter, rejects the whole input
                // rather than being dropped.
                return null;
            }
        }

        return new string(buffer, 0, count);
    }

    private static int CharToValue(char c)
    {
        if (c >= '0' && c <= '9')
        {
            return c - '0';
        }

        if (c >= 'A' && c <= 'Z')
        {
            return c - 'A' + 17;
        }

        // Normalized input never reaches this.
        return 0;
    }

    private static int ComputeRemainder(ReadOnlySpan<int> values, int[] multipliers)
    {
        var sum = 0;
        for (var i = 0; i < multipliers.Length; i++)
        {
            sum += values[i] * multipliers[i];
        }

        return sum % 11;
    }
}
