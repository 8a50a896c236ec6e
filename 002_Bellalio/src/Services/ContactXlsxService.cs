/*
 * Turns an .xlsx sheet into an import preview and writes groups, lists and contacts out in the
 * same positional 13-column layout. PreviewAsync first checks the file, then builds lookup sets
 * from the existing groups, lists and contacts passed in. It then reads each data row as a
 * group-only row, a list row or a contact row, and validates names, ContatoId, phone and DDD,
 * resolving DDD codes through the account service with a per-call cache. It returns everything in
 * a ContactImportResult: the rows, new and duplicate contacts, errors, and counts of groups, lists
 * and contacts to create or update. ExportAsync writes the column order that ParseHeaderPositional
 * expects, so an exported file reads back through the preview.
 */
using System.IO;
using Bellalio.Helpers;
using Bellalio.Models;
using ClosedXML.Excel;

namespace Bellalio.Services;

public class ContactXlsxService : IContactXlsxService
{
    /// <summary>
    /// Timing and outcome log for each public operation; the constructor supplies an
    /// ActionLogService when none is injected.
    /// </summary>
    private readonly IActionLogService _actionLog;
    private readonly IAccountService _accountService;

    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes. It is compared with the file length before the workbook
    /// is opened, so oversized files are never parsed.
    /// </summary>
    private const long MaxFileSizeBytes = 10 * 1024 * 1024;

    public ContactXlsxService(IAccountService accountService, IActionLogService? actionLogService = null)
    {
        _actionLog = actionLogService ?? new ActionLogService();
        _accountService = accountService;
    }

    /// <summary>
    /// Identity key for a contact inside a list. Once a list id is known, the key is
    /// "listId:dddId:phone", e.g. list 42, DDD id 7 → "42:7:&lt;phone&gt;". Otherwise it uses the
    /// normalized names, "NEW:&lt;group&gt;:&lt;list&gt;:7:&lt;phone&gt;". Existing contacts are
    /// only keyed when they have a list id, so they can only match file rows whose list id was
    /// resolved. The sets holding these keys compare case-insensitively.
    /// </summary>
    private static string BuildContactKey(int? listaNomeId, string groupNameNorm, string listNameNorm, int dddId, string normalizedPhone)
    {
        if (listaNomeId.HasValue)
            return $"{listaNomeId.Value}:{dddId}:{normalizedPhone}";
        return $"NEW:{groupNameNorm}:{listNameNorm}:{dddId}:{normalizedPhone}";
    }

    public async Task<ContactImportResult> PreviewAsync(
        string filePath,
        IEnumerable<ContactGroup> existingGroups,
        IEnumerable<ContactList> existingLists,
        IEnumerable<Contact> existingContacts,
        string? parm1Label = null,
        string? parm2Label = null,
        string? parm3Label = null,
        string? parm4Label = null,
        string? parm5Label = null,
        CancellationToken ct = default)
    {
        // Disposed when the method exits. Complete is called on success and Fail in the general
        // catch below.
        using var actionTimer = _actionLog.BeginAction("PreviewXlsx", nameof(ContactXlsxService));

        // Cheap path, existence, extension and size checks run before any workbook parsing. The
        // extension check looks only at the file name.
        if (string.IsNullOrWhiteSpace(filePath))
            return ContactImportResult.Failure("Caminho do arquivo não informado.");

        if (!File.Exists(filePath))
            return ContactImportResult.Failure("Arquivo não encontrado.");

        var extension = Path.GetExtension(filePath);
        if (!string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase))
            return ContactImportResult.Failure("Formato de arquivo não suportado. Utilize arquivos .xlsx.");

        var fileInfo = new FileInfo(filePath);
        if (fileInfo.Length > MaxFileSizeBytes)
            return ContactImportResult.Failure("O arquivo é muito grande. O tamanho máximo permitido é 10 MB.");

        try
        {
            // Materialized once because these sequences are scanned many times, including per row
            // inside the loop below.
            var existingGroupsList    = existingGroups.ToList();
            var existingListsList     = existingLists.ToList();
            var existingContactsList  = existingContacts.ToList();

            // Keys of existing contacts. Contacts lacking ListaNomeId or DddId, or whose
            // normalized phone is blank, are left out. The final count loop uses this set to turn
            // an apparent insert into an update.
            var existingContactKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in existingContactsList)
            {
                if (!c.ListaNomeId.HasValue || !c.DddId.HasValue) continue;
                var n = Bellalio.Helpers.ContactFieldValidator.NormalizePhone(c.Phone);
                if (!string.IsNullOrWhiteSpace(n))
                    existingContactKeys.Add(BuildContactKey(c.ListaNomeId, c.Group ?? string.Empty, c.List ?? string.Empty, c.DddId.Value, n));
            }

            var validContacts = new List<Contact>();
            var duplicateContacts = new List<Contact>();
            var rows = new List<ContactImportRow>();
            var totalRecords = 0;
            var invalidCount = 0;
            var duplicateCount = 0;
            var errors = new List<string>();

            // Per-run state: new-contact keys already accepted; group|list pairs already seen;
            // existing ContatoIds already claimed by an update row; a DDD cache that also stores
            // misses as null; and the group and list ids gathered from the file.
            var seenContactKeys        = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenFileListKeys       = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenImportedContactIds = new HashSet<int>();
            var dddIdByDddCode         = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
            var fileGroups             = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
            var fileListLinks          = new Dictionary<(string groupNorm, string listNorm), int?>();

            // Contact.Id is a string key, so ContatoId is looked up by its decimal text. Duplicate
            // ids make ToDictionary throw, and the catch below turns that into the generic read
            // error.
            var contactById = existingContactsList.ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);
            // Only ids that parse as positive integers enter this set; file grupoId values are
            // validated against it.
            var existingGroupIdsSet = new HashSet<int>();
            foreach (var g in existingGroupsList)
                if (TryParseEntityId(g.Id, out var giEx)) existingGroupIdsSet.Add(giEx);
            // Existing lists keyed by "groupId_lowercased trimmed name", e.g. group "5" with list
            // " Vip " → "5_vip". The first list with a given key wins. Only positive ListaNomeIds
            // go into existingListaNomeIdsSet.
            var groupListIdByGroupListKey = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
            var existingListaNomeIdsSet = new HashSet<int>();
            foreach (var l in existingListsList)
            {
                var key = l.GroupId + "_" + l.Name?.Trim().ToLowerInvariant();
                if (!groupListIdByGroupListKey.ContainsKey(key))
                    groupListIdByGroupListKey[key] = l.ListaNomeId;
                if (l.ListaNomeId > 0) existingListaNomeIdsSet.Add(l.ListaNomeId);
            }

            // Only the first worksheet is read.
            using var workbook = new XLWorkbook(filePath);
            var worksheet = workbook.Worksheets.FirstOrDefault();
            if (worksheet == null)
                return ContactImportResult.Failure("O arquivo não possui aba de dados.");

            var lastRow = worksheet.LastRowUsed();
            if (lastRow == null || lastRow.RowNumber() < 1)
                return ContactImportResult.Failure("Arquivo vazio.");

            // The header is the first used row, which need not be row 1. Its last used cell
            // decides how many columns are mapped. Header text is never inspected.
            var headerRow = worksheet.FirstRowUsed();
            if (headerRow == null || !headerRow.CellsUsed().Any())
                return ContactImportResult.Failure("Arquivo vazio.");
            var lastCell = headerRow.LastCellUsed();
            if (lastCell == null)
                return ContactImportResult.Failure("Arquivo vazio.");

            var columnMap = ParseHeaderPositional(lastCell.Address.ColumnNumber);
            if (columnMap == null)
                return ContactImportResult.Failure("Arquivo deve conter no mínimo 8 colunas na ordem: grupoId, grupo, listaNomeId, nomeLista, contatoId, nomeContato, ddd, fone.");
            // Data starts right under the header. Rows up to the last used row of the sheet are
            // scanned, so blank rows in between are possible and skipped below.
            var firstDataRow = headerRow.RowNumber() + 1;

            for (var rowNum = firstDataRow; rowNum <= lastRow.RowNumber(); rowNum++)
            {
                // Checked once per row. The OperationCanceledException is rethrown by the catch
                // below rather than becoming a failure result.
                ct.ThrowIfCancellationRequested();

                // Raw text is kept next to the parsed ids so a present but unparseable value can
                // be told apart from an empty cell. For example, ContatoId "abc" gives
                // hasContatoId true with contatoId null, and the row is rejected later. GetIntCell
                // accepts zero or negative ids, but the existence checks further down discard
                // them.
                var grupoIdText = GetRawCellText(worksheet, rowNum, columnMap.GrupoId);
                int? grupoId = GetIntCell(worksheet, rowNum, columnMap.GrupoId);
                var groupNameRaw = GetCell(worksheet, rowNum, columnMap.Grupo);
                var listaNomeIdText = GetRawCellText(worksheet, rowNum, columnMap.ListaNomeId);
                int? listaNomeId = GetIntCell(worksheet, rowNum, columnMap.ListaNomeId);
                var listNameRaw = GetCell(worksheet, rowNum, columnMap.NomeLista);
                var contatoIdText = GetRawCellText(worksheet, rowNum, columnMap.ContatoId);
                int? contatoId = ParseIntCell(contatoIdText);
                var nomeContatoRaw = GetCell(worksheet, rowNum, columnMap.NomeContato);
                var dddRaw = GetCell(worksheet, rowNum, columnMap.Ddd);
                var phoneRaw = GetCell(worksheet, rowNum, columnMap.Fone);
                var parm1Raw = GetCell(worksheet, rowNum, columnMap.Parm1);
                var parm2Raw = GetCell(worksheet, rowNum, columnMap.Parm2);
                var parm3Raw = GetCell(worksheet, rowNum, columnMap.Parm3);
                var parm4Raw = GetCell(worksheet, rowNum, columnMap.Parm4);
                var parm5Raw = GetCell(worksheet, rowNum, columnMap.Parm5);

                // Rows that are blank in every mapped column are skipped silently and not counted
                // in TotalRecords.
                if (string.IsNullOrWhiteSpace(grupoIdText) &&
                    string.IsNullOrWhiteSpace(groupNameRaw) &&
                    string.IsNullOrWhiteSpace(listaNomeIdText) &&
                    string.IsNullOrWhiteSpace(listNameRaw) &&
                    string.IsNullOrWhiteSpace(contatoIdText) &&
                    string.IsNullOrWhiteSpace(nomeContatoRaw) &&
                    string.IsNullOrWhiteSpace(dddRaw) &&
                    string.IsNullOrWhiteSpace(phoneRaw) &&
                    string.IsNullOrWhiteSpace(parm1Raw) &&
                    string.IsNullOrWhiteSpace(parm2Raw) &&
                    string.IsNullOrWhiteSpace(parm3Raw) &&
                    string.IsNullOrWhiteSpace(parm4Raw) &&
                    string.IsNullOrWhiteSpace(parm5Raw))
                    continue;

                // Counts every non-blank row. Each one ends up in exactly one of rows,
                // invalidCount or duplicateCount, so TotalRecords = ValidCount + InvalidCount +
                // DuplicateCount.
                totalRecords++;

                var hasGroup = !string.IsNullOrWhiteSpace(groupNameRaw);
                var hasListName = !string.IsNullOrWhiteSpace(listNameRaw);
                var hasName = !string.IsNullOrWhiteSpace(nomeContatoRaw);
                var hasPhone = !string.IsNullOrWhiteSpace(phoneRaw);
                var hasContatoId = !string.IsNullOrWhiteSpace(contatoIdText);
                var contatoIdValid = contatoId.HasValue && contatoId.Value > 0;

                // Three accepted shapes: group only; group plus list; or group, list and name with
                // a phone and/or ContatoId. A row with a name but neither phone nor ContatoId
                // matches none of them. So does a phone without a list, and both are rejected
                // here.
                var isGroupOnlyRow = hasGroup && !hasListName && !hasName && !hasPhone && !hasContatoId;
                var isCreateListRow = hasGroup && hasListName && !hasName && !hasPhone && !hasContatoId;
                var isUpdateContactRow = hasGroup && hasListName && hasName && (hasPhone || hasContatoId);

                if (!isGroupOnlyRow && !isCreateListRow && !isUpdateContactRow)
                {
                    invalidCount++;
                    errors.Add($"Linha {rowNum}: formato inválido. Informe grupo+lista+nome+telefone para inclusão, ou grupo+lista+nome+ContatoId para atualização.");
                    continue;
                }

                // groupNameRaw is non-blank in all three shapes, so the null-forgiving operator
                // holds. Length is checked on the trimmed text.
                if (!Bellalio.Helpers.ContactFieldValidator.IsValidGroupName(groupNameRaw!) || groupNameRaw!.Trim().Length > Bellalio.Helpers.ContactFieldValidator.GroupNameMaxLength)
                {
                    invalidCount++;
                    errors.Add($"Linha {rowNum}: grupo inválido. Utilize letras, números, espaços e hífen, com no máximo {Bellalio.Helpers.ContactFieldValidator.GroupNameMaxLength} caracteres.");
                    continue;
                }

                // The normalized name is the key for fileGroups and BuildContactKey and is what
                // the result rows carry.
                var groupNameNorm = Bellalio.Helpers.ContactFieldValidator.NormalizeName(groupNameRaw!);

                // A grupoId that matches no existing group is dropped, so the group falls back to
                // name matching when counted.
                if (grupoId.HasValue && !existingGroupIdsSet.Contains(grupoId.Value))
                    grupoId = null;

                // The first row for a group records its id. A later row can fill in a missing id
                // but never replace one. Example: row 2 "Clientes" without id, then row 5
                // "Clientes" with id 3 → 3. A later row with id 4 leaves 3.
                if (!fileGroups.ContainsKey(groupNameNorm))
                    fileGroups[groupNameNorm] = grupoId;
                else if (!fileGroups[groupNameNorm].HasValue && grupoId.HasValue)
                    fileGroups[groupNameNorm] = grupoId;

                // Group-only rows are accepted before any list validation and carry no list or
                // contact.
                if (isGroupOnlyRow)
                {
                    rows.Add(new ContactImportRow
                    {
                        GrupoId = grupoId,
                        GroupName = groupNameNorm,
                        ListaNomeId = null,
                        ListName = string.Empty,
                        ContatoId = null,
                        Contact = null
                    });
                    continue;
                }

                if (!Bellalio.Helpers.ContactFieldValidator.IsValidListName(listNameRaw!) || listNameRaw!.Trim().Length > Bellalio.Helpers.ContactFieldValidator.ListNameMaxLength)
                {
                    invalidCount++;
                    errors.Add($"Linha {rowNum}: nome da lista inválido. Utilize letras, números, espaços e hífen, com no máximo {Bellalio.Helpers.ContactFieldValidator.ListNameMaxLength} caracteres.");
                    continue;
                }

                var listNameNorm = Bellalio.Helpers.ContactFieldValidator.NormalizeName(listNameRaw!);

                // Same rule as grupoId: ids not among the existing list ids are discarded.
                if (listaNomeId.HasValue && !existingListaNomeIdsSet.Contains(listaNomeId.Value))
                    listaNomeId = null;

                // The string set marks the first sighting of a group/list pair, and the tuple
                // dictionary holds its id, with the same fill-in-only rule as groups. The id is
                // stored before the name lookup below, so the list counting later repeats that
                // name matching.
                var fileListKey = (groupNameNorm, listNameNorm);
                if (seenFileListKeys.Add($"{groupNameNorm}|{listNameNorm}"))
                    fileListLinks[fileListKey] = listaNomeId;
                else if (fileListLinks.TryGetValue(fileListKey, out var existinglId) && !existinglId.HasValue && listaNomeId.HasValue)
                    fileListLinks[fileListKey] = listaNomeId;

                if (!listaNomeId.HasValue)
                {
                    var matchedGroup = existingGroupsList.FirstOrDefault(g => string.Equals(g.Name?.Trim(), groupNameNorm, StringComparison.OrdinalIgnoreCase));
                    if (matchedGroup != null)
                    {
                        var dbKey = matchedGroup.Id + "_" + listNameNorm.ToLowerInvariant();
                        if (groupListIdByGroupListKey.TryGetValue(dbKey, out var dbListaNomeId))
                            listaNomeId = dbListaNomeId;
                    }
                }

                // List rows stop here; they carry the group and list but no contact.
                if (isCreateListRow)
                {
                    rows.Add(new ContactImportRow
                    {
                        GrupoId = grupoId,
                        GroupName = groupNameNorm,
                        ListaNomeId = listaNomeId,
                        ListName = listNameNorm,
                        ContatoId = null,
                        Contact = null
                    });
                    continue;
                }

                // Non-numeric, zero or negative ContatoId text is rejected, because ParseIntCell
                // returns null for all of those.
                if (hasContatoId && !contatoIdValid)
                {
                    invalidCount++;
                    errors.Add($"Linha {rowNum}: ContatoId inválido.");
                    continue;
                }

                // The name is checked after sanitizing, so a name made only of removed characters
                // counts as empty.
                var nomeContato = Bellalio.Helpers.ContactFieldValidator.SanitizeContactName(nomeContatoRaw!);
                if (string.IsNullOrWhiteSpace(nomeContato) || nomeContato.Length > Bellalio.Helpers.ContactFieldValidator.ContactNameMaxLength)
                {
                    invalidCount++;
                    errors.Add($"Linha {rowNum}: nome do contato vazio após limpeza de caracteres ou excede {Bellalio.Helpers.ContactFieldValidator.ContactNameMaxLength} caracteres.");
                    continue;
                }

                // Each existing ContatoId may be updated by at most one row. A repeat is
                // downgraded to an insert and only noted in errors, without counting as invalid.
                // If that repeat row has no phone, it then fails as "not found" too, which adds a
                // second error entry. An unknown ContatoId with a phone also falls through as an
                // insert.
                Contact? contatoExistente = null;
                if (contatoIdValid)
                {
                    contactById.TryGetValue(contatoId!.Value.ToString(), out contatoExistente);
                    if (contatoExistente != null && seenImportedContactIds.Contains(contatoId!.Value))
                    {
                        contatoExistente = null;
                        errors.Add($"Linha {rowNum}: ContatoId {contatoId.Value} repetido no arquivo; tratado como inclusão.");
                    }
                    if (contatoExistente != null)
                        seenImportedContactIds.Add(contatoId!.Value);
                    else if (!hasPhone)
                    {
                        invalidCount++;
                        errors.Add($"Linha {rowNum}: ContatoId {contatoId.Value} não encontrado na assinatura atual.");
                        continue;
                    }
                }

                // An update must target a contact in the stated group and list. The ids are
                // compared when the file gave valid ones; otherwise the normalized names are
                // compared case-insensitively with the contact's Group and List. Example: grupoId
                // 3 against a contact in group 4 → rejected.
                if (contatoExistente != null)
                {
                    var grupoDivergenteId = grupoId.HasValue
                        ? !contatoExistente.GroupId.HasValue || grupoId.Value != contatoExistente.GroupId.Value
                        : !string.Equals(groupNameNorm, contatoExistente.Group ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                    if (grupoDivergenteId)
                    {
                        invalidCount++;
                        errors.Add($"Linha {rowNum}: ContatoId {contatoId!.Value} não pertence ao grupo informado.");
                        continue;
                    }

                    var listaDivergenteId = listaNomeId.HasValue
                        ? !contatoExistente.ListaNomeId.HasValue || listaNomeId.Value != contatoExistente.ListaNomeId.Value
                        : !string.Equals(listNameNorm, contatoExistente.List ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                    if (listaDivergenteId)
                    {
                        invalidCount++;
                        errors.Add($"Linha {rowNum}: ContatoId {contatoId!.Value} não pertence à lista informada.");
                        continue;
                    }
                }

                // The phone is required for inserts. An update without a phone skips this check
                // and keeps telefone empty. Otherwise the normalized length must be between 8 and
                // PhoneMaxLength.
                var telefone = string.Empty;
                if (hasPhone || contatoExistente == null)
                {
                    telefone = Bellalio.Helpers.ContactFieldValidator.NormalizePhone(phoneRaw ?? string.Empty);
                    if (telefone.Length < 8 || telefone.Length > Bellalio.Helpers.ContactFieldValidator.PhoneMaxLength)
                    {
                        invalidCount++;
                        errors.Add($"Linha {rowNum}: telefone inválido.");
                        continue;
                    }
                }

                // A DDD is required for updates and inserts alike.
                int? dddId = null;
                var dddCode = dddRaw?.Trim()!;
                if (string.IsNullOrWhiteSpace(dddCode))
                {
                    invalidCount++;
                    errors.Add($"Linha {rowNum}: DDD não informado.");
                    continue;
                }
                // First use of a code calls the account service; later rows reuse the answer.
                // Unknown codes are cached as null, so each is looked up only once per preview.
                if (!dddIdByDddCode.TryGetValue(dddCode, out dddId))
                {
                    dddId = await _accountService.GetDddIdAsync(dddCode, ct);
                    dddIdByDddCode[dddCode] = dddId;
                }
                if (!dddId.HasValue)
                {
                    invalidCount++;
                    errors.Add($"Linha {rowNum}: DDD \"{dddCode}\" não encontrado.");
                    continue;
                }

                // Update rows build a new Contact without an Id. The link to the stored contact
                // travels in the row's ContatoId. These contacts also go into ImportedContacts,
                // alongside the inserts.
                if (contatoExistente != null)
                {
                    var updatedContact = new Contact
                    {
                        Name = Bellalio.Helpers.ContactFieldValidator.NormalizeName(nomeContato),
                        Phone = telefone,
                        Ddd = dddCode,
                        DddId = dddId,
                        Group = groupNameNorm,
                        List = listNameNorm,
                        Status = ContactStatus.Valid,
                        CreatedAt = DateTime.UtcNow,
                        Parm1 = TrimParm(parm1Raw),
                        Parm2 = TrimParm(parm2Raw),
                        Parm3 = TrimParm(parm3Raw),
                        Parm4 = TrimParm(parm4Raw),
                        Parm5 = TrimParm(parm5Raw)
                    };
                    validContacts.Add(updatedContact);
                    rows.Add(new ContactImportRow
                    {
                        GrupoId = grupoId,
                        GroupName = groupNameNorm,
                        ListaNomeId = listaNomeId,
                        ListName = listNameNorm,
                        ContatoId = contatoId,
                        Contact = updatedContact
                    });
                    continue;
                }

                // Only new contacts are de-duplicated. The first occurrence is kept; later rows
                // with the same key go to DuplicateContacts and get no entry in rows. Example: two
                // rows resolving to list 42, DDD id 7 and the same phone → the second is a
                // duplicate.
                var contactKey = BuildContactKey(listaNomeId, groupNameNorm, listNameNorm, dddId.Value, telefone);
                if (seenContactKeys.Contains(contactKey))
                {
                    duplicateCount++;
                    duplicateContacts.Add(new Contact
                    {
                        Name = Bellalio.Helpers.ContactFieldValidator.NormalizeName(nomeContato),
                        Phone = telefone,
                        Ddd = dddCode,
                        DddId = dddId,
                        Group = groupNameNorm,
                        List = listNameNorm,
                        Status = ContactStatus.Valid,
                        CreatedAt = DateTime.UtcNow,
                        Parm1 = TrimParm(parm1Raw),
                        Parm2 = TrimParm(parm2Raw),
                        Parm3 = TrimParm(parm3Raw),
                        Parm4 = TrimParm(parm4Raw),
                        Parm5 = TrimParm(parm5Raw)
                    });
                    continue;
                }
                seenContactKeys.Add(contactKey);

                var validContact = new Contact
                {
                    Name = Bellalio.Helpers.ContactFieldValidator.NormalizeName(nomeContato),
                    Phone = telefone,
                    Ddd = dddCode,
                    DddId = dddId,
                    Group = groupNameNorm,
                    List = listNameNorm,
                    Status = ContactStatus.Valid,
                    CreatedAt = DateTime.UtcNow,
                    Parm1 = TrimParm(parm1Raw),
                    Parm2 = TrimParm(parm2Raw),
                    Parm3 = TrimParm(parm3Raw),
                    Parm4 = TrimParm(parm4Raw),
                    Parm5 = TrimParm(parm5Raw)
                };
                validContacts.Add(validContact);
                rows.Add(new ContactImportRow
                {
                    GrupoId = grupoId,
                    GroupName = groupNameNorm,
                    ListaNomeId = listaNomeId,
                    ListName = listNameNorm,
                    ContatoId = null,
                    Contact = validContact
                });
            }

            // Each distinct normalized group name is counted once. It is an update if its id or
            // trimmed name matches an existing group, otherwise a create.
            var groupsToCreateCount = 0;
            var groupsToUpdateCount = 0;
            foreach (var (gName, gGrupoId) in fileGroups)
            {
                var dbGroupById = gGrupoId.HasValue && existingGroupIdsSet.Contains(gGrupoId.Value);
                var dbGroupByName = existingGroupsList.Any(g => string.Equals(g.Name?.Trim(), gName, StringComparison.OrdinalIgnoreCase));
                if (dbGroupById || dbGroupByName)
                    groupsToUpdateCount++;
                else
                    groupsToCreateCount++;
            }

            // A list counts as an update when its id exists. Failing that, it counts as an update
            // when its group is found by file id or name and that group already holds a list with
            // the same trimmed name. Anything else counts as a create.
            var listsToCreateCount = 0;
            var listsToUpdateCount = 0;
            foreach (var ((gName, lName), gListaNomeId) in fileListLinks)
            {
                var dbListById = gListaNomeId.HasValue && existingListaNomeIdsSet.Contains(gListaNomeId.Value);
                if (!dbListById)
                {
                    var matchedGroup = existingGroupsList.FirstOrDefault(g =>
                        (fileGroups.TryGetValue(gName, out var fileGroupId) && fileGroupId.HasValue && TryParseEntityId(g.Id, out var parsedGroupId) && parsedGroupId == fileGroupId.Value)
                        || string.Equals(g.Name?.Trim(), gName, StringComparison.OrdinalIgnoreCase));
                    if (matchedGroup != null)
                        dbListById = existingListsList.Any(l => string.Equals(l.Name?.Trim(), lName, StringComparison.OrdinalIgnoreCase) && l.GroupId == matchedGroup.Id);
                }
                if (dbListById)
                    listsToUpdateCount++;
                else
                    listsToCreateCount++;
            }

            // Only rows with a contact count here. A ContatoId means update, and no resolved list
            // id means insert. Otherwise the row's key is compared with existing contacts, so a
            // "new" contact whose list id, DDD id and phone already exist counts as an update.
            var contactsToInsertCount = 0;
            var contactsToUpdateCount = 0;
            foreach (var row in rows)
            {
                if (row.Contact == null) continue;
                if (row.ContatoId.HasValue)
                    contactsToUpdateCount++;
                else if (!row.ListaNomeId.HasValue)
                    contactsToInsertCount++;
                else
                {
                    var normalizedPhone = Bellalio.Helpers.ContactFieldValidator.NormalizePhone(row.Contact!.Phone);
                    if (!string.IsNullOrWhiteSpace(normalizedPhone) && row.Contact.DddId.HasValue)
                    {
                        var key = BuildContactKey(row.ListaNomeId, row.GroupName, row.ListName, row.Contact.DddId!.Value, normalizedPhone);
                        if (existingContactKeys.Contains(key))
                            contactsToUpdateCount++;
                        else
                            contactsToInsertCount++;
                    }
                    else
                        contactsToInsertCount++;
                }
            }

            // ValidCount is rows.Count, so it includes group-only and list rows, not just
            // contacts. Errors can hold more entries than InvalidCount because of the
            // repeated-ContatoId notices.
            var result = new ContactImportResult
            {
                ImportedContacts = validContacts,
                DuplicateContacts = duplicateContacts,
                Rows = rows,
                TotalRecords = totalRecords,
                ValidCount = rows.Count,
                InvalidCount = invalidCount,
                DuplicateCount = duplicateCount,
                Errors = errors,
                GroupsToCreate = groupsToCreateCount,
                GroupsToUpdate = groupsToUpdateCount,
                ListsToCreate = listsToCreateCount,
                ListsToUpdate = listsToUpdateCount,
                ContactsToInsert = contactsToInsertCount,
                ContactsToUpdate = contactsToUpdateCount
            };

            actionTimer.Complete();
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being reported as a read failure.
            throw;
        }
        catch (Exception ex)
        {
            actionTimer.Fail(ex);
            // The path is passed through LogSanitizer before it reaches the log.
            Serilog.Log.Error(ex, "Erro ao importar contatos de {Path}", LogSanitizer.SanitizePath(filePath));
            return ContactImportResult.Failure("Erro ao ler o arquivo. Verifique se o formato está correto e tente novamente.");
        }
    }

    /// <summary>
    /// Writes one header row, then walks groups → lists → contacts. A group without lists, or a
    /// list without contacts, still gets a row with the later columns blank. On re-import those
    /// read back as group-only and list rows, and contact rows, which carry a ContatoId, read back
    /// as updates. Contacts whose ListaNomeId matches none of the exported lists, and lists whose
    /// GroupId matches no group, are not written.
    /// </summary>
    public async Task ExportAsync(
        string filePath,
        IEnumerable<ContactGroup> groups,
        IEnumerable<ContactList> lists,
        IEnumerable<Contact> contacts,
        string? parm1Label = null,
        string? parm2Label = null,
        string? parm3Label = null,
        string? parm4Label = null,
        string? parm5Label = null,
        CancellationToken ct = default)
    {
        using var actionTimer = _actionLog.BeginAction("ExportXlsx", nameof(ContactXlsxService));

        try
        {
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Contatos");

            worksheet.Cell(1, 1).Value = "grupoId";
            worksheet.Cell(1, 2).Value = "grupo";
            worksheet.Cell(1, 3).Value = "listaNomeId";
            worksheet.Cell(1, 4).Value = "nomeLista";
            worksheet.Cell(1, 5).Value = "contatoId";
            worksheet.Cell(1, 6).Value = "nomeContato";
            worksheet.Cell(1, 7).Value = "ddd";
            worksheet.Cell(1, 8).Value = "fone";
            // Custom labels change only the header text. Import maps Parm columns by position, so
            // renamed headers still read back.
            worksheet.Cell(1, 9).Value = string.IsNullOrWhiteSpace(parm1Label) ? "Parm1" : parm1Label;
            worksheet.Cell(1, 10).Value = string.IsNullOrWhiteSpace(parm2Label) ? "Parm2" : parm2Label;
            worksheet.Cell(1, 11).Value = string.IsNullOrWhiteSpace(parm3Label) ? "Parm3" : parm3Label;
            worksheet.Cell(1, 12).Value = string.IsNullOrWhiteSpace(parm4Label) ? "Parm4" : parm4Label;
            worksheet.Cell(1, 13).Value = string.IsNullOrWhiteSpace(parm5Label) ? "Parm5" : parm5Label;

            var headerRange = worksheet.Range(1, 1, 1, 13);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;

            var groupsList = groups.ToList();
            var listsList = lists.ToList();
            var contactsList = contacts.ToList();

            // Row 1 is the header, so data starts at 2.
            var row = 2;
            foreach (var group in groupsList)
            {
                ct.ThrowIfCancellationRequested();

                var groupLists = listsList.Where(l => l.GroupId == group.Id).ToList();

                if (groupLists.Count == 0)
                {
                    worksheet.Cell(row, 1).Value = group.Id ?? string.Empty;
                    worksheet.Cell(row, 2).Value = group.Name ?? string.Empty;
                    worksheet.Cell(row, 3).Value = string.Empty;
                    worksheet.Cell(row, 4).Value = string.Empty;
                    worksheet.Cell(row, 5).Value = string.Empty;
                    worksheet.Cell(row, 6).Value = string.Empty;
                    worksheet.Cell(row, 7).Value = string.Empty;
                    worksheet.Cell(row, 8).Value = string.Empty;
                    worksheet.Cell(row, 9).Value = string.Empty;
                    worksheet.Cell(row, 10).Value = string.Empty;
                    worksheet.Cell(row, 11).Value = string.Empty;
                    worksheet.Cell(row, 12).Value = string.Empty;
                    worksheet.Cell(row, 13).Value = string.Empty;
                    row++;
                    continue;
                }

                foreach (var list in groupLists)
                {
                    ct.ThrowIfCancellationRequested();

                    // Contacts are attached to lists by ListaNomeId only.
                    var listContacts = contactsList.Where(c => c.ListaNomeId == list.ListaNomeId).ToList();

                    if (listContacts.Count == 0)
                    {
                        worksheet.Cell(row, 1).Value = group.Id ?? string.Empty;
                        worksheet.Cell(row, 2).Value = group.Name ?? string.Empty;
                        worksheet.Cell(row, 3).Value = list.ListaNomeId.ToString();
                        worksheet.Cell(row, 4).Value = list.Name ?? string.Empty;
                        worksheet.Cell(row, 5).Value = string.Empty;
                        worksheet.Cell(row, 6).Value = string.Empty;
                        worksheet.Cell(row, 7).Value = string.Empty;
                        worksheet.Cell(row, 8).Value = string.Empty;
                        worksheet.Cell(row, 9).Value = string.Empty;
                        worksheet.Cell(row, 10).Value = string.Empty;
                        worksheet.Cell(row, 11).Value = string.Empty;
                        worksheet.Cell(row, 12).Value = string.Empty;
                        worksheet.Cell(row, 13).Value = string.Empty;
                        row++;
                        continue;
                    }

                    foreach (var contact in listContacts)
                    {
                        ct.ThrowIfCancellationRequested();

                        worksheet.Cell(row, 1).Value = group.Id ?? string.Empty;
                        // The contact's own group and list names take precedence over the names on
                        // the group and list records.
                        worksheet.Cell(row, 2).Value = contact.Group ?? group.Name ?? string.Empty;
                        worksheet.Cell(row, 3).Value = list.ListaNomeId.ToString();
                        worksheet.Cell(row, 4).Value = contact.List ?? list.Name ?? string.Empty;
                        // Ids are written as text. On import, GetIntCell falls back to
                        // int.TryParse on the cell string, and ContatoId is always parsed from its
                        // text.
                        worksheet.Cell(row, 5).Value = contact.Id ?? string.Empty;
                        worksheet.Cell(row, 6).Value = contact.Name ?? string.Empty;
                        worksheet.Cell(row, 7).Value = contact.Ddd ?? string.Empty;
                        worksheet.Cell(row, 8).Value = contact.Phone ?? string.Empty;
                        worksheet.Cell(row, 9).Value = contact.Parm1 ?? string.Empty;
                        worksheet.Cell(row, 10).Value = contact.Parm2 ?? string.Empty;
                        worksheet.Cell(row, 11).Value = contact.Parm3 ?? string.Empty;
                        worksheet.Cell(row, 12).Value = contact.Parm4 ?? string.Empty;
                        worksheet.Cell(row, 13).Value = contact.Parm5 ?? string.Empty;
                        row++;
                    }
                }
            }

            worksheet.Columns().AdjustToContents();

            // Columns are sized and the file saved only after every row is written. A cancellation
            // before this point leaves no file.
            workbook.SaveAs(filePath);
            actionTimer.Complete();

            // All work above is synchronous; this await only satisfies the async signature.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // Unlike PreviewAsync, export logs and rethrows every exception, cancellation
            // included, rather than returning a result.
            actionTimer.Fail(ex);
            Serilog.Log.Error(ex, "Erro ao exportar contatos");
            throw;
        }
    }

    public string NormalizePhone(string phone)
    {
        // Delegates to ContactFieldValidator, the same normalization PreviewAsync applies to
        // phones.
        return ContactFieldValidator.NormalizePhone(phone);
    }

    public bool IsValidPhone(string phone)
    {
        return ContactFieldValidator.IsValidPhone(phone);
    }

    /// <summary>
    /// Column positions are 1-based, and -1 marks a column absent from the sheet. The cell readers
    /// return null for any position below 1, so missing Parm columns read as empty.
    /// </summary>
    private sealed class XlsxColumnMap
    {
        public int GrupoId = -1;
        public int Grupo = -1;
        public int ListaNomeId = -1;
        public int NomeLista = -1;
        public int ContatoId = -1;
        public int NomeContato = -1;
        public int Ddd = -1;
        public int Fone = -1;
        public int Parm1 = -1;
        public int Parm2 = -1;
        public int Parm3 = -1;
        public int Parm4 = -1;
        public int Parm5 = -1;
    }

    /// <summary>
    /// Purely positional: only the header width matters. Fewer than 8 columns gives null, which the
    /// caller reports as failure. Example: lastColumn 10 maps Parm1 to 9 and Parm2 to 10 and leaves
    /// Parm3–Parm5 at -1. Columns past 13 are ignored.
    /// </summary>
    private static XlsxColumnMap? ParseHeaderPositional(int lastColumn)
    {
        if (lastColumn < 8) return null;
        return new XlsxColumnMap
        {
            GrupoId = 1, Grupo = 2, ListaNomeId = 3, NomeLista = 4,
            ContatoId = 5, NomeContato = 6, Ddd = 7, Fone = 8,
            Parm1 = lastColumn >= 9 ? 9 : -1, Parm2 = lastColumn >= 10 ? 10 : -1,
            Parm3 = lastColumn >= 11 ? 11 : -1, Parm4 = lastColumn >= 12 ? 12 : -1, Parm5 = lastColumn >= 13 ? 13 : -1
        };
    }

    /// <summary>
    /// The value is trimmed, and an all-blank cell yields null, which the row checks treat as
    /// absent.
    /// </summary>
    private static string? GetCell(IXLWorksheet worksheet, int row, int column)
    {
        if (column < 1) return null;
        var cell = worksheet.Cell(row, column).GetString().Trim();
        return string.IsNullOrEmpty(cell) ? null : cell;
    }

    /// <summary>
    /// The typed value is tried first, then the trimmed text, so numeric cells and ids stored as
    /// text both parse. Non-integer content yields null.
    /// </summary>
    private static int? GetIntCell(IXLWorksheet worksheet, int row, int column)
    {
        if (column < 1) return null;
        var cell = worksheet.Cell(row, column);
        if (cell.IsEmpty()) return null;
        if (cell.TryGetValue(out int intVal)) return intVal;
        if (int.TryParse(cell.GetString().Trim(), out var parsed)) return parsed;
        return null;
    }

    /// <summary>
    /// Same trimming as GetCell. The caller uses it to see whether anything was typed in an id
    /// column, even text that does not parse.
    /// </summary>
    private static string? GetRawCellText(IXLWorksheet worksheet, int row, int column)
    {
        if (column < 1) return null;
        var cell = worksheet.Cell(row, column);
        if (cell.IsEmpty()) return null;
        var s = cell.GetString().Trim();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Accepts only trimmed text that parses to a positive integer; null, blank, zero and negative
    /// ids give false.
    /// </summary>
    private static bool TryParseEntityId(string? id, out int value)
    {
        value = 0;
        return !string.IsNullOrWhiteSpace(id) && int.TryParse(id.Trim(), out value) && value > 0;
    }

    /// <summary>
    /// Positive integers only. "0", "-5" or "abc" give null, while the raw text still marks the
    /// ContatoId as present.
    /// </summary>
    private static int? ParseIntCell(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        return int.TryParse(text.Trim(), out var v) && v > 0 ? v : null;
    }

    /// <summary>
    /// Blank parameters become null. Longer values are cut to ParmMaxLength instead of rejecting
    /// the row.
    /// </summary>
    private static string? TrimParm(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        return trimmed.Length <= Bellalio.Helpers.ContactFieldValidator.ParmMaxLength
            ? trimmed
            : trimmed.Substring(0, Bellalio.Helpers.ContactFieldValidator.ParmMaxLength);
    }
}
