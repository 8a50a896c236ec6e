/*
 * Produces one OperatingSystemCompatibilityResult, the same type that
 * IDialogService.ShowOsIncompatibilityDialog accepts.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IOperatingSystemCompatibilityService
{
    OperatingSystemCompatibilityResult CheckCompatibility();
}
