/*
 * Lists the detected server instances, wraps each in its own per-server view model, and keeps
 * their statuses fresh with a ten-second timer. Loading starts from the constructor without being
 * awaited. Each load disposes the previous view models, detects instances, initializes the new
 * ones in turn, and then starts or stops the timer depending on whether any were found. Every
 * command except going home first checks the license through EnsureLicenseAsync, and a failed
 * check ends the command silently. Navigating away stops the timer, and selecting a server hands
 * polling to that server's view model once navigation succeeds.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Bellalio.Services;
using Serilog;

namespace Bellalio.ViewModels;

public partial class ServerManagerViewModel : ObservableObject
{
    private readonly IDetectionService _detectionService;
    private readonly IServiceProvider _serviceProvider;
    private readonly INavigationService _navigationService;
    private readonly IActionLogService _actionLog;
    private readonly IAccountService _accountService;
    /// <summary>
    /// Shared by loading, refreshing and the navigation commands; it runs only while servers exist
    /// and is stopped on every navigation away from this list.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _pollTimer;

    [ObservableProperty]
    private bool _hasServers;

    /// <summary>
    /// Because this value is computed, the three partial hooks below raise its change notification
    /// whenever one of its inputs changes.
    /// </summary>
    public bool ShowEmptyState => !HasServers && !HasLoadError && !IsLoading;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _loadErrorMessage = "";

    [ObservableProperty]
    private bool _hasLoadError;

    partial void OnHasServersChanged(bool value) => OnPropertyChanged(nameof(ShowEmptyState));
    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(ShowEmptyState));
    partial void OnHasLoadErrorChanged(bool value) => OnPropertyChanged(nameof(ShowEmptyState));

    public ObservableCollection<ServerInstanceViewModel> Servers { get; } = [];

    public ServerManagerViewModel(
        IDetectionService detectionService,
        IServiceProvider serviceProvider,
        INavigationService navigationService,
        IActionLogService actionLogService,
        IAccountService accountService)
    {
        _detectionService = detectionService;
        _serviceProvider = serviceProvider;
        _navigationService = navigationService;
        _actionLog = actionLogService;
        // Only the account service is null-checked here; the license checks depend on it.
        _accountService = accountService ?? throw new ArgumentNullException(nameof(accountService));

        _pollTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(10)
        };
        // The timer does not await the handler, so a refresh that takes longer than ten seconds
        // can overlap the next tick.
        _pollTimer.Tick += async (s, e) => await RefreshStatusesAsync();

        // A constructor cannot await, so the first load runs unawaited and reports its own
        // failures through HasLoadError and LoadErrorMessage.
        _ = LoadServersAsync();
    }

    /// <summary>
    /// Any exception from validation counts as an invalid license, so callers only ever see true or
    /// false.
    /// </summary>
    private async Task<bool> EnsureLicenseAsync()
    {
        try
        {
            return await _accountService.ValidateLicenseAsync();
        }
        catch
        {
            return false;
        }
    }

    public async Task LoadServersAsync()
    {
        // An invalid license returns before IsLoading is set, so the current servers and flags are
        // left as they were.
        if (!await EnsureLicenseAsync()) return;

        using var timer = _actionLog.BeginAction("LoadServers", "ServerManagerViewModel");
        try
        {
            IsLoading = true;
            HasLoadError = false;
            LoadErrorMessage = "";

            // Previous view models are stopped and disposed first, so their pollers do not keep
            // running next to the new ones.
            await DisposeServersAsync();

            var instances = await _detectionService.DetectInstancesAsync();

            foreach (var instance in instances)
            {
                var vm = CreateServerViewModel(instance);
                // Instances are initialized one at a time before being added; if one fails, the
                // loop stops and the servers added before it stay in the list.
                await vm.InitializeAsync();
                Servers.Add(vm);
            }

            HasServers = Servers.Count > 0;
            Log.Information("{Count} instÃ¢ncias carregadas", Servers.Count);

            // For example, a first load that finds two instances starts the timer, and a later
            // reload that finds none stops it.
            if (HasServers && !_pollTimer.IsEnabled) _pollTimer.Start();
            else if (!HasServers && _pollTimer.IsEnabled) _pollTimer.Stop();

            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Log.Error(ex, "Erro ao carregar instÃ¢ncias");
            // HasServers is still false here, as set by the disposal, but the error flag keeps
            // ShowEmptyState false, so the view shows the error instead of the empty state.
            HasLoadError = true;
            LoadErrorMessage = "Falha ao carregar servidores. Verifique se as instÃ¢ncias estÃ£o configuradas corretamente.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RetryLoadAsync()
    {
        if (!await EnsureLicenseAsync()) return;
        await LoadServersAsync();
    }

    [RelayCommand]
    private async Task RefreshStatusesAsync()
    {
        // Stopping here ends polling until a later successful load finds servers and starts the
        // timer again.
        if (!await EnsureLicenseAsync()) { _pollTimer.Stop(); return; }

        using var timer = _actionLog.BeginAction("RefreshStatuses", "ServerManagerViewModel");
        try
        {
            // Servers are refreshed sequentially; the first exception skips the rest of this pass
            // and is only logged as a warning.
            foreach (var server in Servers)
                await server.RefreshStatusCommand.ExecuteAsync(null);
            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Log.Warning(ex, "Erro ao atualizar status das instÃ¢ncias");
        }
    }

    [RelayCommand]
    private async Task SelectServerAsync(ServerInstanceViewModel? server)
    {
        if (server is null) return;
        if (!await EnsureLicenseAsync()) return;

        // The list's timer is stopped before navigating, and it stays stopped even when navigation
        // is refused.
        _pollTimer.Stop();

        var navigated = await _navigationService.NavigateToServerDetailAsync(server);
        if (!navigated) return;

        // Per-server polling starts only after a successful navigation to the detail view.
        server.StartStatusPolling();
    }

    [RelayCommand]
    private async Task NavigateHomeAsync()
    {
        _pollTimer.Stop();
        await _navigationService.NavigateToAsync<HomeViewModel>();
    }

    [RelayCommand]
    private async Task NavigateToInstallAsync()
    {
        if (!await EnsureLicenseAsync()) return;
        _pollTimer.Stop();
        await _navigationService.NavigateToAsync<InstallWizardViewModel>();
    }

    /// <summary>
    /// Most dependencies are resolved from the container for each server; the navigation and
    /// account services are shared with this view model.
    /// </summary>
    private ServerInstanceViewModel CreateServerViewModel(Models.ServerInstance instance)
    {
        return new ServerInstanceViewModel(
            instance,
            _serviceProvider.GetRequiredService<IServerApiService>(),
            _serviceProvider.GetRequiredService<INodeRunner>(),
            _serviceProvider.GetRequiredService<IProcessRunner>(),
            _serviceProvider.GetRequiredService<IConfigRepository>(),
            _serviceProvider.GetRequiredService<IInstanceLogService>(),
            _serviceProvider.GetRequiredService<IDialogService>(),
            _serviceProvider.GetRequiredService<IToastService>(),
            _navigationService,
            _serviceProvider.GetRequiredService<INodeDetectionService>(),
            _serviceProvider.GetRequiredService<IManagedProcessStore>(),
            _serviceProvider.GetRequiredService<IRuntimeStateStore>(),
            _serviceProvider.GetRequiredService<IActionLogService>(),
            _accountService,
            _serviceProvider.GetRequiredService<IInstanceAuthorizationService>());
    }

    /// <summary>
    /// Each disposal is guarded on its own, so one failing server does not stop the others from
    /// being disposed or the list from being cleared.
    /// </summary>
    private async Task DisposeServersAsync()
    {
        foreach (var vm in Servers)
        {
            try
            {
                vm.StopStatusPolling();
                await vm.DisposeAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Falha ao descartar servidor durante cleanup");
            }
        }
        Servers.Clear();
        HasServers = false;
    }
}
