/*
 * Loads and saves the log retention period, in days, for the current account's
 * CurrentAssinaturaId. Loading starts unawaited from the constructor. It falls back to
 * SettingsService.DefaultLogRetentionDays when there is no account or no CurrentAssinaturaId.
 * Saving requires both of these and a value of at least 1. Both operations are wrapped in an
 * action-log entry, ignore calls made while they are already running, and report failures through
 * toasts and Serilog. After a successful save, old logs are pruned in the background when a
 * retention service was supplied.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bellalio.Services;

namespace Bellalio.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settingsService;
    private readonly IAccountService _accountService;
    private readonly IToastService _toastService;
    private readonly IActionLogService _actionLog;
    /// <summary>
    /// This service is optional; without it, saving still stores the value but no old logs are
    /// removed.
    /// </summary>
    private readonly ILogRetentionService? _logRetentionService;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private int _logRetentionDays = SettingsService.DefaultLogRetentionDays;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Only SaveAsync sets this value, to "Success" or "Error"; LoadAsync clears the message but
    /// leaves the severity unchanged.
    /// </summary>
    [ObservableProperty]
    private string _statusSeverity = string.Empty;

    public SettingsViewModel(
        ISettingsService settingsService,
        IAccountService accountService,
        IToastService toastService,
        IActionLogService actionLogService,
        ILogRetentionService? logRetentionService = null)
    {
        _settingsService = settingsService;
        _accountService = accountService;
        _toastService = toastService;
        _actionLog = actionLogService;
        _logRetentionService = logRetentionService;

        _ = LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // A call made while a load is in progress returns at once without waiting for that load to
        // finish.
        if (IsLoading)
            return;

        using var timer = _actionLog.BeginAction("LoadSettings", "SettingsViewModel");
        try
        {
            IsLoading = true;
            StatusMessage = string.Empty;

            // Without an account, the default is shown and the action is still recorded as
            // complete.
            if (!_accountService.HasCurrentAccount)
            {
                LogRetentionDays = SettingsService.DefaultLogRetentionDays;
                timer.Complete();
                return;
            }

            if (_accountService.CurrentAssinaturaId.HasValue)
            {
                LogRetentionDays = await _settingsService.GetLogRetentionDaysAsync(
                    _accountService.CurrentAccountId,
                    _accountService.CurrentAssinaturaId.Value);
            }
            else
            {
                LogRetentionDays = SettingsService.DefaultLogRetentionDays;
            }

            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            // On failure, LogRetentionDays keeps its previous value and only a toast reports the
            // error.
            _toastService.Error("Erro ao carregar configurações.");
            Serilog.Log.Error(ex, "Erro ao carregar configurações");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsSaving)
            return;

        // This check returns before any action-log entry is started, so rejected saves are not
        // recorded.
        if (!_accountService.HasCurrentAccount || !_accountService.CurrentAssinaturaId.HasValue)
        {
            _toastService.Warning("Assinatura não disponível.");
            return;
        }

        // Zero and negative values are rejected; no upper limit is checked here.
        if (LogRetentionDays < 1)
        {
            _toastService.Warning("O valor mínimo é 1 dia.");
            return;
        }

        using var timer = _actionLog.BeginAction("SaveSettings", "SettingsViewModel");
        try
        {
            IsSaving = true;
            StatusMessage = string.Empty;

            await _settingsService.SaveLogRetentionDaysAsync(
                _accountService.CurrentAccountId,
                _accountService.CurrentAssinaturaId.Value,
                LogRetentionDays);

            StatusMessage = "Configurações salvas com sucesso.";
            StatusSeverity = "Success";
            _toastService.Success("Configurações salvas.");

            if (_logRetentionService is not null)
                _ = _logRetentionService.CleanupOldLogsAsync(LogRetentionDays);

            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            StatusMessage = "Erro ao salvar configurações.";
            StatusSeverity = "Error";
            _toastService.Error("Erro ao salvar configurações.");
            Serilog.Log.Error(ex, "Erro ao salvar configurações");
        }
        finally
        {
            // Clearing the flag in finally keeps a failed save from blocking all later saves.
            IsSaving = false;
        }
    }
}
