/*
 * Picks default subscription names of the form AssN and formats a plan together with a custom name
 * for display.
 */
using System.Text.RegularExpressions;
using Bellalio.Models;

namespace Bellalio.Helpers;

public static class SubscriptionNameHelper
{
    private static readonly Regex AssPattern = new(@"^Ass(\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string GetNextSubscriptionName(IEnumerable<SubscriptionData> subscriptions, int? excludedSubscriptionId = null)
    {
        var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var subscription in subscriptions)
        {
            // Skipping the excluded id lets a subscription that is being renamed keep its own
            // current name.
            if (excludedSubscriptionId.HasValue && subscription.AssinaturaId == excludedSubscriptionId.Value)
                continue;

            var normalizedName = subscription.Nome?.Trim();
            if (!string.IsNullOrEmpty(normalizedName))
                existingNames.Add(normalizedName);
        }

        // Returns the smallest unused AssN, comparing trimmed names without regard to case:
        // existing "Ass1" and " ass3 " give "Ass2". The loop ends because the set of names is
        // finite.
        for (var index = 1; ; index++)
        {
            var candidate = $"Ass{index}";
            if (!existingNames.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// For example, "Pro" and "Loja" give "Pro - Loja"; a blank plan returns only the trimmed
    /// custom name, or an empty string.
    /// </summary>
    public static string FormatDisplayName(string? plano, string? nomePersonalizado)
    {
        var normalizedPlan = plano?.Trim();
        var normalizedCustomName = nomePersonalizado?.Trim();

        if (string.IsNullOrEmpty(normalizedPlan))
            return normalizedCustomName ?? string.Empty;

        if (string.IsNullOrEmpty(normalizedCustomName))
            return normalizedPlan;

        return normalizedPlan + " - " + normalizedCustomName;
    }
}
