/*
 * Holds the from/to versions and the install folder, parsed from command-line flag/value pairs.
 */
namespace Bellalio.update.Models;

public sealed class UpdateArgs
{
    public string From { get; init; } = string.Empty;
    public string To { get; init; } = string.Empty;
    public string InstallPath { get; init; } = @"C:\Bellalio";

    /// <summary>
    /// Only the versions are checked; InstallPath falls back to the default folder when not given.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(From) &&
        !string.IsNullOrWhiteSpace(To);

    public static UpdateArgs Parse(string[] args)
    {
        var from = string.Empty;
        var to = string.Empty;
        var path = @"C:\Bellalio";

        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--from" when i + 1 < args.Length:
                    from = args[++i];
                    break;
                case "--to" when i + 1 < args.Length:
                    to = args[++i];
                    break;
                // A blank value is not consumed; it is then read as its own argument, matches
                // nothing, and the default path stays.
                case "--path" when i + 1 < args.Length && !string.IsNullOrWhiteSpace(args[i + 1]):
                    path = args[++i];
                    break;
            }
        }

        return new UpdateArgs
        {
            From = from?.Trim() ?? string.Empty,
            To = to?.Trim() ?? string.Empty,
            InstallPath = string.IsNullOrWhiteSpace(path) ? @"C:\Bellalio" : path.Trim()
        };
    }
}
