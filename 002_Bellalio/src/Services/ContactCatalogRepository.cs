/*
 * Fetches the contact groups and lists for the account's CurrentAssinaturaId from the contact list
 * repository. With no account service or no current id, and on any error including cancellation,
 * it returns two empty lists. A caller therefore can't tell a failure from an empty catalog.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public class ContactCatalogRepository : IContactCatalogRepository
{
    private readonly IActionLogService _actionLog;
    private readonly IContactListRepository _contactListRepository;
    private readonly IAccountService? _accountService;

    public ContactCatalogRepository(
        IContactListRepository contactListRepository,
        IAccountService? accountService = null,
        IActionLogService? actionLogService = null)
    {
        _contactListRepository = contactListRepository;
        _accountService = accountService;
        _actionLog = actionLogService ?? new ActionLogService();
    }

    public async Task<(List<ContactGroup> Groups, List<ContactList> Lists)> LoadAsync(CancellationToken ct = default)
    {
        using var timer = _actionLog.BeginAction("LoadCatalog", "ContactCatalogRepository");
        try
        {
            var assinaturaId = _accountService?.CurrentAssinaturaId;
            if (assinaturaId == null)
            {
                return (new List<ContactGroup>(), new List<ContactList>());
            }

            // Groups and lists are fetched one after the other, not in parallel; if either call
            // throws, both results are discarded.
            var groups = await _contactListRepository.GetGroupsAsync(assinaturaId.Value, ct);
            var lists = await _contactListRepository.GetListsAsync(assinaturaId.Value, ct);

            timer.Complete();
            return (groups, lists);
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Serilog.Log.Error(ex, "Erro ao carregar catálogo de contatos");
            return (new List<ContactGroup>(), new List<ContactList>());
        }
    }
}
