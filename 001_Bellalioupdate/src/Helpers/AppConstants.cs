namespace Bellalio.update.Helpers;

public static class AppConstants
{
    public const string AppName = "Bellalio";
    public const string AppRoot = @"C:\Bellalio";
    public const string TempFolderName = "tmp";
    public const string MainExecutableName = "Bellalio.exe";
    public const string UpdaterExecutableName = "Bellalio.update.exe";
    public const string LogsRoot = @"C:\Bellalio\Logs";

    /// <summary>Arquivos/pastas que nunca são sobrescritos no update.</summary>
    public static readonly string[] ProtectedExactFiles =
    {
        "computer-identity.json"
    };

    /// <summary>
    /// tmp is listed so the folder holding the extracted package is never treated as an old app
    /// file.
    /// </summary>
    public static readonly string[] ProtectedDirectories =
    {
        "Campanha",
        "Instancias",
        "Logs",
        TempFolderName
    };

    /// <summary>
    /// Paths are compared case-insensitively after '/' becomes '\' and leading slashes are dropped.
    /// A directory matches itself or anything under it: "Logs\a.txt" is protected, "Logsold\a.txt"
    /// is not.
    /// </summary>
    public static bool IsProtectedPath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return false;

        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);

        // Exact files match only at the root, so "sub\computer-identity.json" is not protected.
        foreach (var exact in ProtectedExactFiles)
        {
            if (string.Equals(normalized, exact, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        foreach (var dir in ProtectedDirectories)
        {
            if (normalized.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, dir, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Identifica Bellalio.update.exe e variantes; esses arquivos ficam pendentes em tmp
    /// e não são copiados pela atualização.
    /// </summary>
    public static bool IsUpdaterFile(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return false;

        // Only the file name is checked, by the "Bellalio.update" prefix. So "Bellalio.update.dll"
        // or "Bellalio.update.pdb" in any folder also counts.
        var fileName = Path.GetFileName(relativePath.Replace('/', Path.DirectorySeparatorChar));
        return fileName.StartsWith(
            UpdaterExecutableName.Replace(".exe", string.Empty),
            StringComparison.OrdinalIgnoreCase);
    }
}
