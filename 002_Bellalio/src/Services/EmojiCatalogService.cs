/*
 * Loads an emoji catalog from a JSON file under the application directory once and serves it from
 * memory, with a search that ignores case and accents. GetAllAsync checks the cache, takes the
 * semaphore and checks again, so concurrent first callers share one load, and SearchAsync filters
 * that same list. Load failures are logged and produce an empty list, which is cached like any
 * other result, so the file is not read again by this instance.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Serilog;

namespace Bellalio.Services;

public sealed class EmojiCatalogService : IEmojiCatalogService
{
    private List<EmojiEntry>? _cache;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task<IReadOnlyList<EmojiEntry>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        if (_cache is not null)
            return _cache;

        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_cache is not null)
                return _cache;

            // Cancellation during loading is caught inside LoadCatalogAsync, so it also ends here
            // as an empty cached catalog.
            _cache = await LoadCatalogAsync(cancellationToken);
            return _cache;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IReadOnlyList<EmojiEntry>> SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        var all = await GetAllAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(query))
            return all;

        var normalizedQuery = RemoveDiacritics(query.Trim().ToLowerInvariant());
        // Every term must appear as a substring of the name or keywords. Example: query "Coração
        // verm" becomes terms "coracao" and "verm", which both match an entry named "coração
        // vermelho".
        var terms = normalizedQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        return all
            .Where(e =>
            {
                var searchable = RemoveDiacritics(e.Name.ToLowerInvariant()) + " "
                               + RemoveDiacritics(e.Keywords.ToLowerInvariant());
                return terms.All(t => searchable.Contains(t, StringComparison.Ordinal));
            })
            .ToList();
    }

    private static async Task<List<EmojiEntry>> LoadCatalogAsync(CancellationToken cancellationToken)
    {
        try
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var catalogPath = Path.Combine(baseDir, "Assets", "Emoji", "emoji-catalog.json");

            if (!File.Exists(catalogPath))
            {
                Log.Warning("Catálogo de emojis não encontrado em {Path}", catalogPath);
                return [];
            }

            var json = await File.ReadAllTextAsync(catalogPath, Encoding.UTF8, cancellationToken);
            var items = JsonSerializer.Deserialize<List<EmojiCatalogJson>>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (items is null)
                return [];

            var entries = new List<EmojiEntry>(items.Count);
            foreach (var item in items)
            {
                if (string.IsNullOrWhiteSpace(item.Emoji) || string.IsNullOrWhiteSpace(item.AssetPath))
                    continue;

                // Forward slashes become the platform separator only for this existence check; the
                // stored AssetPath keeps them. Entries without an emoji, an asset path or an asset
                // file on disk are dropped.
                var fullPath = Path.Combine(baseDir, item.AssetPath.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(fullPath))
                    continue;

                entries.Add(new EmojiEntry
                {
                    Emoji = item.Emoji,
                    Name = item.Name ?? string.Empty,
                    Keywords = item.Keywords ?? string.Empty,
                    AssetPath = item.AssetPath
                });
            }

            Log.Information("Catálogo de emojis carregado: {Count} itens", entries.Count);
            return entries;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao carregar catálogo de emojis");
            return [];
        }
    }

    private static string RemoveDiacritics(string text)
    {
        // FormD splits an accented letter into a base letter plus a combining mark, e.g. "ç" into
        // "c" and a cedilla mark; dropping non-spacing marks and recomposing to FormC leaves "c".
        var normalized = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    private sealed class EmojiCatalogJson
    {
        public string? Emoji { get; set; }
        public string? Name { get; set; }
        public string? Keywords { get; set; }
        public string? AssetPath { get; set; }
    }
}
