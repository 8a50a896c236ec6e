using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bellalio.Helpers;

/// <summary>
/// Helper para validação e normalização de campos de contato durante a importação e edição.
/// </summary>
public static class ContactFieldValidator
{
    public const int GroupNameMaxLength = 15;
    public const int ListNameMaxLength = 15;
    public const int ContactNameMaxLength = 100;
    /// <summary>
    /// Also the upper bound in IsValidPhone, which accepts 10 to 13 digits.
    /// </summary>
    public const int PhoneMaxLength = 13;
    public const int ParmMaxLength = 45;

    /// <summary>
    /// ASCII letters only, so accented names fail. The trailing hyphen in the class is literal.
    /// </summary>
    private static readonly Regex GroupNamePattern = new(@"^[A-Za-z0-9 -]+$", RegexOptions.Compiled);
    private static readonly Regex ListNamePattern = new(@"^[A-Za-z0-9 -]+$", RegexOptions.Compiled);
    private static readonly Regex DigitsOnly = new(@"^\d+$", RegexOptions.Compiled);
    private static readonly Regex NonDigits = new(@"\D", RegexOptions.Compiled);
    /// <summary>
    /// Everything except Unicode letters, digits, whitespace, '&amp;', '.' and '-' is stripped.
    /// </summary>
    private static readonly Regex DisallowedNameChars = new(@"[^\p{L}\d\s&.\-]", RegexOptions.Compiled);

    /// <summary>
    /// Sanitiza nome de contato removendo caracteres proibidos e espaços extras
    /// </summary>
    public static string SanitizeContactName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        // For example, "  Ana (Loja)  Sul " becomes "Ana Loja Sul": parentheses are removed, the
        // ends trimmed and inner runs of spaces collapsed.
        var cleaned = DisallowedNameChars.Replace(value, string.Empty).Trim();
        return Regex.Replace(cleaned, @"\s+", " ");
    }

    /// <summary>
    /// Valida se o nome do contato é válido
    /// </summary>
    public static bool IsValidName(string? value)
    {
        var sanitized = SanitizeContactName(value);
        // Length is checked after sanitizing, so stripped characters don't count toward the 100
        // limit. A name made only of disallowed characters is invalid.
        return !string.IsNullOrWhiteSpace(sanitized) && sanitized.Length <= ContactNameMaxLength;
    }

    /// <summary>
    /// Verifica se o nome do grupo respeita o padrão: letras, dígitos, espaços e hífen,
    /// com ao menos uma letra ou dígito
    /// </summary>
    public static bool IsValidGroupName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        // The letter-or-digit check rejects names made only of spaces and hyphens, such as "- -".
        return GroupNamePattern.IsMatch(normalized) && normalized.Any(char.IsLetterOrDigit);
    }

    /// <summary>
    /// Verifica se o nome da lista respeita o padrão: letras, dígitos, espaços e hífen,
    /// com ao menos uma letra ou dígito
    /// </summary>
    public static bool IsValidListName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        return ListNamePattern.IsMatch(normalized) && normalized.Any(char.IsLetterOrDigit);
    }

    /// <summary>
    /// Normaliza um nome de contato removendo espaços extras e convertendo para maiúsculas,
    /// usado internamente para comparação e deduplicação.
    /// </summary>
    public static string NormalizeName(string value)
    {
        // value must not be null. Two names differing only in spacing or case normalize alike.
        return Regex.Replace(value.Trim(), @"\s+", " ").ToUpperInvariant();
    }

    /// <summary>
    /// Verifica se o telefone tem entre 10 e 13 dígitos após remoção de
    /// caracteres não numéricos.
    /// </summary>
    public static bool IsValidPhone(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var normalized = NormalizePhone(value);
        // For example, "+55 (11) 98765-4321" leaves 13 digits and is valid. Ten digits is the
        // minimum.
        return normalized.Length is >= 10 and <= PhoneMaxLength;
    }

    /// <summary>
    /// Remove todos os caracteres não-numéricos do telefone
    /// </summary>
    public static string NormalizePhone(string value)
    {
        // Keeps only digits, so a leading '+' is lost.
        return NonDigits.Replace(value, string.Empty);
    }

    /// <summary>
    /// Valida se o campo de parâmetro está vazio ou tem até 45 caracteres.
    /// </summary>
    public static bool IsValidParm(string? value)
    {
        // Length is measured after trimming. Empty and whitespace-only values are valid.
        return string.IsNullOrWhiteSpace(value) || value.Trim().Length <= ParmMaxLength;
    }
}
