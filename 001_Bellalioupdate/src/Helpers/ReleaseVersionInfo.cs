/*
 * Resolves a release version string once per process and caches it. It first reads an assembly
 * metadata attribute keyed "VersaoA" on this assembly, then falls back to scanning candidate
 * Bellalio.csproj files for a <VersaoA> element. The lookup runs under a lock with a
 * double-checked read, and a missing version is cached as an empty string. ResolveStatusBarVersion
 * adds a caller-supplied fallback on top of that cached value.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Bellalio.update.Helpers;

/// <summary>
/// Versão de release (ex.: 8.4.6.1) vinda do assembly ou do csproj.
/// Não usa a versão de runtime do Bellalio.update.exe (1.0.x).
/// </summary>
public static class ReleaseVersionInfo
{
    private const string AssemblyMetadataKey = "VersaoA";
    private static readonly object Gate = new();
    private static string? _cached;
    private static bool _resolved;

    /// <summary>Versão exibida no StatusBar: metadata / csproj.</summary>
    public static string VersaoA
    {
        get
        {
            // This is a fast path without locking; once _resolved is set, _cached is never null.
            if (_resolved && _cached is not null)
                return _cached;

            lock (Gate)
            {
                // Re-checked inside the lock so that threads racing past the fast path resolve the
                // version only once.
                if (_resolved && _cached is not null)
                    return _cached;

                string? version = ReadAssemblyMetadata(typeof(ReleaseVersionInfo).Assembly);
                if (string.IsNullOrWhiteSpace(version))
                    version = ReadFromBellalioCsproj();

                // An empty result is cached too, so a missing version is not looked up again in
                // this process.
                _cached = version ?? string.Empty;
                _resolved = true;
                return _cached;
            }
        }
    }

    /// <summary>Versão própria do updater; se ausente, usa o argumento informado.</summary>
    public static string ResolveStatusBarVersion(string? fromArgument)
    {
        var self = VersaoA;
        if (!string.IsNullOrWhiteSpace(self))
            return self;

        if (!string.IsNullOrWhiteSpace(fromArgument))
            return fromArgument.Trim();

        return string.Empty;
    }

    private static string? ReadAssemblyMetadata(Assembly assembly)
    {
        try
        {
            var value = assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => string.Equals(a.Key, AssemblyMetadataKey, StringComparison.OrdinalIgnoreCase))
                ?.Value;
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch
        {
            // Any reflection failure counts as no metadata, so the caller moves on to the csproj
            // files.
            return null;
        }
    }

    private static string? ReadFromBellalioCsproj()
    {
        try
        {
            var candidates = new List<string>
            {
                Path.Combine(AppConstants.AppRoot, "Bellalio.csproj"),
                @"C:\DEV\Bellalio\Bellalio.csproj"
            };

            // These paths are relative to the running executable; if building them throws, the
            // fixed candidates are still tried.
            try
            {
                candidates.Add(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Bellalio.csproj")));
                candidates.Add(Path.GetFullPath(Path.Combine(
                    AppContext.BaseDirectory, "..", "..", "..", "..", "..", "Bellalio", "Bellalio.csproj")));
            }
            catch { }

            // Duplicate paths are dropped case-insensitively; the first file whose <VersaoA>
            // element holds text wins, and other files are skipped.
            foreach (var path in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!File.Exists(path))
                    continue;

                var match = Regex.Match(File.ReadAllText(path), @"<VersaoA>\s*([^<]+?)\s*</VersaoA>", RegexOptions.IgnoreCase);
                if (match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value))
                    return match.Groups[1].Value.Trim();
            }
        }
        catch { }

        return null;
    }
}
