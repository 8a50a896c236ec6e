/*
 * Writes a sequence of contacts to the CSV file at filePath.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IContactExportService
{
    Task ExportToCsvAsync(string filePath, IEnumerable<Contact> contacts, CancellationToken ct = default);
}
