/*
 * Declares data access for contact groups, lists, contacts, the five parameter labels and a bulk
 * import. Every member takes an assinaturaId, so each read and change is scoped to one
 * subscription. Count methods sit beside the delete methods so a caller can check what a group or
 * list holds before removing it. The exists checks take an optional id to exclude, so one check
 * can serve both a new name and a rename.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IContactListRepository
{
    // Grupos
    Task<List<ContactGroup>> GetGroupsAsync(int assinaturaId, CancellationToken ct = default);
    Task<int> InsertGroupAsync(int assinaturaId, string groupName, CancellationToken ct = default);
    Task<bool> UpdateGroupAsync(int groupId, int assinaturaId, string groupName, CancellationToken ct = default);
    Task<bool> DeleteGroupAsync(int groupId, int assinaturaId, CancellationToken ct = default);
    /// <summary>
    /// A null excludeGroupId tests the name against all groups of the subscription, and a set id
    /// leaves that one group out of the test.
    /// </summary>
    Task<bool> GroupExistsAsync(int assinaturaId, string groupName, int? excludeGroupId = null, CancellationToken ct = default);
    Task<int> CountListsInGroupAsync(int groupId, int assinaturaId, CancellationToken ct = default);
    Task<int> CountContactsInGroupAsync(int groupId, int assinaturaId, CancellationToken ct = default);

    // Listas
    Task<List<ContactList>> GetListsAsync(int assinaturaId, CancellationToken ct = default);
    /// <summary>
    /// Both filters are optional, and excludeListaNomeId lets a rename skip the list being renamed.
    /// </summary>
    Task<bool> ListExistsAsync(int assinaturaId, string? nomeLista = null, int? excludeListaNomeId = null, CancellationToken ct = default);
    Task<int> CreateListAsync(int groupId, int assinaturaId, string listName, CancellationToken ct = default);
    Task RenameListAsync(int listaNomeId, int assinaturaId, string newName, CancellationToken ct = default);
    Task<bool> MoveListAsync(int listaNomeId, int newGroupId, int assinaturaId, CancellationToken ct = default);
    Task<bool> DeleteListAsync(int listaNomeId, int assinaturaId, CancellationToken ct = default);
    /// <summary>
    /// Returns a count and is separate from DeleteListAsync, so a list's contacts can be removed
    /// while the list itself stays, as in ListDeleteOptionResult.DeleteContactsOnly.
    /// </summary>
    Task<int> DeleteContactsInListAsync(int listaNomeId, int assinaturaId, CancellationToken ct = default);
    Task<int> CountContactsInListAsync(int listaNomeId, int assinaturaId, CancellationToken ct = default);
    /// <summary>
    /// One listaNomeId resolves to a list of ints, so a single named list can map to several row
    /// ids.
    /// </summary>
    Task<List<int>> ResolveListaIdsAsync(int assinaturaId, int listaNomeId, CancellationToken ct = default);

    // Contatos (joins: listas + listas_nomes + grupos, ddd_id → ddd)
    Task<List<Contact>> GetContactsAsync(int assinaturaId, CancellationToken ct = default);
    Task<int> InsertContactAsync(Contact contact, int listaNomeId, int groupId, int assinaturaId, int? dddId = null, CancellationToken ct = default);
    /// <summary>
    /// Takes the same arguments as InsertContactAsync, including the optional dddId, but returns a
    /// ContactUpdateResult instead of a new id.
    /// </summary>
    Task<ContactUpdateResult> UpdateContactAsync(Contact contact, int listaNomeId, int groupId, int assinaturaId, int? dddId = null, CancellationToken ct = default);
    Task<bool> DeleteContactAsync(int contactId, int assinaturaId, CancellationToken ct = default);
    Task<bool> PhoneExistsAsync(int assinaturaId, string phone, int? excludeContactId = null, CancellationToken ct = default);
    /// <summary>
    /// Narrower than PhoneExistsAsync, because the match is also limited by group, list and dddId.
    /// </summary>
    Task<bool> PhoneExistsWithDddAsync(int assinaturaId, int groupId, int listaNomeId, int dddId, string phone, int? excludeContactId = null, CancellationToken ct = default);
    /// <summary>
    /// The nullable result leaves room for a phone with no matching row.
    /// </summary>
    Task<int?> FindListaRowIdByPhoneAsync(int assinaturaId, string phone, CancellationToken ct = default);

    // Parametros
    Task<(string Label1, string Label2, string Label3, string Label4, string Label5)> GetParametersAsync(int assinaturaId, CancellationToken ct = default);
    Task<bool> UpdateParametersAsync(int assinaturaId, string parm1, string parm2, string parm3, string parm4, string parm5, CancellationToken ct = default);

    // Importacao atomica
    Task<(int GroupsInserted, int GroupsUpdated, int GroupsReused, int ListsInserted, int ListsUpdated, int ListsReused, int ContactsInserted, int ContactsUpdated)> ImportAsync(
        int assinaturaId,
        IReadOnlyList<ContactImportRow> rows,
        IProgress<int>? progress = null,
        CancellationToken ct = default);
}
