/*
 * Writes contacts to a CSV file under a fixed header whose column names ParseHeader in the import
 * service also recognizes. The whole text is built in memory and written in one call, so a
 * cancellation inside the loop leaves the file untouched; errors are logged and rethrown.
 */
using System.IO;
using System.Text;

using Bellalio.Models;

namespace Bellalio.Services;

public class ContactExportService : IContactExportService
{
    private readonly IActionLogService _actionLog;

    public ContactExportService(IActionLogService? actionLogService = null)
    {
        _actionLog = actionLogService ?? new ActionLogService();
    }

    public async Task ExportToCsvAsync(string filePath, IEnumerable<Contact> contacts, CancellationToken ct = default)
    {
        using var timer = _actionLog.BeginAction("ExportToCsv", "ContactExportService");
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("NomeContato,Fone,Grupo,Lista,Parm1,Parm2,Parm3,Parm4,Parm5");
            foreach (var contact in contacts)
            {
                // Checked once per contact, before any file output happens.
                ct.ThrowIfCancellationRequested();
                sb.AppendLine(string.Join(",",
                    EscapeCsv(contact.Name),
                    EscapeCsv(contact.Phone),
                    EscapeCsv(contact.Group ?? string.Empty),
                    EscapeCsv(contact.List ?? string.Empty),
                    EscapeCsv(contact.Parm1 ?? string.Empty),
                    EscapeCsv(contact.Parm2 ?? string.Empty),
                    EscapeCsv(contact.Parm3 ?? string.Empty),
                    EscapeCsv(contact.Parm4 ?? string.Empty),
                    EscapeCsv(contact.Parm5 ?? string.Empty)));
            }
            await File.WriteAllTextAsync(filePath, sb.ToString(), ct);
            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Serilog.Log.Error(ex, "Erro ao exportar contatos");
            throw;
        }
    }

    /// <summary>
    /// Every value is wrapped in quotes, and a blank one becomes an empty pair. Inner quotes are
    /// doubled, so a"b becomes "a""b" while plain Ana becomes "Ana".
    /// </summary>
    private static string EscapeCsv(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return "\"\"";

        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            return $"\"{value.Replace("\"", "\"\"")}\"";

        return $"\"{value}\"";
    }
}
