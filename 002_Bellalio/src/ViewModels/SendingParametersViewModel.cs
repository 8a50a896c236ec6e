/*
 * Backs a dialog for editing sending parameters: a global message limit, retries, an error action,
 * auto-pause, two filter switches and per-day sending windows. Initialize or the constructor fill
 * the bindable fields, and any later edit to a manual field switches the profile to Custom. Edits
 * to the global limit or to any window row recompute an average-time figure shown in minutes.
 * Apply or TryBuildParameters validate the fields; BuildParameters turns the fields into a
 * SendingParameters, deriving min/max intervals from that figure. Two suppress flags are set while
 * fields are bulk-loaded, so those writes do not count as manual edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Bellalio.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bellalio.ViewModels;

public partial class SendingParametersViewModel : ObservableObject
{
    /// <summary>
    /// Holds what Clone returns for the parameters given to Initialize; until then it is a fresh
    /// default instance.
    /// </summary>
    private SendingParameters _originalParameters;

    /// <summary>
    /// While either flag is true, OnPropertyChanged ignores every change, including the
    /// recalculation it would do for MaxMessagesText.
    /// </summary>
    private bool _suppressProfileChange;
    private bool _suppressCustomSwitch;

    /// <summary>
    /// Properties whose change counts as a manual edit and forces SelectedProfile to Custom; the
    /// window rows are not listed here and are tracked through OnJanelaItemChanged.
    /// </summary>
    private static readonly HashSet<string> ManualFieldNames = new()
    {
        nameof(MaxMessagesText),
        nameof(MaxRetriesText),
        nameof(AutoPauseAfterText),
        nameof(SendOnlyToValid),
        nameof(IgnoreDuplicates),
        nameof(SelectedErrorActionItem),
    };

    /// <summary>
    /// Raised with true only after Apply's validation passes, and with false by Cancel.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    /// <summary>
    /// PropertyChanged is subscribed before ApplyDefaultValues runs, which is why that method
    /// raises both suppress flags while it writes the fields.
    /// </summary>
    public SendingParametersViewModel()
    {
        _selectedProfile = SendingProfile.Balanced;
        _maxMessagesText = "20";
        _maxRetriesText = "2";
        _autoPauseAfterText = "";
        _sendOnlyToValid = true;
        _ignoreDuplicates = true;
        _maxMessagesError = string.Empty;
        _maxRetriesError = string.Empty;
        _autoPauseError = string.Empty;
        _janelasError = string.Empty;
        _tempoMedioTexto = "0";

        // 48 half-hour slots as text, e.g. i = 3 gives 90 minutes, shown as "01:30"; the last slot
        // is "23:30".
        HorariosItems = Enumerable.Range(0, 48)
            .Select(i => TimeSpan.FromMinutes(i * 30).ToString(@"hh\:mm"))
            .ToList();

        // Choices "1" through "250" as strings.
        MaxEnvioItems = Enumerable.Range(1, 250).Select(i => i.ToString()).ToList();

        Janelas = new ObservableCollection<AgendamentoJanelaItem>();

        // Retry is the first entry, so it is the fallback when LoadFromParameters finds no
        // matching action.
        ErrorActionItems = new List<ErrorActionItem>
        {
            new(ErrorAction.Retry, "Tentar novamente"),
            new(ErrorAction.Skip, "Ignorar"),
            new(ErrorAction.Pause, "Pausar"),
            new(ErrorAction.Stop, "Parar"),
        };

        _originalParameters = new SendingParameters();
        PropertyChanged += OnPropertyChanged;
        ApplyDefaultValues();
    }

    // ── Profile selection ────────────────────────────────────────────

    [RelayCommand]
    private void SelectProfile(SendingProfile profile)
    {
        SelectedProfile = profile;
    }

    /// <summary>
    /// Runs whenever the profile value changes, from a command, a manual edit or a bulk load, and
    /// marks the profile as custom in each case.
    /// </summary>
    partial void OnSelectedProfileChanged(SendingProfile value)
    {
        IsCustomProfile = true;
    }

    /// <summary>
    /// Setting _suppressProfileChange around the assignment keeps the nested notifications for
    /// SelectedProfile and IsCustomProfile out of this handler.
    /// </summary>
    private void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_suppressProfileChange || _suppressCustomSwitch) return;

        if (e.PropertyName != null && ManualFieldNames.Contains(e.PropertyName))
        {
            _suppressProfileChange = true;
            SelectedProfile = SendingProfile.Custom;
            _suppressProfileChange = false;
        }

        // Runs even when the profile switch above also ran, since the global limit feeds the
        // average-time figure.
        if (e.PropertyName == nameof(MaxMessagesText))
            RecalcularTempoMedio();
    }

    // ── Data sources ─────────────────────────────────────────────────

    public IReadOnlyList<string> HorariosItems { get; }
    public IReadOnlyList<string> MaxEnvioItems { get; }
    public ObservableCollection<AgendamentoJanelaItem> Janelas { get; }
    public List<ErrorActionItem> ErrorActionItems { get; }

    // ── Initialization ───────────────────────────────────────────────

    public void Initialize(SendingParameters currentParameters)
    {
        _originalParameters = currentParameters.Clone();
        LoadFromParameters(currentParameters);
    }

    /// <summary>
    /// Both flags are cleared in finally so a throwing setter cannot leave the manual-edit tracking
    /// switched off for good.
    /// </summary>
    private void LoadFromParameters(SendingParameters p)
    {
        _suppressProfileChange = true;
        _suppressCustomSwitch = true;
        try
        {
            // Always restore per-field values — never auto-apply a profile
            SelectedProfile = SendingProfile.Custom;
            IsCustomProfile = true;

            // Per-field values — always shown, never overwritten by profile
            MaxMessagesText = p.MaxMessages > 0 ? p.MaxMessages.ToString() : "";
            MaxRetriesText = p.MaxRetries.ToString();
            SelectedErrorActionItem = ErrorActionItems.FirstOrDefault(x => x.Value == p.ErrorAction)
                                      ?? ErrorActionItems[0];
            AutoPauseAfterText = p.AutoPauseAfter > 0 ? p.AutoPauseAfter.ToString() : "";
            SendOnlyToValid = p.SendOnlyToValid;
            IgnoreDuplicates = p.IgnoreDuplicates;

            // Schedule window
            LoadJanelas(p.Janelas);
            // Needed explicitly because the suppressed handler will not recalculate after
            // MaxMessagesText is set.
            RecalcularTempoMedio();
        }
        finally
        {
            _suppressCustomSwitch = false;
            _suppressProfileChange = false;
        }
    }

    /// <summary>
    /// Handlers are detached before Clear so discarded rows no longer trigger recalculation.
    /// </summary>
    private void LoadJanelas(List<AgendamentoJanela>? source)
    {
        foreach (var item in Janelas)
            DetachItem(item);
        Janelas.Clear();

        // Builds seven groups in day order. A day without windows gets one blank, inactive,
        // non-removable row; a day with windows gets one row per window, where only the first row
        // of each day cannot be removed. Two windows for day 3 give two rows for that day, and the
        // list then holds 8 rows in all.
        for (var dia = 1; dia <= 7; dia++)
        {
            var janelas = (source ?? []).Where(j => j.Dia == dia).ToList();
            if (janelas.Count == 0)
            {
                var padrao = CreateItem(dia, false, null);
                padrao.PodeRemover = false;
                Janelas.Add(padrao);
            }
            else
            {
                for (var i = 0; i < janelas.Count; i++)
                {
                    // The first row takes its active state from the constructor argument, while
                    // later rows receive it from the assignment below.
                    var item = CreateItem(dia, i == 0 && janelas[i].IsAtiva, janelas[i]);
                    if (i > 0)
                        item.IsAtivo = janelas[i].IsAtiva;
                    item.PodeRemover = i > 0;
                    Janelas.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Text fields are filled before the handler is attached, so building a row does not trigger a
    /// recalculation per field.
    /// </summary>
    private AgendamentoJanelaItem CreateItem(int dia, bool isActive, AgendamentoJanela? janela)
    {
        var item = new AgendamentoJanelaItem
        {
            Dia = dia,
            IsAtivo = isActive,
        };
        item.InicioText = janela?.InicioText ?? string.Empty;
        item.FimText = janela?.FimText ?? string.Empty;
        // A missing window or a limit of 0 or less shows an empty box.
        item.MaxMensagensText = janela != null && janela.MaxMensagens > 0
            ? janela.MaxMensagens.ToString()
            : string.Empty;
        item.PropertyChanged += OnJanelaItemChanged;
        return item;
    }

    private void DetachItem(AgendamentoJanelaItem item)
    {
        item.PropertyChanged -= OnJanelaItemChanged;
    }

    private void OnJanelaItemChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the fields that BuildJanela reads cause a recalculation.
        if (e.PropertyName is nameof(AgendamentoJanelaItem.IsAtivo)
            or nameof(AgendamentoJanelaItem.InicioText)
            or nameof(AgendamentoJanelaItem.FimText)
            or nameof(AgendamentoJanelaItem.MaxMensagensText))
            RecalcularTempoMedio();
    }

    // ── Janelas add/remove ───────────────────────────────────────────

    [RelayCommand]
    private void AddJanela(AgendamentoJanelaItem? item)
    {
        // The new row is a removable copy of the clicked one and is inserted directly after it,
        // keeping rows grouped by day.
        if (item == null) return;
        var index = Janelas.IndexOf(item);
        if (index < 0) return;

        var nova = CreateItem(item.Dia, item.IsAtivo, null);
        nova.InicioText = item.InicioText;
        nova.FimText = item.FimText;
        nova.MaxMensagensText = item.MaxMensagensText;
        nova.PodeRemover = true;

        Janelas.Insert(index + 1, nova);
        RecalcularTempoMedio();
    }

    [RelayCommand]
    private void RemoveJanela(AgendamentoJanelaItem? item)
    {
        // The first row of a day is never removable, and a day's last row is kept even if flagged
        // removable.
        if (item == null || !item.PodeRemover) return;

        var janelasDoDia = Janelas.Where(j => j.Dia == item.Dia).ToList();
        if (janelasDoDia.Count <= 1) return;

        DetachItem(item);
        Janelas.Remove(item);

        var restantes = Janelas
            .Where(j => j.Dia == item.Dia)
            .ToList();
        // Restores the rule that only the first remaining row of the day is non-removable.
        for (var i = 0; i < restantes.Count; i++)
            restantes[i].PodeRemover = i > 0;

        RecalcularTempoMedio();
    }

    // ── Tempo médio calculation ──────────────────────────────────────

    public void RecalcularTempoMedio()
    {
        // Unparseable or empty text leaves mensagens at 0.
        int.TryParse(MaxMessagesText, out var mensagens);
        var janelas = Janelas
            .Select(BuildJanela)
            .Where(j => j != null)
            .Select(j => j!)
            .ToList();

        // When no active window has its own limit, each window inherits the global limit; with
        // global 20 and two windows without limits, both get 20.
        if (janelas.All(j => j.MaxMensagens <= 0) && mensagens > 0)
            foreach (var janela in janelas)
                janela.MaxMensagens = mensagens;

        var segundos = Agendamento.CalcularTempoMedio(janelas, mensagens);
        // The result is treated as seconds and rounded to whole minutes with .NET's default
        // to-even rounding; any positive value shows at least 1. 90 gives 2, 150 gives 2 (2.5
        // rounds to even), 20 gives 1.
        var minutos = segundos > 0 ? Math.Max(1, (int)Math.Round(segundos / 60.0)) : 0;
        TempoMedioTexto = minutos.ToString();
    }

    /// <summary>
    /// Yields null for rows that are inactive, have an unparseable time, or start at or after their
    /// end; such rows never take part in the calculation or in BuildParameters.
    /// </summary>
    private AgendamentoJanela? BuildJanela(AgendamentoJanelaItem item)
    {
        if (!item.IsAtivo) return null;
        if (!TryParseTime(item.InicioText, out var inicio)) return null;
        if (!TryParseTime(item.FimText, out var fim)) return null;
        if (inicio >= fim) return null;

        // An unparseable limit gives 0, and negatives are clamped to 0, meaning "no own limit".
        int.TryParse(item.MaxMensagensText, out var max);
        return new AgendamentoJanela
        {
            Dia = item.Dia,
            Inicio = inicio,
            Fim = fim,
            MaxMensagens = Math.Max(0, max),
        };
    }

    // ── Default values / profiles ──────────────────────────────────

    private void ApplyDefaultValues()
    {
        _suppressCustomSwitch = true;
        _suppressProfileChange = true;
        try
        {
            SelectedProfile = SendingProfile.Custom;
            IsCustomProfile = true;

            MaxMessagesText = "20";
            MaxRetriesText = "2";
            SelectedErrorActionItem = ErrorActionItems.First(x => x.Value == ErrorAction.Retry);
            AutoPauseAfterText = "";
            SendOnlyToValid = true;
            IgnoreDuplicates = true;

            LoadJanelas(null);
            RecalcularTempoMedio();
        }
        finally
        {
            _suppressCustomSwitch = false;
            _suppressProfileChange = false;
        }
    }

    [RelayCommand]
    private void RestoreDefaults()
    {
        // Errors are cleared afterwards so messages from an earlier failed Apply disappear with
        // the reset.
        ApplyDefaultValues();
        ClearAllErrors();
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(this, false);
    }

    [RelayCommand]
    private void Apply()
    {
        // Old messages are cleared first, so only problems found by this pass stay visible.
        ClearAllErrors();
        if (!ValidateAll()) return;
        CloseRequested?.Invoke(this, true);
    }

    /// <summary>
    /// Performs no validation itself; TryBuildParameters runs ValidateAll first, and Apply does the
    /// same before raising CloseRequested.
    /// </summary>
    public SendingParameters BuildParameters()
    {
        int.TryParse(MaxMessagesText, out var maxMessages);
        int.TryParse(MaxRetriesText, out var maxRetries);
        int.TryParse(AutoPauseAfterText, out var autoPauseAfter);
        // Reads the displayed, already rounded minutes, so intervals come from whole minutes
        // rather than the raw value of the calculation.
        int.TryParse(TempoMedioTexto, out var minutos);
        var tempoMedioSegundos = minutos > 0 ? minutos * 60 : 0;

        var janelas = Janelas
            .Select(BuildJanela)
            .Where(j => j != null)
            .Select(j => j!)
            .ToList();

        // Same inheritance rule as in RecalcularTempoMedio, so stored windows match what the
        // figure was computed from.
        if (janelas.All(j => j.MaxMensagens <= 0) && maxMessages > 0)
            foreach (var janela in janelas)
                janela.MaxMensagens = maxMessages;

        // Calculate min/max interval from average time (±20%)
        var minIntervalSeconds = tempoMedioSegundos > 0
            ? Math.Max(1, (int)Math.Floor(tempoMedioSegundos * 0.8))
            : 0;
        // Both bounds are 0 when there is no average. With 5 minutes, 300 seconds gives min
        // floor(240) = 240 and max ceil(360) = 360; with 1 minute, 60 gives 48 and 72.
        var maxIntervalSeconds = tempoMedioSegundos > 0
            ? Math.Max(minIntervalSeconds, (int)Math.Ceiling(tempoMedioSegundos * 1.2))
            : 0;

        // Profile is always Custom. AllowedStartTime and AllowedEndTime come from the first valid
        // window in day order, or zero when there is none.
        return new SendingParameters
        {
            Profile = SendingProfile.Custom,
            MinIntervalSeconds = minIntervalSeconds,
            MaxIntervalSeconds = maxIntervalSeconds,
            MaxMessages = maxMessages,
            AllowedStartTime = janelas.FirstOrDefault()?.Inicio ?? TimeSpan.Zero,
            AllowedEndTime = janelas.FirstOrDefault()?.Fim ?? TimeSpan.Zero,
            MaxRetries = maxRetries,
            ErrorAction = SelectedErrorActionItem?.Value ?? ErrorAction.Retry,
            AutoPauseAfter = autoPauseAfter,
            SendOnlyToValid = SendOnlyToValid,
            IgnoreDuplicates = IgnoreDuplicates,
            TempoMedioSegundos = tempoMedioSegundos,
            Janelas = janelas,
        };
    }

    /// <summary>
    /// On failure the out value is a default instance and the error properties hold the messages.
    /// </summary>
    public bool TryBuildParameters(out SendingParameters parameters)
    {
        ClearAllErrors();
        if (!ValidateAll())
        {
            parameters = new SendingParameters();
            return false;
        }

        parameters = BuildParameters();
        return true;
    }

    /// <summary>
    /// Each field check runs and sets its own message, but the window loop stops at its first bad
    /// active row.
    /// </summary>
    private bool ValidateAll()
    {
        var valid = true;

        // An empty global limit is allowed; a filled one must be a positive integer.
        if (!string.IsNullOrWhiteSpace(MaxMessagesText)
            && (!int.TryParse(MaxMessagesText, out var maxMessages) || maxMessages <= 0))
        {
            MaxMessagesError = "O limite deve ser maior que zero ou deixe vazio para sem limite.";
            HasMaxMessagesError = true;
            valid = false;
        }

        // Only active rows are checked; inactive rows may hold any text.
        var algumaJanelaAtiva = false;
        foreach (var janelaItem in Janelas.Where(j => j.IsAtivo))
        {
            if (!TryParseTime(janelaItem.InicioText, out var inicio))
            {
                JanelasError = "Informe um horário inicial válido (HH:mm).";
                HasJanelasError = true;
                valid = false;
                break;
            }
            if (!TryParseTime(janelaItem.FimText, out var fim))
            {
                JanelasError = "Informe um horário final válido (HH:mm).";
                HasJanelasError = true;
                valid = false;
                break;
            }
            if (inicio >= fim)
            {
                JanelasError = $"O horário inicial deve ser anterior ao final ({AgendamentoJanela.NomeDia(janelaItem.Dia)}).";
                HasJanelasError = true;
                valid = false;
                break;
            }
            // Unlike the global limit, a window limit of 0 passes here and means "no own limit".
            if (!string.IsNullOrWhiteSpace(janelaItem.MaxMensagensText)
                && (!int.TryParse(janelaItem.MaxMensagensText, out var max) || max < 0))
            {
                JanelasError = $"Máximo de mensagens inválido ({AgendamentoJanela.NomeDia(janelaItem.Dia)}).";
                HasJanelasError = true;
                valid = false;
                break;
            }
            algumaJanelaAtiva = true;
        }

        // The "no active window" message only appears when every earlier check passed, so it never
        // replaces a more specific message.
        if (valid && !algumaJanelaAtiva)
        {
            JanelasError = "Selecione pelo menos um dia com horário de envio.";
            HasJanelasError = true;
            valid = false;
        }

        // Retries are required: empty text fails to parse and is rejected, while 0 is accepted.
        if (!int.TryParse(MaxRetriesText, out var maxRetries) || maxRetries < 0)
        {
            MaxRetriesError = "Informe um número válido de tentativas (0 ou maior).";
            HasMaxRetriesError = true;
            valid = false;
        }

        if (!string.IsNullOrWhiteSpace(AutoPauseAfterText)
            && (!int.TryParse(AutoPauseAfterText, out var autoPause) || autoPause < 0))
        {
            AutoPauseError = "Informe uma quantidade válida (0 ou maior) ou deixe vazio.";
            HasAutoPauseError = true;
            valid = false;
        }

        return valid;
    }

    /// <summary>
    /// Whitespace around the text is trimmed and only the exact hours-colon-minutes pattern is
    /// accepted, parsed with the invariant culture.
    /// </summary>
    private static bool TryParseTime(string? text, out TimeSpan result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        return TimeSpan.TryParseExact(text.Trim(), @"hh\:mm",
            CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Resets every message and its flag together so the view never shows a flag without text.
    /// </summary>
    private void ClearAllErrors()
    {
        MaxMessagesError = string.Empty;
        HasMaxMessagesError = false;
        MaxRetriesError = string.Empty;
        HasMaxRetriesError = false;
        AutoPauseError = string.Empty;
        HasAutoPauseError = false;
        JanelasError = string.Empty;
        HasJanelasError = false;
    }

    // ── Bindable properties ──────────────────────────────────────────

    [ObservableProperty]
    private SendingProfile _selectedProfile;

    [ObservableProperty]
    private bool _isCustomProfile;

    /// <summary>
    /// Empty means no limit; BuildParameters then stores 0.
    /// </summary>
    [ObservableProperty]
    private string _maxMessagesText;

    [ObservableProperty]
    private string _maxRetriesText;

    [ObservableProperty]
    private ErrorActionItem? _selectedErrorActionItem;

    /// <summary>
    /// Empty means no auto-pause; BuildParameters stores 0 after a failed parse.
    /// </summary>
    [ObservableProperty]
    private string _autoPauseAfterText;

    [ObservableProperty]
    private bool _sendOnlyToValid;

    [ObservableProperty]
    private bool _ignoreDuplicates;

    /// <summary>
    /// Each error text is paired with a Has...Error flag that ValidateAll sets and ClearAllErrors
    /// resets.
    /// </summary>
    [ObservableProperty]
    private string _maxMessagesError;

    [ObservableProperty]
    private bool _hasMaxMessagesError;

    [ObservableProperty]
    private string _maxRetriesError;

    [ObservableProperty]
    private bool _hasMaxRetriesError;

    [ObservableProperty]
    private string _autoPauseError;

    [ObservableProperty]
    private bool _hasAutoPauseError;

    [ObservableProperty]
    private string _janelasError;

    [ObservableProperty]
    private bool _hasJanelasError;

    /// <summary>
    /// Whole minutes as text, written only by RecalcularTempoMedio and read back by
    /// BuildParameters.
    /// </summary>
    [ObservableProperty]
    private string _tempoMedioTexto;
}
