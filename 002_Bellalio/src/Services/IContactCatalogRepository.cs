/*
 * Loads contact groups and lists together as one named tuple.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IContactCatalogRepository
{
    Task<(List<ContactGroup> Groups, List<ContactList> Lists)> LoadAsync(CancellationToken ct = default);
}
