/*
 * Loads campaign execution records scoped to one account and subscription, and appends single
 * records. The contract offers no update or delete.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface ICampaignHistoryRepository
{
    Task<List<CampaignExecutionRecord>> LoadScopedAsync(
        int contaId,
        int assinaturaId,
        CancellationToken ct = default);

    Task AppendAsync(
        CampaignExecutionRecord record,
        CancellationToken ct = default);
}
