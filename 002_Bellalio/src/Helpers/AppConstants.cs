/*
 * Holds fixed install paths, file names, the port range and branding values, and works out at
 * runtime where the base directory and bundled resources are. A base-path override kept per async
 * flow wins in both ResolveBasePath and ResolveResourcesPath, but only while it names an existing
 * directory. ResolveResourcesPath probes the distinct existing base candidates in order and
 * returns the first under which the relative path exists as a file or folder; otherwise it builds
 * the path on ResolveBasePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Bellalio.Helpers;

/// <summary>
/// Constantes da aplicação e resolução de caminhos base e de recursos.
/// </summary>
public static class AppConstants
{
    public const string AppName = "Bellalio";
    public const string AppRoot = "C:\\Bellalio";
    public const string InstancesRoot = "C:\\Bellalio\\Instancias";
    public const string LogsRoot = "C:\\Bellalio\\Logs";
    public const string CampaignRoot = "C:\\Bellalio\\Campanha";
    public const string AttachmentsRoot = "C:\\Bellalio\\Campanha\\Anexos";
    public const int PortRangeStart = 9000;
    public const int PortRangeEnd = 9999;
    public const string LogoBellalioPath = "Assets/img/Bellalio256.png";
    public const string LogsFolderName = "logs";
    public const string ConfigFileName = "config.json";
    public const string RuntimeStateFileName = "runtime-state.json";
    public const string ReadyStateFileName = "install.ready";
    public const string InstanceIdentityFileName = "instance-identity.json";
    public const string InstanceOwnershipFileName = "instance-ownership.json";
    public const string FirewallRulePrefix = "Bellalio - ";
    public const int DefaultReadinessTimeoutSeconds = 25;
    public const int MinimumNodeVersionMajor = 20;
    public const string ResourcesFolderName = "Resources";
    public const string NodeRuntimeFolderName = "NodeRuntime";
    public const string NodeDependenciesFolderName = "NodeDependencies";
    public const string BundledNodeWindowsExecutable = "node.exe";
    public const string BundledNpmWindowsCmd = "npm.cmd";
    public const string NodeInstallerFolderName = "NodeInstaller";
    public const string NodeInstallerFileName = "node-v20.18.1-x64.msi";
    public const string BrandName = "Dalbenia & Dalnomex Consultoria";
    public const string BrandPrimaryColorHex = "#002147";
    public const string BrandSecondaryColorHex = "#005A9C";
    public const string BrandFontFamily = "Montserrat, Segoe UI, Roboto, Arial";
    public const string LogoMMFullPath = "Assets/img/LogoMM.png";
    public const string LogoMMSymbolPath = "Assets/img/LogoMM_Symbol.png";
    public const string LogoMMDarkPath = "Assets/img/LogoMM_Dark.png";

    /// <summary>
    /// AsyncLocal: a value set here is seen by the current flow and by tasks started from it
    /// afterwards, not by unrelated threads; setting it inside an awaited async method does not
    /// carry back to the caller.
    /// </summary>
    private static readonly AsyncLocal<string?> _basePathOverride = new();

    /// <summary>
    /// Indica se há um caminho base sobrescrito no contexto atual.
    /// </summary>
    public static bool HasBasePathOverride => !string.IsNullOrWhiteSpace(_basePathOverride.Value);

    /// <summary>
    /// Define um caminho base que prevalece sobre o diretório do executável.
    /// </summary>
    public static void SetBasePathOverride(string? path)
    {
        // Passing null or whitespace clears the override, since every reader treats a blank value
        // as unset.
        _basePathOverride.Value = path;
    }

    /// <summary>
    /// Retorna o caminho base: o sobrescrito, se existir, senão o diretório do
    /// executável, senão o diretório base do domínio.
    /// </summary>
    public static string ResolveBasePath()
    {
        // An override naming a missing directory is skipped silently, so resolution falls through
        // to the executable's folder.
        if (!string.IsNullOrWhiteSpace(_basePathOverride.Value) && Directory.Exists(_basePathOverride.Value))
        {
            return _basePathOverride.Value;
        }

        // ProcessPath can be null, in which case GetDirectoryName yields null and this branch is
        // skipped.
        var processDirectory = Path.GetDirectoryName(Environment.ProcessPath);
        if (!string.IsNullOrWhiteSpace(processDirectory) && Directory.Exists(processDirectory))
        {
            return processDirectory;
        }

        return AppDomain.CurrentDomain.BaseDirectory;
    }

    /// <summary>
    /// Procura o recurso relativo em cada caminho base candidato e retorna o
    /// primeiro existente; caso nenhum exista, combina com o caminho base padrão.
    /// </summary>
    public static string ResolveResourcesPath(params string[] relativeSegments)
    {
        foreach (var candidate in EnumerateBasePathCandidates())
        {
            var combined = CombineRelative(candidate, relativeSegments);
            if (Directory.Exists(combined) || File.Exists(combined))
            {
                return combined;
            }
        }

        // Reached when no candidate contains the resource; the returned path is not checked, so it
        // may not exist.
        return CombineRelative(ResolveBasePath(), relativeSegments);
    }

    /// <summary>
    /// Skips blank segments, so (base, "Resources", "", "node.exe") gives base\Resources\node.exe;
    /// a rooted segment makes Path.Combine drop what came before it.
    /// </summary>
    private static string CombineRelative(string basePath, string[] relativeSegments)
    {
        var result = basePath;
        foreach (var segment in relativeSegments)
        {
            if (!string.IsNullOrWhiteSpace(segment))
            {
                result = Path.Combine(result, segment);
            }
        }

        return result;
    }

    private static IEnumerable<string> EnumerateBasePathCandidates()
    {
        // Case-insensitive set, so candidates that differ only in letter case or a trailing
        // separator, which normalization removes, are yielded once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var candidates = new[]
        {
            _basePathOverride.Value,
            Path.GetDirectoryName(Environment.ProcessPath),
            AppDomain.CurrentDomain.BaseDirectory,
            AppContext.BaseDirectory
        };

        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            var normalized = NormalizeBaseDirectory(candidate);
            if (!string.IsNullOrEmpty(normalized) && Directory.Exists(normalized) && seen.Add(normalized))
            {
                yield return normalized;
            }
        }
    }

    private static string NormalizeBaseDirectory(string path)
    {
        // Examples: "C:\App\" becomes "C:\App"; "C:\" trims to "C:", and since 2 + 1 is not
        // greater than 3 the separator is put back, giving "C:\" so the drive root is kept rather
        // than the drive-relative "C:".
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (trimmed.EndsWith(Path.VolumeSeparatorChar))
        {
            if (trimmed.Length + 1 > path.Length)
            {
                return trimmed;
            }

            return trimmed + Path.DirectorySeparatorChar;
        }

        // A path made only of separators trims to empty, so the original text is returned
        // unchanged.
        return trimmed.Length != 0 ? trimmed : path;
    }
}
