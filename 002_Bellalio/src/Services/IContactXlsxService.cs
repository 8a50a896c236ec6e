using Bellalio.Models;

namespace Bellalio.Services;

/// <summary>
/// Importacao de contatos via planilha XLSX (single source of truth).
/// </summary>
public interface IContactXlsxService
{
    /// <summary>
    /// Importa planilha e retorna resultado para preview.
    /// parmNLabel: rotulo especifico para Parm N (vem da tabela parametros.nome_parametro_N); null = usa o rotulo do XLSX.
    /// </summary>
    Task<ContactImportResult> PreviewAsync(
        string filePath,
        IEnumerable<ContactGroup> existingGroups,
        IEnumerable<ContactList> existingLists,
        IEnumerable<Contact> existingContacts,
        string? parm1Label = null,
        string? parm2Label = null,
        string? parm3Label = null,
        string? parm4Label = null,
        string? parm5Label = null,
        CancellationToken ct = default);

    /// <summary>
    /// Exporta contatos para XLSX.
    /// parmNLabel: rotulo especifico para Parm N (vem da tabela parametros.nome_parametro_N); null = usa o rotulo do XLSX.
    /// </summary>
    Task ExportAsync(
        string filePath,
        IEnumerable<ContactGroup> groups,
        IEnumerable<ContactList> lists,
        IEnumerable<Contact> contacts,
        string? parm1Label = null,
        string? parm2Label = null,
        string? parm3Label = null,
        string? parm4Label = null,
        string? parm5Label = null,
        CancellationToken ct = default);

    /// <summary>Normaliza telefone para apenas digitos.</summary>
    string NormalizePhone(string phone);

    /// <summary>Valida se telefone tem 10-11 digitos.</summary>
    bool IsValidPhone(string phone);
}
