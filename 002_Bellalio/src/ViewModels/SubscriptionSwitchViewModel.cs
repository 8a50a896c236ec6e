/*
 * Loads the account's subscriptions into a bindable list, preselects the one matching the account
 * service's current id, and lets the user switch to another. A switch asks the account service to
 * change the current subscription, refreshes the plan label on the main window's view model, and
 * starts log cleanup without waiting for it. It then validates the license and goes to the
 * Connections section, or falls back to the subscription management view. Loading and switching
 * are each wrapped in an action timer; exceptions caught inside are logged and shown as toasts
 * rather than rethrown.
 */
using Bellalio.Helpers;
using Bellalio.Models;
using Bellalio.Services;
using Bellalio.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Bellalio.ViewModels;

public partial class SubscriptionSwitchViewModel : ObservableObject
{
    private readonly IAccountService _accountService;
    private readonly IToastService _toastService;
    private readonly IActionLogService _actionLog;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Optional dependency; when null, no log cleanup runs after a switch.
    /// </summary>
    private readonly ILogRetentionService? _logRetentionService;

    [ObservableProperty]
    private ObservableCollection<SubscriptionData> _subscriptions = new();

    /// <summary>
    /// Changing the selection raises CanExecuteChanged on SwitchCommand, so the switch action is
    /// enabled only while an item is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SwitchCommand))]
    private SubscriptionData? _selectedSubscription;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// HasSubscriptions and ShowEmptyState are always set together as opposites after a successful
    /// load.
    /// </summary>
    [ObservableProperty]
    private bool _hasSubscriptions;

    [ObservableProperty]
    private bool _showEmptyState;

    public SubscriptionSwitchViewModel(
        IAccountService accountService,
        IToastService toastService,
        IActionLogService actionLogService,
        INavigationService navigationService,
        ILogRetentionService? logRetentionService = null)
    {
        _accountService = accountService;
        _toastService = toastService;
        _actionLog = actionLogService;
        _navigationService = navigationService;
        _logRetentionService = logRetentionService;

        // Not awaited, so the constructor returns before the list is filled.
        _ = LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Complete or Fail records the outcome before the using block disposes the timer.
        using var actionTimer = _actionLog.BeginAction(
            "LoadSubscriptionSwitch",
            nameof(SubscriptionSwitchViewModel));

        try
        {
            IsLoading = true;

            var subscriptions = await _accountService.GetAccountSubscriptionsAsync();
            // Assigns a new collection instead of mutating the old one, so the property change
            // notification makes bindings pick up the whole list.
            Subscriptions = new ObservableCollection<SubscriptionData>(subscriptions);
            HasSubscriptions = Subscriptions.Count > 0;
            ShowEmptyState = !HasSubscriptions;

            var currentAssinaturaId = _accountService.CurrentAssinaturaId;
            // Example: current id 7 with listed ids 3 and 7 selects the item with id 7; no current
            // id or no match leaves the selection null.
            SelectedSubscription = currentAssinaturaId.HasValue
                ? Subscriptions.FirstOrDefault(s => s.AssinaturaId == currentAssinaturaId.Value)
                : null;

            // Raised again here because the generated setter does not notify when the selection
            // ends up equal to its previous value.
            SwitchCommand.NotifyCanExecuteChanged();
            actionTimer.Complete();
        }
        catch (Exception ex)
        {
            actionTimer.Fail(ex);
            Serilog.Log.Error(ex, "Erro ao carregar assinaturas da conta");
            _toastService.Error("Erro ao carregar assinaturas.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool CanSwitch()
    {
        return SelectedSubscription != null;
    }

    [RelayCommand(CanExecute = nameof(CanSwitch))]
    private async Task SwitchAsync()
    {
        // A null selection shows a warning and returns before any action timer starts.
        if (SelectedSubscription == null)
        {
            _toastService.Warning("Selecione uma assinatura para trocar.");
            return;
        }

        using var actionTimer = _actionLog.BeginAction(
            "SwitchSubscription",
            nameof(SubscriptionSwitchViewModel));

        try
        {
            // A false result shows an error and returns without completing or failing the timer.
            var switched = await _accountService.SwitchCurrentSubscriptionAsync(SelectedSubscription.AssinaturaId);
            if (!switched)
            {
                _toastService.Error("Não foi possível trocar para a assinatura selecionada.");
                return;
            }

            UpdateCurrentPlanDisplay();
            _toastService.Success($"Assinatura trocada para o plano {SelectedSubscription.PlanoNome}.");

            // Not awaited; the switch flow continues whatever the cleanup does.
            if (_logRetentionService != null)
                _ = _logRetentionService.CleanupOldLogsForCurrentAccountAsync();

            // Só navega para conexões após confirmar que a licença está ativa nesta assinatura.
            var licenseValid = false;
            // A validation exception is only logged as a warning and leaves licenseValid false, so
            // the flow falls back instead of aborting.
            try
            {
                licenseValid = await _accountService.ValidateLicenseAsync();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Falha ao validar licença após troca de assinatura");
            }

            // Navigation to Connections is attempted only when the license is valid; an invalid
            // license or a false navigation result opens the subscription view instead.
            if (!licenseValid || !await _navigationService.NavigateToSectionAsync(AppSection.Connections))
            {
                await _navigationService.NavigateToAsync<SubscriptionViewModel>();
            }

            actionTimer.Complete();
        }
        catch (Exception ex)
        {
            actionTimer.Fail(ex);
            Serilog.Log.Error(ex, "Erro ao trocar assinatura");
            _toastService.Error("Erro ao trocar a assinatura.");
        }
    }

    private void UpdateCurrentPlanDisplay()
    {
        // Does nothing unless the main window's DataContext is a MainViewModel; a blank formatted
        // label becomes the fallback text.
        if (System.Windows.Application.Current?.MainWindow?.DataContext is MainViewModel mainViewModel)
        {
            var label = SubscriptionNameHelper.FormatDisplayName(
                _accountService.CurrentPlan,
                _accountService.CurrentAssinaturaNome);

            mainViewModel.CurrentPlanName = string.IsNullOrWhiteSpace(label)
                ? "Plano não informado"
                : label;
        }
    }
}
