/*
 * Campaigns keyed by assinaturaId alone: load all of them, save a whole set at once, or delete one
 * by id.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface ICampaignRepository
{
    Task<List<Campaign>> LoadAsync(int assinaturaId, CancellationToken ct = default);
    Task SaveAsync(IEnumerable<Campaign> campaigns, int assinaturaId, CancellationToken ct = default);
    Task DeleteCampaignAsync(int assinaturaId, int campaignId, CancellationToken ct = default);
}
