/*
 * Exposes two AssemblyMetadata values from this assembly. Each is read once at type initialization
 * by matching the property name without regard to case, and a missing key gives an empty string.
 */
using System.Linq;
using System.Reflection;

namespace Bellalio.Helpers;

public static class ReleaseVersionInfo
{
    private static string ReadMetadata(string key)
    {
        return typeof(ReleaseVersionInfo).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase))?.Value ?? string.Empty;
    }

    public static string VersaoA { get; } = ReadMetadata(nameof(VersaoA));

    public static string VersaoB { get; } = ReadMetadata(nameof(VersaoB));
}
