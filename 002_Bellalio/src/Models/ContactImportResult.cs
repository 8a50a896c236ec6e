/*
 * Holds the outcome of validating and preparing a contact import: accepted and duplicate contacts,
 * per-row data with optional group, list and contact references, error messages, and counters for
 * planned creates and updates. The counters are plain settable values kept apart from the lists,
 * so whoever fills the result sets them.
 */
using System.Collections.Generic;

namespace Bellalio.Models;

/// <summary>
/// Resultado da validação e preparação da importação de contatos.
/// </summary>
public class ContactImportResult
{
    public List<Contact> ImportedContacts { get; set; } = new();
    public List<Contact> DuplicateContacts { get; set; } = new();
    public List<ContactImportRow> Rows { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public int TotalRecords { get; set; }
    public int ValidCount { get; set; }
    public int InvalidCount { get; set; }
    public int DuplicateCount { get; set; }
    public bool IsFatalError { get; set; }
    public int GroupsToCreate { get; set; }
    public int GroupsToUpdate { get; set; }
    public int ListsToCreate { get; set; }
    public int ListsToUpdate { get; set; }
    public int ContactsToInsert { get; set; }
    public int ContactsToUpdate { get; set; }

    /// <summary>
    /// Computed from ImportedContacts on every read, unlike the settable counters above.
    /// </summary>
    public int ImportedCount => ImportedContacts.Count;
    public bool HasErrors => Errors.Count > 0;

    /// <summary>
    /// Returns one message with IsFatalError set; counters stay zero and lists empty, so HasErrors
    /// is true and ImportedCount is 0.
    /// </summary>
    public static ContactImportResult Failure(string error) =>
        new() { Errors = new List<string> { error }, IsFatalError = true };
}

/// <summary>
/// Linha validada do arquivo de contatos preservando as referências extras quando presentes.
/// </summary>
public sealed class ContactImportRow
{
    public Contact Contact { get; init; }
    public int? GrupoId { get; init; }
    public int? ListaNomeId { get; init; }
    public int? ContatoId { get; init; }
    public string GroupName { get; init; } = string.Empty;
    public string ListName { get; init; } = string.Empty;
}
