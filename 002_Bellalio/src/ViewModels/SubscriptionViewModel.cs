/*
 * Lists the account's subscriptions and marks those that have an open payment. It drives three
 * flows through modal windows owned by the main window: renewing a subscription, completing a
 * pending payment, and contracting a new subscription. Renewal and payment completion first
 * re-fetch the subscriptions to confirm the chosen one still exists. The windows open in sequence,
 * and a cancelled dialog ends the flow without changes. A confirmed payment refreshes the main
 * window's plan label and reloads the list. LoadAsync reports success as a bool, while each
 * command handler catches exceptions and shows an error toast.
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
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Bellalio.ViewModels;

/// <summary>
/// ViewModel para gestão de assinatura do cliente
/// </summary>
public partial class SubscriptionViewModel : ObservableObject
{
    private readonly IAccountService _accountService;
    private readonly IComputerIdentityService _computerIdentity;
    private readonly IToastService _toastService;
    private readonly IActionLogService _actionLog;
    private readonly IPaymentService _paymentService;

    /// <summary>
    /// A single fixed instance that is cleared and refilled in place, so bindings keep the same
    /// object across reloads.
    /// </summary>
    public ObservableCollection<SubscriptionData> Subscriptions { get; } = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _hasSubscriptions;

    [ObservableProperty]
    private bool _showEmptyState;

    [ObservableProperty]
    private string _computerName = string.Empty;

    public SubscriptionViewModel(
        IAccountService accountService,
        IComputerIdentityService computerIdentity,
        IToastService toastService,
        IActionLogService actionLogService,
        IPaymentService paymentService)
    {
        _accountService = accountService;
        _computerIdentity = computerIdentity;
        _toastService = toastService;
        _actionLog = actionLogService;
        _paymentService = paymentService;

        // Not awaited, and its bool result is ignored here.
        _ = LoadAsync();
    }

    /// <summary>
    /// Carrega assinaturas do cliente atual
    /// </summary>
    public async Task<bool> LoadAsync(CancellationToken ct = default)
    {
        using var actionTimer = _actionLog.BeginAction(
            "LoadSubscriptions",
            nameof(SubscriptionViewModel));

        try
        {
            IsLoading = true;

            var identity = await _computerIdentity.GetOrCreateIdentityAsync(ct);
            ComputerName = identity.PassId;

            // Cleared before the fetches, so a failing fetch leaves the list empty while the catch
            // shows the empty state.
            Subscriptions.Clear();

            var subscriptions = await _accountService.GetAccountSubscriptionsAsync(ct);
            // Open payments are keyed by subscription id. For example, an entry for key 12 marks
            // subscription 12 with HasOpenPayment and copies that charge's plan id onto it.
            var openPayments = await _paymentService.GetOpenPaymentsByAssinaturaAsync(ct);

            foreach (var subscription in subscriptions)
            {
                if (openPayments.TryGetValue(subscription.AssinaturaId, out var openPayment))
                {
                    subscription.HasOpenPayment = true;
                    subscription.OpenPaymentPlanoId = openPayment.PlanoId;
                }

                Subscriptions.Add(subscription);
            }

            HasSubscriptions = Subscriptions.Count > 0;
            ShowEmptyState = !HasSubscriptions;

            actionTimer.Complete();
            return true;
        }
        catch (Exception ex)
        {
            // On failure the method returns false and forces the empty state instead of
            // rethrowing.
            actionTimer.Fail(ex);
            Serilog.Log.Error(ex, "Erro ao carregar assinaturas");
            HasSubscriptions = false;
            ShowEmptyState = true;
            return false;
        }
        finally
        {
            // Runs on both the success and the failure path, so the loading flag never stays set.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RenewAsync(SubscriptionData? subscription)
    {
        // The command parameter is the list item; a null item shows a warning and stops.
        if (subscription == null)
        {
            _toastService.Show("Selecione uma assinatura para renovar.", ToastType.Warning);
            return;
        }

        try
        {
            var currentSubscriptions = await _accountService.GetAccountSubscriptionsAsync();
            // The displayed item may be stale, so it is matched by id against a fresh server list.
            // A missing match shows a warning and reloads so the item disappears.
            var validSubscription = currentSubscriptions.FirstOrDefault(s => s.AssinaturaId == subscription.AssinaturaId);
            if (validSubscription == null)
            {
                _toastService.Show("A assinatura selecionada não está mais disponível para renovação.", ToastType.Warning);
                await LoadAsync();
                return;
            }

            // Renewability is read from the fresh copy, not from the displayed item.
            if (!validSubscription.IsRenewable)
            {
                _toastService.Show("Esta assinatura não está disponível para renovação.", ToastType.Warning);
                return;
            }

            var plans = await _accountService.GetPlansAsync();
            if (plans.Count == 0)
            {
                _toastService.Show("Nenhum plano disponível para renovação no momento.", ToastType.Warning);
                return;
            }

            var planWindow = new PlanSelectionWindow(plans)
            {
                Owner = Application.Current?.MainWindow
            };

            // Cancelling, or closing without a chosen plan, ends the flow before any name change
            // or payment.
            if (planWindow.ShowDialog() != true || planWindow.SelectedPlan == null)
                return;

            // The third argument prefills the dialog with the subscription's current name.
            var nameWindow = new SubscriptionNameWindow(null, null, validSubscription.Nome)
            {
                Owner = Application.Current?.MainWindow
            };

            if (nameWindow.ShowDialog() != true)
                return;

            // The name is sent only when it is non-blank and differs ordinally from the trimmed
            // current name. For example, " Loja " against "Loja" sends nothing, and a blank entry
            // keeps the existing name. A failed update stops before payment.
            var renewedSubscriptionName = nameWindow.SubscriptionName?.Trim();
            if (!string.IsNullOrWhiteSpace(renewedSubscriptionName) &&
                !string.Equals(renewedSubscriptionName, validSubscription.Nome?.Trim(), StringComparison.Ordinal))
            {
                var nameUpdated = await _accountService.UpdateSubscriptionNameAsync(validSubscription.AssinaturaId, renewedSubscriptionName);
                if (!nameUpdated)
                {
                    _toastService.Show("Não foi possível atualizar o nome da assinatura.", ToastType.Error);
                    return;
                }
            }

            // Payment is tied to the chosen plan and this subscription id; only a true dialog
            // result counts as confirmed.
            var paymentWindow = new PixPaymentWindow(_paymentService, planWindow.SelectedPlan, validSubscription.AssinaturaId)
            {
                Owner = Application.Current?.MainWindow
            };

            if (paymentWindow.ShowDialog() == true)
            {
                UpdateCurrentPlanDisplay();
                _toastService.Show("Pagamento confirmado. Assinatura renovada.", ToastType.Success);
                await LoadAsync();
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Erro ao renovar assinatura");
            _toastService.Show("Erro ao processar a renovação da assinatura.", ToastType.Error);
        }
    }

    [RelayCommand]
    private async Task CompletePaymentAsync(SubscriptionData? subscription)
    {
        if (subscription == null)
        {
            _toastService.Show("Selecione uma assinatura para concluir o pagamento.", ToastType.Warning);
            return;
        }

        try
        {
            var currentSubscriptions = await _accountService.GetAccountSubscriptionsAsync();
            var validSubscription = currentSubscriptions.FirstOrDefault(s => s.AssinaturaId == subscription.AssinaturaId);
            if (validSubscription == null)
            {
                _toastService.Show("A assinatura selecionada não está mais disponível.", ToastType.Warning);
                await LoadAsync();
                return;
            }

            // The plan is taken from the fresh copy's pending plan, then the displayed item's
            // pending plan, and only then the subscription's own plan. Example: fresh null,
            // displayed 5, own 2 gives plan 5.
            var planId = validSubscription.OpenPaymentPlanoId ?? subscription.OpenPaymentPlanoId ?? validSubscription.PlanoId;
            var plan = await _accountService.GetPlanByIdAsync(planId);
            // A plan id that resolves to no plan shows an error and opens no payment window.
            if (plan == null)
            {
                _toastService.Show("Plano da cobrança pendente não encontrado.", ToastType.Error);
                return;
            }

            var paymentWindow = new PixPaymentWindow(_paymentService, plan, validSubscription.AssinaturaId)
            {
                Owner = Application.Current?.MainWindow
            };

            if (paymentWindow.ShowDialog() == true)
            {
                UpdateCurrentPlanDisplay();
                _toastService.Show("Pagamento confirmado. Assinatura atualizada.", ToastType.Success);
                await LoadAsync();
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Erro ao concluir pagamento da assinatura");
            _toastService.Show("Erro ao concluir o pagamento.", ToastType.Error);
        }
    }

    [RelayCommand]
    private async Task ContractAsync()
    {
        try
        {
            // The new-subscription flow runs in this order: choose a plan, name the subscription,
            // create a pending subscription for this computer's identity, then pay.
            var availablePlans = await _accountService.GetPlansAsync();
            if (availablePlans.Count == 0)
            {
                _toastService.Show("Nenhum plano disponível para contratação no momento.", ToastType.Warning);
                return;
            }

            var planWindow = new PlanSelectionWindow(availablePlans)
            {
                Owner = Application.Current?.MainWindow
            };

            if (planWindow.ShowDialog() != true || planWindow.SelectedPlan == null)
                return;

            // No prefill values are passed, so the name dialog starts empty.
            var nameWindow = new SubscriptionNameWindow(null, null, null)
            {
                Owner = Application.Current?.MainWindow
            };

            if (nameWindow.ShowDialog() != true)
                return;

            var nomeInformado = nameWindow.SubscriptionName?.Trim();

            var identity = await _computerIdentity.GetOrCreateIdentityAsync();

            // A blank or whitespace name is passed as null.
            var subscriptionCreated = await _accountService.CreateNewPendingPaidSubscriptionAsync(
                identity.CodeId,
                identity.PassId,
                planWindow.SelectedPlan.Id,
                string.IsNullOrWhiteSpace(nomeInformado) ? null : nomeInformado);
            // If creation fails, the flow stops before the payment window opens.
            if (!subscriptionCreated)
            {
                _toastService.Show("Não foi possível criar a nova assinatura.", ToastType.Error);
                return;
            }

            // Unlike renewal and pending payment, no subscription id is passed, only the plan.
            var paymentWindow = new PixPaymentWindow(_paymentService, planWindow.SelectedPlan)
            {
                Owner = Application.Current?.MainWindow
            };

            if (paymentWindow.ShowDialog() == true)
            {
                UpdateCurrentPlanDisplay();
                _toastService.Show("Pagamento confirmado. Nova assinatura ativada.", ToastType.Success);
                await LoadAsync();
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Erro ao contratar nova assinatura");
            _toastService.Show("Erro ao contratar uma nova assinatura.", ToastType.Error);
        }
    }

    private void UpdateCurrentPlanDisplay()
    {
        // Applies only when the main window's DataContext is a MainViewModel. The label comes from
        // the account service's current plan and name, and a blank result becomes the fallback
        // text.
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
