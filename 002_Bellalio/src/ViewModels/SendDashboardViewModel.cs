/*
 * Loads and shows send statistics for a chosen campaign and contact list. On its first successful
 * start it fetches the campaign and list options in parallel, puts an "all" entry with a null id
 * at the top of each, selects both, and runs one load. After that, changing either selection
 * starts a background reload, and the refresh command reloads directly. Every load goes through
 * one method that checks the account and subscription, asks the account service for counts, then
 * works out the percentages, the summary text and the display flags. If a load is requested while
 * another is running, the requests collapse into one follow-up load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bellalio.Models;
using Bellalio.Services;
using Serilog;

namespace Bellalio.ViewModels;

/// <summary>
/// ViewModel for the Send Dashboard (KPIs) page.
/// Loads campaigns, lists and send statistics for the selected filters.
/// </summary>
public partial class SendDashboardViewModel : ObservableObject
{
    #region Private Fields

    private readonly IAccountService _accountService;
    private readonly IToastService _toastService;
    /// <summary>
    /// Set only after the filters are filled and the defaults are chosen. Until then the
    /// selection-change handlers do nothing. If the account is missing or fetching the options
    /// fails, it stays false, so a later call to InitializeAsync can try again.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Several requests made during one running load all set this same flag, so they lead to just
    /// one extra load afterwards.
    /// </summary>
    private bool _reloadPending;

    #endregion

    #region Observable Properties

    [ObservableProperty]
    private ObservableCollection<EnvioCampaignFilterOption> _campaigns = [];

    [ObservableProperty]
    private ObservableCollection<EnvioListFilterOption> _lists = [];

    [ObservableProperty]
    private EnvioCampaignFilterOption? _selectedCampaign;

    [ObservableProperty]
    private EnvioListFilterOption? _selectedList;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _sentCount;

    [ObservableProperty]
    private int _pendingCount;

    [ObservableProperty]
    private int _failedCount;

    [ObservableProperty]
    private string _successRateText = "0%";

    [ObservableProperty]
    private string _failureRateText = "0%";

    [ObservableProperty]
    private string _pendingRateText = "0%";

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Becomes true after the first successful load and is never reset. The error handlers use it
    /// to decide whether to keep the last KPIs on screen.
    /// </summary>
    [ObservableProperty]
    private bool _hasLoadedData;

    [ObservableProperty]
    private bool _hasNoData;

    [ObservableProperty]
    private bool _hasLoadError;

    [ObservableProperty]
    private string _loadErrorMessage = string.Empty;

    /// <summary>
    /// After a successful load this is the opposite of HasNoData: content when TotalCount is above
    /// zero, the empty state when it is zero.
    /// </summary>
    [ObservableProperty]
    private bool _hasContent;

    [ObservableProperty]
    private string _validationMessage = string.Empty;

    [ObservableProperty]
    private bool _hasValidationMessage;

    [ObservableProperty]
    private string _filterSummaryText = string.Empty;

    [ObservableProperty]
    private double _sentRate;

    [ObservableProperty]
    private double _pendingRate;

    [ObservableProperty]
    private double _failedRate;

    #endregion

    #region Constructor

    public SendDashboardViewModel(IAccountService accountService, IToastService toastService)
    {
        _accountService = accountService ?? throw new ArgumentNullException(nameof(accountService));
        _toastService = toastService ?? throw new ArgumentNullException(nameof(toastService));
    }

    #endregion

    #region Commands

    [RelayCommand]
    private async Task InitializeAsync()
    {
        if (_initialized) return;

        // These early returns show nothing to the user, unlike the same checks in
        // LoadDashboardDataAsync, which set a validation message.
        if (!_accountService.HasCurrentAccount || _accountService.CurrentAssinaturaId is null)
        {
            return;
        }

        if (!_accountService.HasActiveSubscription)
        {
            return;
        }

        try
        {
            var campaignTask = _accountService.GetEnvioCampaignOptionsAsync();
            var listTask = _accountService.GetEnvioListaOptionsAsync();

            // Both fetches run at once. Awaiting WhenAll throws if either fails, and a failure is
            // handled by the catch blocks below. Reading Result afterwards does not block because
            // both tasks have finished.
            await Task.WhenAll(campaignTask, listTask);

            var campaigns = new List<EnvioCampaignFilterOption>
            {
                new()
                {
                    // A null id is the "all" marker. It is passed as null to the dashboard query,
                    // and UpdateFilterSummary leaves it out of the summary.
                    CampaignId = null,
                    CampaignName = "Todas"
                }
            };
            campaigns.AddRange(campaignTask.Result);

            Campaigns = new ObservableCollection<EnvioCampaignFilterOption>(campaigns);

            var lists = new List<EnvioListFilterOption>
            {
                new()
                {
                    ListaNomeId = null,
                    DisplayName = "Todas"
                }
            };
            lists.AddRange(listTask.Result);

            Lists = new ObservableCollection<EnvioListFilterOption>(lists);

            // Defaults: all campaigns + all lists
            SelectedCampaign = campaigns[0];
            SelectedList = lists[0];

            // Set after the two selections are assigned, so those assignments do not trigger
            // handler loads. The explicit load below is the only initial one.
            _initialized = true;

            await LoadDashboardDataAsync();
        }
        catch (InvalidOperationException ex)
        {
            Log.Warning(ex, "Erro de validação ao carregar filtros do dashboard");
            // A validation failure shows the exception's own message as a warning. Any other error
            // shows a generic message instead.
            _toastService.Warning(ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao carregar filtros do dashboard de envios");
            _toastService.Error("Erro ao carregar filtros do dashboard.");
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadDashboardDataAsync();
    }

    /// <summary>
    /// Wraps the load for the selection-change handlers, whose discarded task would otherwise leave
    /// an exception unobserved.
    /// </summary>
    private async Task LoadDashboardDataSafeAsync()
    {
        try
        {
            await LoadDashboardDataAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Erro não tratado ao atualizar dashboard");
        }
    }

    #endregion

    #region Private Methods

    partial void OnSelectedCampaignChanged(EnvioCampaignFilterOption? value)
    {
        if (_initialized)
        {
            // fire-and-forget safe refresh
            _ = LoadDashboardDataSafeAsync();
        }
    }

    partial void OnSelectedListChanged(EnvioListFilterOption? value)
    {
        if (_initialized)
        {
            // fire-and-forget safe refresh
            _ = LoadDashboardDataSafeAsync();
        }
    }

    private async Task LoadDashboardDataAsync()
    {
        // A load requested while another is running is not started at once; a single follow-up
        // load runs after the current one ends. It covers refreshes, filter changes and the
        // initial load alike.
        if (IsLoading)
        {
            _reloadPending = true;
            return;
        }

        if (!_accountService.HasCurrentAccount || 
            _accountService.CurrentAssinaturaId is null)
        {
            // Returns without touching the counts or display flags, so any previously loaded
            // figures stay visible next to this message.
            ValidationMessage = "Conta ou assinatura não disponível.";
            HasValidationMessage = true;
            return;
        }

        if (!_accountService.HasActiveSubscription)
        {
            ValidationMessage = "Assinatura não está ativa.";
            HasValidationMessage = true;
            return;
        }

        ValidationMessage = string.Empty;
        HasValidationMessage = false;

        // The old error is cleared before the query, so it does not stay on screen during a new
        // attempt.
        HasLoadError = false;
        LoadErrorMessage = string.Empty;

        IsLoading = true;

        try
        {
            var campaignId = SelectedCampaign?.CampaignId;
            var listaNomeId = SelectedList?.ListaNomeId;

            var dashboard = await _accountService.GetSendDashboardDataAsync(campaignId, listaNomeId);

            TotalCount = dashboard.Total;
            SentCount = dashboard.Enviados;
            PendingCount = dashboard.Pendentes;
            FailedCount = dashboard.Falhas;

            UpdateRates();
            UpdateFilterSummary();

            HasLoadedData = true;
            HasNoData = TotalCount == 0;
            HasLoadError = false;
            LoadErrorMessage = string.Empty;
            HasContent = TotalCount > 0;
        }
        catch (InvalidOperationException ex)
        {
            Log.Warning(ex, "Dados inválidos ao consultar dashboard");
            _toastService.Warning(ex.Message);

            HasLoadError = true;
            LoadErrorMessage = ex.Message;
            HasNoData = false;
            // If an earlier load succeeded, the last KPIs stay on screen with the error. Only a
            // failure before any success resets them to zero.
            if (!HasLoadedData)
            {
                ResetKpis();
                HasContent = false;
            }
        }
        catch (TimeoutException ex)
        {
            Log.Warning(ex, "Timeout ao consultar dashboard");
            _toastService.Error("A consulta demorou demais. Tente novamente.");

            HasLoadError = true;
            LoadErrorMessage = "A consulta demorou demais. Tente novamente.";
            HasNoData = false;
            if (!HasLoadedData)
            {
                ResetKpis();
                HasContent = false;
            }
        }
        catch (OperationCanceledException ex)
        {
            // A cancellation is logged at information level and shows no toast, only the inline
            // message.
            Log.Information(ex, "Consulta do dashboard cancelada");

            HasLoadError = true;
            LoadErrorMessage = "A consulta foi cancelada.";
            HasNoData = false;
            if (!HasLoadedData)
            {
                ResetKpis();
                HasContent = false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao carregar dados do dashboard de envios");
            _toastService.Error("Erro ao carregar dados do dashboard.");

            HasLoadError = true;
            LoadErrorMessage = "Erro ao carregar dados do dashboard. Tente novamente.";
            HasNoData = false;
            if (!HasLoadedData)
            {
                ResetKpis();
                HasContent = false;
            }
        }
        finally
        {
            // IsLoading is cleared before the pending check, so the follow-up load below is not
            // itself queued.
            IsLoading = false;
        }

        if (_reloadPending)
        {
            _reloadPending = false;
            // The follow-up reads the current selections, so it reflects the latest filters. A
            // request that arrives during it queues one more load.
            await LoadDashboardDataAsync();
        }
    }

    private void UpdateRates()
    {
        // This guard avoids dividing by zero. With no sends, every rate shows "0%" and every bar
        // is empty.
        if (TotalCount == 0)
        {
            SuccessRateText = "0%";
            FailureRateText = "0%";
            PendingRateText = "0%";
            SentRate = 0d;
            PendingRate = 0d;
            FailedRate = 0d;
            return;
        }

        // Each rate is counted against TotalCount on its own. For example, 45 sent of 60 gives
        // "75.00%". The N2 format rounds to two decimals using the current culture, so the decimal
        // separator can be a comma.
        SuccessRateText = $"{(double)SentCount / TotalCount * 100:N2}%";
        FailureRateText = $"{(double)FailedCount / TotalCount * 100:N2}%";
        PendingRateText = $"{(double)PendingCount / TotalCount * 100:N2}%";
        
        // Atualiza valores para as barras de progresso (0-100)
        SentRate = (double)SentCount / TotalCount * 100;
        // The bar values are not rounded, and each one lies between 0 and 100 when the count does
        // not exceed the total.
        PendingRate = (double)PendingCount / TotalCount * 100;
        FailedRate = (double)FailedCount / TotalCount * 100;
    }

    private void UpdateFilterSummary()
    {
        var parts = new List<string>();

        if (SelectedCampaign is not null && SelectedCampaign.CampaignId.HasValue)
        {
            parts.Add(SelectedCampaign.CampaignName);
        }

        if (SelectedList is not null && SelectedList.ListaNomeId.HasValue)
        {
            parts.Add(SelectedList.DisplayName);
        }

        FilterSummaryText = parts.Count > 0
            ? string.Join("  •  ", parts)
            : "Todos os envios";
    }

    /// <summary>
    /// This also clears HasNoData and HasContent, so a failed first load shows only the error
    /// state, not the empty state.
    /// </summary>
    private void ResetKpis()
    {
        TotalCount = 0;
        SentCount = 0;
        PendingCount = 0;
        FailedCount = 0;
        SuccessRateText = "0%";
        FailureRateText = "0%";
        PendingRateText = "0%";
        SentRate = 0d;
        PendingRate = 0d;
        FailedRate = 0d;
        HasNoData = false;
        HasContent = false;
    }

    #endregion
}
