using System.Text.RegularExpressions;

namespace Bellalio.Helpers;

/// <summary>
/// Utilitário centralizado para sanitização de dados sensíveis em logs.
/// Mascara tokens, segredos e outros dados sensíveis antes de logar.
/// </summary>
public static partial class LogSanitizer
{
    /// <summary>
    /// Shared mask for every fully hidden value; the body sanitizer writes it inside quotes.
    /// </summary>
    private const string Mask = "***";
    
    // Regex para identificar padrões sensíveis em JSON
    [GeneratedRegex(
        "\"(token|authToken|authorization|access_token|refresh_token|bearer)\"\\s*:\\s*\"([^\"]+)\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, "pt-BR")]
    private static partial Regex TokenInJsonRegex();
    
    [GeneratedRegex(
        "\"(secret|client_secret|api_secret|session_key|private_key)\"\\s*:\\s*\"([^\"]+)\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, "pt-BR")]
    private static partial Regex SecretInJsonRegex();
    
    [GeneratedRegex(
        "\"(password|senha|pwd|passwd)\"\\s*:\\s*\"([^\"]+)\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, "pt-BR")]
    private static partial Regex PasswordInJsonRegex();
    
    [GeneratedRegex(
        "\"(cookie|session|set_cookie)\"\\s*:\\s*\"([^\"]+)\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, "pt-BR")]
    private static partial Regex CookieInJsonRegex();

    /// <summary>
    /// Matches any non-digit, so replacing with empty leaves only the digits.
    /// </summary>
    [GeneratedRegex("\\D")]
    private static partial Regex DigitsRegex();
    
    /// <summary>
    /// Mascara um token mostrando apenas os primeiros 4 e últimos 4 caracteres.
    /// </summary>
    public static string SanitizeToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Eight characters or fewer are fully masked, since four at each end would expose the
        // whole value. A 20-character token shows its first four, "..." and its last four.
        if (value.Length <= 8) return Mask;
        return value[..4] + "..." + value[^4..];
    }
    
    /// <summary>
    /// Oculta completamente um segredo.
    /// </summary>
    public static string SanitizeSecret(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return Mask;
    }
    
    /// <summary>
    /// Oculta uma senha completamente.
    /// </summary>
    public static string SanitizePassword(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return Mask;
    }
    
    /// <summary>
    /// Mascara um número de telefone mantendo apenas início e fim.
    /// </summary>
    public static string SanitizePhone(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        
        var digitsOnly = DigitsRegex().Replace(value, "");
        // Works on digits only: "+55 (11) 98765-4321" becomes "55...21". Four digits or fewer are
        // fully masked.
        if (digitsOnly.Length <= 4) return Mask;
        
        return digitsOnly[..2] + "..." + digitsOnly[^2..];
    }
    
    /// <summary>
    /// Mascara o conteúdo de uma mensagem, mostrando apenas o início.
    /// </summary>
    public static string SanitizeMessageContent(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Up to 20 characters the whole text is hidden; longer text shows the first ten plus the
        // total length, e.g. "Hello ther... (42 chars)".
        if (value.Length <= 20) return Mask;
        
        return $"{value[..10]}... ({value.Length} chars)";
    }
    
    /// <summary>
    /// Mascara um caminho de arquivo, mostrando apenas o nome e parte do caminho.
    /// </summary>
    public static string SanitizePath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        
        // Every directory is dropped; only the file name is kept, after ".../".
        var fileName = Path.GetFileName(value);
        return ".../" + fileName;
    }
    
    /// <summary>
    /// Sanitiza um body (JSON/texto) para logging, mascarando campos sensíveis.
    /// Preserva estrutura mas oculta valores de tokens, senhas, etc.
    /// </summary>
    public static string SanitizeBodyForLog(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return string.Empty;
        
        // Each pass rewrites a match as "key":"***" with no spaces around the colon and keeps the
        // key's case. Only non-empty string values in double quotes match, so numbers or objects
        // under these keys are left unmasked.
        var sanitized = body;
        
        // Sanitizar tokens
        sanitized = TokenInJsonRegex().Replace(sanitized, m => 
            $"\"{m.Groups[1].Value}\":\"{Mask}\"");
        
        // Sanitizar segredos
        sanitized = SecretInJsonRegex().Replace(sanitized, m => 
            $"\"{m.Groups[1].Value}\":\"{Mask}\"");
        
        // Sanitizar senhas
        sanitized = PasswordInJsonRegex().Replace(sanitized, m => 
            $"\"{m.Groups[1].Value}\":\"{Mask}\"");
        
        // Sanitizar cookies
        sanitized = CookieInJsonRegex().Replace(sanitized, m => 
            $"\"{m.Groups[1].Value}\":\"{Mask}\"");
        
        // Limitar tamanho para evitar logs gigantes
        sanitized = sanitized.Replace("\r", " ").Replace("\n", " ");
        
        // Line breaks were turned into spaces above, so the result is one line of at most 300
        // characters.
        return sanitized.Length <= 300 ? sanitized : sanitized[..300];
    }
}
