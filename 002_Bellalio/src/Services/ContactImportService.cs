/*
 * Parses a CSV file into new Contact objects and reports how many rows were valid, invalid or
 * duplicated, with a message for each rejected line. ImportFromCsvAsync first checks the path,
 * existence, the .csv extension and the 10 MB limit, then reads all lines. If DetectHeader accepts
 * the first line, columns are mapped through ParseHeader; otherwise fixed positions apply. Each
 * row is split by ParseCsvLine, its phone is reduced to digits and then checked for length and
 * against both the given contacts and earlier rows. Accepted rows become Unverified contacts, and
 * nothing is stored here.
 */
using System.IO;
using System.Text.RegularExpressions;

using Bellalio.Models;

namespace Bellalio.Services;

public class ContactImportService : IContactImportService
{
    private readonly IActionLogService _actionLog;
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes; the check is greater-than, so a file of exactly that
    /// size is accepted.
    /// </summary>
    private const long MaxFileSizeBytes = 10 * 1024 * 1024; // 10 MB

    public ContactImportService(IActionLogService? actionLogService = null)
    {
        _actionLog = actionLogService ?? new ActionLogService();
    }

    /// <summary>
    /// Compared case-insensitively, so data.CSV passes; a path with no extension yields an empty
    /// string and fails.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".csv"
    };

    public async Task<ContactImportResult> ImportFromCsvAsync(string filePath, IEnumerable<Contact> existingContacts, CancellationToken ct = default)
    {
        using var timer = _actionLog.BeginAction("ImportFromCsvAsync", "ContactImportService");

        // These checks return Failure results before the try block, without calling Complete or
        // Fail on the timer.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return ContactImportResult.Failure("Caminho do arquivo não informado.");
        }

        if (!File.Exists(filePath))
        {
            return ContactImportResult.Failure("Arquivo não encontrado.");
        }

        var ext = Path.GetExtension(filePath);
        if (!AllowedExtensions.Contains(ext))
        {
            return ContactImportResult.Failure("Formato de arquivo não suportado. Utilize arquivos CSV.");
        }

        var fileInfo = new FileInfo(filePath);
        if (fileInfo.Length > MaxFileSizeBytes)
        {
            return ContactImportResult.Failure("O arquivo é muito grande. O tamanho máximo permitido é 10 MB.");
        }

        try
        {
            // Each physical line is one record; a zero-byte file gives zero lines.
            var lines = await File.ReadAllLinesAsync(filePath, ct);
            if (lines.Length == 0)
            {
                return ContactImportResult.Failure("Arquivo vazio.");
            }

            // Existing phones are normalized the same way as imported ones, so (11) 98765-4321 on
            // file matches 11987654321 in the CSV.
            var existingPhones = new HashSet<string>(
                existingContacts.Select(c => NormalizePhone(c.Phone)),
                StringComparer.OrdinalIgnoreCase);

            var validContacts = new List<Contact>();
            var invalidCount = 0;
            var duplicateCount = 0;
            var errors = new List<string>();

            // Tracks phones accepted earlier in this file, so the first row with a number wins and
            // later rows with it count as duplicates.
            var sessionPhones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var startLine = 0;
            int[]? headerMap = null;

            // The first line is treated as a header whenever it contains one of DetectHeader's
            // words anywhere, and it is then never imported as a contact.
            if (lines.Length > 0 && DetectHeader(lines[0]))
            {
                headerMap = ParseHeader(lines[0]);
                startLine = 1;
            }

            for (var i = startLine; i < lines.Length; i++)
            {
                ct.ThrowIfCancellationRequested();

                // Blank lines are skipped without being counted, so they don't affect
                // TotalRecords.
                var line = lines[i].Trim();
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // A row like Ana with no comma gives one field and is rejected as invalid.
                var fields = ParseCsvLine(line);
                if (fields.Length < 2)
                {
                    invalidCount++;
                    errors.Add($"Linha {i + 1}: formato inválido (esperado: nome,telefone).");
                    continue;
                }

                // Name and phone come from the header's columns when it names them, otherwise from
                // the first two columns.
                var nameIdx = headerMap != null && headerMap[0] >= 0 ? headerMap[0] : 0;
                var phoneIdx = headerMap != null && headerMap[1] >= 0 ? headerMap[1] : 1;
                // An index beyond the row's fields gives an empty string, which then fails the
                // name or phone check below.
                var name = nameIdx < fields.Length ? fields[nameIdx].Trim().Trim('"') : string.Empty;
                var phone = NormalizePhone(phoneIdx < fields.Length ? fields[phoneIdx].Trim().Trim('"') : string.Empty);

                // Checks run in the order name, phone, duplicate, and a row is rejected at the
                // first one that fails, with one message added.
                if (string.IsNullOrWhiteSpace(name))
                {
                    invalidCount++;
                    errors.Add($"Linha {i + 1}: nome vazio.");
                    continue;
                }

                if (!IsValidPhone(phone))
                {
                    invalidCount++;
                    errors.Add($"Linha {i + 1}: telefone inválido.");
                    continue;
                }

                if (existingPhones.Contains(phone) || sessionPhones.Contains(phone))
                {
                    duplicateCount++;
                    errors.Add($"Linha {i + 1}: contato duplicado.");
                    continue;
                }

                // Only rows that passed every check are recorded, so a rejected row doesn't block
                // a later valid row with the same number.
                sessionPhones.Add(phone);

                var contact = new Contact
                {
                    Name = name,
                    Phone = phone,
                    Status = ContactStatus.Unverified,
                    CreatedAt = DateTime.UtcNow
                };

                // Name and phone are already set; these calls only fill the optional fields.
                if (headerMap != null)
                {
                    MapFieldsByHeader(contact, fields, headerMap);
                }
                else
                {
                    MapFieldsByPosition(contact, fields);
                }

                validContacts.Add(contact);
            }

            // TotalRecords counts non-blank data rows. A header plus five rows with 3 valid, 1
            // invalid and 1 duplicate gives 5.
            var result = new ContactImportResult
            {
                ImportedContacts = validContacts,
                TotalRecords = validContacts.Count + invalidCount + duplicateCount,
                ValidCount = validContacts.Count,
                InvalidCount = invalidCount,
                DuplicateCount = duplicateCount,
                Errors = errors
            };

            timer.Complete();
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as is; it is not turned into a Failure result and is not
            // marked on the timer.
            throw;
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Serilog.Log.Error(ex, "Erro ao importar contatos de {Path}", Bellalio.Helpers.LogSanitizer.SanitizePath(filePath));
            return ContactImportResult.Failure("Erro ao ler o arquivo. Verifique se o formato está correto e tente novamente.");
        }
    }

    public async Task<ContactImportResult> PreviewCsvAsync(string filePath, IEnumerable<Contact> existingContacts, CancellationToken ct = default)
    {
        // Runs exactly the same import, so the preview gets the full result; nothing is stored
        // either way.
        return await ImportFromCsvAsync(filePath, existingContacts, ct);
    }

    public string NormalizePhone(string phone)
    {
        // Removes every non-digit, so +55 (11) 98765-4321 becomes 5511987654321; null or
        // whitespace gives an empty string.
        if (string.IsNullOrWhiteSpace(phone))
            return string.Empty;

        return Regex.Replace(phone, @"\D", "");
    }

    public bool IsValidPhone(string phone)
    {
        // Accepts 10 to 15 digits inclusive after normalizing: 11987654321 (11 digits) passes and
        // 12345 fails.
        var normalized = NormalizePhone(phone);
        return normalized.Length >= 10 && normalized.Length <= 15;
    }

    public bool IsDuplicate(string normalizedPhone, string? excludeId, IEnumerable<Contact> existingContacts)
    {
        // The phone argument is compared as given, so callers pass it already normalized. The
        // contact whose Id equals excludeId is skipped, which keeps an edited contact from
        // clashing with itself.
        return existingContacts.Any(c =>
            c.Id != excludeId &&
            NormalizePhone(c.Phone) == normalizedPhone);
    }

    // CSV Format Evolution Helpers

    private static bool DetectHeader(string line)
    {
        // Lowercases the line and looks for substrings, so NomeContato matches through nome.
        var normalized = line.ToLowerInvariant();
        return normalized.Contains("nome") ||
               normalized.Contains("name") ||
               normalized.Contains("telefone") ||
               normalized.Contains("phone") ||
               normalized.Contains("celular");
    }

    private static int[] ParseHeader(string line)
    {
        var headers = ParseCsvLine(line)
            .Select(h => h.Trim().Trim('"').ToLowerInvariant())
            .ToArray();

        // Slots are 0 name, 1 phone, 2 group, 3 list, 4–8 Parm1–Parm5 and 9 notes, with -1 marking
        // an absent column. Unknown headers are ignored and a repeated one keeps its last index.
        // For example, Fone,NomeContato gives map[0]=1 and map[1]=0.
        var map = new int[10];
        Array.Fill(map, -1);

        for (var i = 0; i < headers.Length; i++)
        {
            var h = headers[i];
            if (h == "nome" || h == "name" || h == "nomecontato") map[0] = i;
            else if (h == "telefone" || h == "phone" || h == "fone" || h == "celular") map[1] = i;
            else if (h == "grupo" || h == "group") map[2] = i;
            else if (h == "lista" || h == "list") map[3] = i;
            else if (h == "parm1" || h == "par1" || h == "parametro1") map[4] = i;
            else if (h == "parm2" || h == "par2" || h == "parametro2") map[5] = i;
            else if (h == "parm3" || h == "par3" || h == "parametro3") map[6] = i;
            else if (h == "parm4" || h == "par4" || h == "parametro4") map[7] = i;
            else if (h == "parm5" || h == "par5" || h == "parametro5") map[8] = i;
            else if (h == "obs" || h == "notes" || h == "observacao" || h == "observação" || h == "nota") map[9] = i;
        }

        return map;
    }

    private static void MapFieldsByHeader(Contact contact, string[] fields, int[] map)
    {
        // Each optional property is set only when its column is mapped, present in this row and
        // non-blank; otherwise it keeps its default.
        if (map[2] >= 0 && map[2] < fields.Length && !string.IsNullOrWhiteSpace(fields[map[2]]))
            contact.Group = fields[map[2]].Trim().Trim('"');

        if (map[3] >= 0 && map[3] < fields.Length && !string.IsNullOrWhiteSpace(fields[map[3]]))
            contact.List = fields[map[3]].Trim().Trim('"');

        if (map[4] >= 0 && map[4] < fields.Length && !string.IsNullOrWhiteSpace(fields[map[4]]))
            contact.Parm1 = fields[map[4]].Trim().Trim('"');

        if (map[5] >= 0 && map[5] < fields.Length && !string.IsNullOrWhiteSpace(fields[map[5]]))
            contact.Parm2 = fields[map[5]].Trim().Trim('"');

        if (map[6] >= 0 && map[6] < fields.Length && !string.IsNullOrWhiteSpace(fields[map[6]]))
            contact.Parm3 = fields[map[6]].Trim().Trim('"');

        if (map[7] >= 0 && map[7] < fields.Length && !string.IsNullOrWhiteSpace(fields[map[7]]))
            contact.Parm4 = fields[map[7]].Trim().Trim('"');

        if (map[8] >= 0 && map[8] < fields.Length && !string.IsNullOrWhiteSpace(fields[map[8]]))
            contact.Parm5 = fields[map[8]].Trim().Trim('"');

        if (map[9] >= 0 && map[9] < fields.Length && !string.IsNullOrWhiteSpace(fields[map[9]]))
            contact.Notes = fields[map[9]].Trim().Trim('"');
    }

    private static void MapFieldsByPosition(Contact contact, string[] fields)
    {
        // Without a header, column 2 is the group and column 3 the list.
        if (fields.Length > 2 && !string.IsNullOrWhiteSpace(fields[2]))
            contact.Group = fields[2].Trim().Trim('"');

        if (fields.Length > 3 && !string.IsNullOrWhiteSpace(fields[3]))
            contact.List = fields[3].Trim().Trim('"');

        // Exactly five columns means the fifth is notes, as in Ana,11987654321,G,L,obs. With six
        // or more, columns 4–8 are Parm1–Parm5 and column 9 is notes.
        if (fields.Length == 5)
        {
            if (!string.IsNullOrWhiteSpace(fields[4]))
                contact.Notes = fields[4].Trim().Trim('"');
        }
        else
        {
            if (fields.Length > 4 && !string.IsNullOrWhiteSpace(fields[4]))
                contact.Parm1 = fields[4].Trim().Trim('"');

            if (fields.Length > 5 && !string.IsNullOrWhiteSpace(fields[5]))
                contact.Parm2 = fields[5].Trim().Trim('"');

            if (fields.Length > 6 && !string.IsNullOrWhiteSpace(fields[6]))
                contact.Parm3 = fields[6].Trim().Trim('"');

            if (fields.Length > 7 && !string.IsNullOrWhiteSpace(fields[7]))
                contact.Parm4 = fields[7].Trim().Trim('"');

            if (fields.Length > 8 && !string.IsNullOrWhiteSpace(fields[8]))
                contact.Parm5 = fields[8].Trim().Trim('"');

            if (fields.Length > 9 && !string.IsNullOrWhiteSpace(fields[9]))
                contact.Notes = fields[9].Trim().Trim('"');
        }
    }

    private static string[] ParseCsvLine(string line)
    {
        // A quote only flips the in-quotes state and is itself dropped, so commas inside quotes
        // stay in the field. For example, "a,b",c gives a,b and c, and "x""y" gives xy.
        var result = new List<string>();
        var inQuotes = false;
        var current = new System.Text.StringBuilder();

        foreach (var ch in line)
        {
            if (ch == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (ch == ',' && !inQuotes)
            {
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        // The last field is added after the loop, so a trailing comma yields an empty final field
        // and a line always yields at least one field.
        result.Add(current.ToString());
        return result.ToArray();
    }
}
