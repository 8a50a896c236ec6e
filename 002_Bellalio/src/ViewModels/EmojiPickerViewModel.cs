/*
 * Builds the emoji catalog into a static list that all picker instances share: each item has a
 * small decoded image and accent-free search text, and Emojis shows a filtered copy of that list.
 * LoadAsync builds the list under a semaphore, checking for it before and after taking the lock,
 * so pickers running at the same time build it once and later pickers reuse it. Every path ends by
 * clearing IsLoading and raising LoadCompleted. Typing in SearchText restarts a 250 ms debounce
 * that runs ApplyFilter on the WPF dispatcher, and SelectEmoji reports a picked emoji through
 * EmojiSelected.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using Bellalio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Bellalio.ViewModels;

public partial class EmojiPickerViewModel : ObservableObject
{
    /// <summary>
    /// Single-slot lock that guards building _sharedCache; it is static, so every instance waits on
    /// the same one.
    /// </summary>
    private static readonly SemaphoreSlim _cacheLock = new(1, 1);
    /// <summary>
    /// Treated as missing while null or empty, so an empty catalog is built again on each load.
    /// </summary>
    private static List<EmojiItemViewModel>? _sharedCache;

    private readonly IEmojiCatalogService _emojiCatalog;
    private readonly IToastService _toastService;
    /// <summary>
    /// Full list this instance filters from; ApplyFilter only reads it and builds new collections,
    /// so the shared list it points to is never changed.
    /// </summary>
    private List<EmojiItemViewModel> _cachedItems = new();
    /// <summary>
    /// Token source of the pending debounce, replaced on every SearchText change.
    /// </summary>
    private CancellationTokenSource? _searchDebounceCts;
    private const int SearchDebounceMs = 250;

    public event EventHandler<string>? EmojiSelected;

    /// <summary>Dispara quando o carregamento inicial termina (sucesso, cache ou erro).</summary>
    public event EventHandler? LoadCompleted;

    [ObservableProperty]
    private ObservableCollection<EmojiItemViewModel> _emojis = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isEmpty;

    public EmojiPickerViewModel(IEmojiCatalogService emojiCatalog, IToastService toastService)
    {
        _emojiCatalog = emojiCatalog;
        _toastService = toastService;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var cached = _sharedCache;
            // Lock-free fast path for when another instance already built the list; the 400 ms
            // delay keeps IsLoading true for that long before LoadCompleted fires.
            if (cached is { Count: > 0 })
            {
                _cachedItems = _sharedCache;
                ApplyFilter();
                await Task.Delay(400);
                return;
            }

            await _cacheLock.WaitAsync();
            try
            {
                // Checked again under the lock because another instance may have finished building
                // while this one waited.
                cached = _sharedCache;
                if (cached is { Count: > 0 })
                {
                    _cachedItems = _sharedCache;
                    ApplyFilter();
                    await Task.Delay(400);
                    return;
                }

                var entries = await _emojiCatalog.GetAllAsync();
                var basePath = AppDomain.CurrentDomain.BaseDirectory;
                var items = new List<EmojiItemViewModel>(entries.Count);

                foreach (var entry in entries)
                {
                    // AssetPath uses '/' separators and is resolved against the application base
                    // directory; a missing file leaves Image null rather than failing the load.
                    var path = Path.Combine(basePath, entry.AssetPath.Replace('/', Path.DirectorySeparatorChar));
                    System.Windows.Media.Imaging.BitmapImage? bitmap = null;
                    if (File.Exists(path))
                    {
                        bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        bitmap.BeginInit();
                        bitmap.UriSource = new Uri(path, UriKind.Absolute);
                        // OnLoad reads the whole file during EndInit, DecodePixelWidth 36 decodes
                        // at that width to save memory, and Freeze makes the bitmap immutable so
                        // it can be shared across instances.
                        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bitmap.DecodePixelWidth = 36;
                        bitmap.EndInit();
                        bitmap.Freeze();
                    }

                    // Searchable joins the lowercased, accent-free name and keywords with a space:
                    // name "Coração" and keywords "amor" give "coracao amor", which ApplyFilter
                    // matches against.
                    items.Add(new EmojiItemViewModel
                    {
                        Emoji = entry.Emoji,
                        Name = entry.Name,
                        Image = bitmap,
                        Searchable = $"{RemoveDiacritics(entry.Name.ToLowerInvariant())} {RemoveDiacritics(entry.Keywords.ToLowerInvariant())}"
                    });
                }

                // Assigned only after the loop, so the lock-free check sees either nothing or the
                // complete list.
                _sharedCache = items;
                _cachedItems = items;
                ApplyFilter();
            }
            finally
            {
                // Released in finally so a failed build does not block later loads.
                _cacheLock.Release();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao carregar emojis");
            _toastService.Error("Erro ao carregar emojis.");
        }
        finally
        {
            IsLoading = false;
            // Raised on every path, including cache hits and errors.
            LoadCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        // Cancela o debounce anterior e agenda nova filtragem
        _searchDebounceCts?.Cancel();
        _searchDebounceCts?.Dispose();
        _searchDebounceCts = new CancellationTokenSource();
        var token = _searchDebounceCts.Token;

        // The delay runs off the UI thread, while ApplyFilter runs through the dispatcher because
        // it replaces the bound Emojis. Typing "cat" quickly cancels the runs for "c" and "ca", so
        // the filter runs once, 250 ms after the last key.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(SearchDebounceMs, token);
                // Cancellation is checked here and again inside the dispatcher callback, because a
                // newer keystroke can cancel after the delay has finished.
                if (token.IsCancellationRequested) return;

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (!token.IsCancellationRequested)
                        ApplyFilter();
                });
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    private void ApplyFilter()
    {
        var searchText = SearchText?.Trim() ?? string.Empty;

        List<EmojiItemViewModel> filteredItems;
        // A blank search shows the whole list.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            filteredItems = _cachedItems;
        }
        else
        {
            // Normaliza busca removendo acentos + divide em tokens.
            // Cada token precisa aparecer em Searchable (AND).
            var normalized = RemoveDiacritics(searchText.ToLowerInvariant());
            // Splits on spaces only: "gato feliz" gives ["gato", "feliz"], and an item matches
            // only if its Searchable contains both as ordinal substrings.
            var terms = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            filteredItems = _cachedItems.Where(e =>
                terms.All(t => e.Searchable.Contains(t, StringComparison.Ordinal))).ToList();
        }

        // A new collection is assigned instead of editing the old one, so the whole list changes
        // in a single property notification.
        Emojis = new ObservableCollection<EmojiItemViewModel>(filteredItems);
        IsEmpty = Emojis.Count == 0;
    }

    [RelayCommand]
    private void SelectEmoji(string emoji)
    {
        // Null or empty parameters raise no EmojiSelected.
        if (string.IsNullOrEmpty(emoji))
        {
            return;
        }
        EmojiSelected?.Invoke(this, emoji);
    }

    private static string RemoveDiacritics(string text)
    {
        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // drops; FormC then recomposes what is left, so "coração" becomes "coracao".
        var normalized = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
