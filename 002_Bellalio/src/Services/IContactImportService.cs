/*
 * Imports or previews contacts from CSV against the existing contacts, plus synchronous phone
 * helpers that can also be called alone.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IContactImportService
{
    Task<ContactImportResult> ImportFromCsvAsync(string filePath, IEnumerable<Contact> existingContacts, CancellationToken ct = default);
    Task<ContactImportResult> PreviewCsvAsync(string filePath, IEnumerable<Contact> existingContacts, CancellationToken ct = default);
    string NormalizePhone(string phone);
    bool IsValidPhone(string phone);
    /// <summary>
    /// Pass the output of NormalizePhone as normalizedPhone. excludeId is nullable and may be
    /// passed as null.
    /// </summary>
    bool IsDuplicate(string normalizedPhone, string? excludeId, IEnumerable<Contact> existingContacts);
}
