using System;
using System.Text.RegularExpressions;
using Bellalio.Models;

namespace Bellalio.Helpers;

/// <summary>
/// Substitui variáveis da mensagem da campanha com os dados da linha atual
/// das colunas adicionais da planilha de contatos.
/// </summary>
public static class CampaignMessageSubstituter
{
    /// <summary>
    /// Matches only {{...}} with no braces inside, so nested or single braces are never replaced.
    /// </summary>
    private static readonly Regex VariablePattern = new(@"\{\{([^{}]+)\}\}", RegexOptions.Compiled);

    /// <summary>
    /// Substitui as variáveis conhecidas pelos campos do contato; variáveis
    /// desconhecidas permanecem no texto como estão.
    /// </summary>
    /// <param name="template">Texto da mensagem. Pode conter `{{Nome contato}}`, `{{Fone}}` e `{{ParmN}}`.</param>
    /// <param name="contact">Contato da linha atual da campanha. Pode ser `null` (retorna o texto original).</param>
    /// <returns>Texto com variáveis substituídas. Campos vazios resultam em texto vazio. `String.Empty` se `template` for nulo.</returns>
    public static string Substitute(string? template, Contact? contact)
    {
        // A whitespace-only template comes back unchanged. A null template becomes an empty
        // string.
        if (string.IsNullOrWhiteSpace(template) || contact == null)
        {
            return template ?? string.Empty;
        }

        return VariablePattern.Replace(template, match =>
        {
            // Keys are trimmed and lower-cased, so "{{ FONE }}" and "{{Fone}}" both fill in the
            // phone.
            var key = match.Groups[1].Value.Trim().ToLowerInvariant();
            // Null fields become empty text. An unknown key returns match.Value, leaving the
            // placeholder in the message.
            return key switch
            {
                "nome contato" => contact.Name ?? string.Empty,
                "fone" => contact.Phone ?? string.Empty,
                "parm1" => contact.Parm1 ?? string.Empty,
                "parm2" => contact.Parm2 ?? string.Empty,
                "parm3" => contact.Parm3 ?? string.Empty,
                "parm4" => contact.Parm4 ?? string.Empty,
                "parm5" => contact.Parm5 ?? string.Empty,
                _ => match.Value
            };
        });
    }
}
