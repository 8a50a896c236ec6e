/*
 * Carries a progress percentage and status text; PercentText clamps to 0–100 and rounds, e.g. 51.6
 * shows "52%".
 */
namespace Bellalio.update.Models;

public sealed class UpdateProgress
{
    public double Percent { get; init; }
    public string Status { get; init; } = string.Empty;

    public string PercentText => $"{Math.Clamp(Percent, 0, 100):0}%";
}
