/*
 * Runs the main window: it mirrors the navigation service's current screen into the title, section
 * label and status-bar fields, tracks sign-in, plan and notification counts, keeps Servers in step
 * with the instances the detection service finds, and drives the send action bar. A 10-second
 * timer polls instance status, and a 60-second timer rechecks the license after sign-in.
 * LoadServersAsync, RefreshServersAsync, PollStatusesAsync, LogoutAsync and DisposeAsync work on
 * Servers while holding _serverLock, and the first three also bump _activeOperations so
 * DisposeAsync can wait for them. Sending is handed to the sending processor, whose events rewrite
 * the action bar on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Serilog;
using Bellalio.Models;
using Bellalio.Services;
using Bellalio.Views;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Bellalio.ViewModels;

public partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    private readonly INavigationService _navigationService;
    private readonly IToastService _toastService;
    private readonly IDetectionService _detectionService;
    private readonly INodeDetectionService _nodeDetectionService;
    private readonly INodeInstallerService _nodeInstallerService;
    private readonly ISendingStateService _sendingState;
    private readonly ISendingProcessorService _sendingProcessor;
    private readonly IDialogService _dialogService;
    private readonly IServiceProvider _serviceProvider;
    private readonly IActionLogService _actionLog;
    private readonly IAccountService _accountService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Optional; when it is null, sign-in skips the old-log cleanup step.
    /// </summary>
    private readonly ILogRetentionService? _logRetentionService;
    /// <summary>
    /// Fires every 10 seconds to refresh each server's status through PollStatusesAsync. It is
    /// stopped when the subscription lapses, on logout, when a single instance is selected (that
    /// instance then polls itself), when the install wizard or tutorials open, and when a full load
    /// finds no servers. A load or refresh that finds servers starts it again.
    /// </summary>
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// Fires every 60 seconds once OnAuthenticationSucceeded starts it. Its handler returns at once
    /// while no user is authenticated, so after logout the timer keeps running but does nothing.
    /// </summary>
    private readonly DispatcherTimer _licenseCheckTimer;
    /// <summary>
    /// Count of LoadServersAsync, RefreshServersAsync and PollStatusesAsync calls in flight. It is
    /// changed with Interlocked and read with Volatile.Read, and DisposeAsync waits for it to reach
    /// zero before it disposes the servers.
    /// </summary>
    private int _activeOperations;
    /// <summary>
    /// Single-slot semaphore that serializes the operations that rebuild, diff, poll or dispose
    /// Servers, so a status poll does not iterate the collection while a load is clearing it. Each
    /// holder releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _serverLock = new(1, 1);
    /// <summary>
    /// Cancelled only by DisposeAsync. Load, refresh and poll pass its token to WaitAsync, so any
    /// call still queued for the lock ends with OperationCanceledException, which each of them
    /// catches and returns from.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds the most recent load or refresh started by OnNavigationChanged. It starts as a
    /// completed task, so WaitForServersReloadAsync returns at once before any reload has been
    /// triggered.
    /// </summary>
    private Task _serversReloadTask = Task.CompletedTask;

    /// <summary>
    /// Bound window title, rewritten by UpdateWindowMetadata from the type of CurrentViewModel.
    /// </summary>
    [ObservableProperty]
    private string _windowTitle = "Bellalio";

    [ObservableProperty]
    private ObservableObject? _currentViewModel;

    [ObservableProperty]
    private string _currentSectionLabel = "Instâncias";

    /// <summary>
    /// Copied from the navigation service in OnNavigationChanged. Only the Connections value
    /// triggers a server reload.
    /// </summary>
    [ObservableProperty]
    private AppSection _currentSection;

    [ObservableProperty]
    private string _currentUserName = "Perfil";

    [ObservableProperty]
    private string _currentUserInitials = "P";

    [ObservableProperty]
    private string _currentPlanName = "Plano não informado";

    /// <summary>
    /// NotificationCount and HasNotifications are written only by ApplyNotificationCount and
    /// LogoutAsync. They therefore hold either the notification service's values or zero and false.
    /// </summary>
    [ObservableProperty]
    private int _notificationCount;

    [ObservableProperty]
    private bool _hasNotifications;

    /// <summary>
    /// StatusMessage, StatusSeverity and ShowStatus are set together by ShowStatusFeedback and
    /// cleared on logout.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _statusSeverity = "info";

    [ObservableProperty]
    private bool _showStatus;

    /// <summary>
    /// True while NavigateWithLoadingAsync runs a navigation. It is cleared in that method's
    /// finally block even when the navigation throws.
    /// </summary>
    [ObservableProperty]
    private bool _isGlobalLoading;

    /// <summary>
    /// Set to true only after sign-in succeeds and cleared on logout. It gates license ticks, the
    /// plan refresh on navigation, server reloads and EnsureActiveSubscriptionAsync.
    /// </summary>
    [ObservableProperty]
    private bool _isAuthenticated;

    [ObservableProperty]
    private string _statusBarAccountInfo = string.Empty;

    /// <summary>
    /// Build version strings read from Helpers.ReleaseVersionInfo at construction, again after
    /// sign-in, and directly on logout. They do not depend on the account.
    /// </summary>
    [ObservableProperty]
    private string _statusBarVersionA = string.Empty;

    [ObservableProperty]
    private string _statusBarVersionB = string.Empty;

    /// <summary>
    /// Short screen code shown in the status bar, picked from the current view model type in
    /// UpdateWindowMetadata. It is empty for the install wizard and for any screen not listed.
    /// </summary>
    [ObservableProperty]
    private string _statusBarScreenCode = string.Empty;

    /// <summary>
    /// The constructor subscribes to AuthenticationSucceeded on this instance, and DisposeAsync
    /// unsubscribes through the same property. Logout clears its credentials.
    /// </summary>
    [ObservableProperty]
    private LoginViewModel _loginViewModel;

    public HomeViewModel Home { get; }

    /// <summary>
    /// The same instance is assigned to the composer and send-settings view models in
    /// OnNavigationChanged, so adds and removes here appear in their server lists without any
    /// further copying.
    /// </summary>
    public ObservableCollection<ServerInstanceViewModel> Servers { get; } = new();

    /// <summary>
    /// HasServers, IsLoading and HasLoadError, together with IsHomeNodeInstalled, feed the three
    /// computed empty-state flags. Their change hooks raise those flags by hand.
    /// </summary>
    [ObservableProperty]
    private bool _hasServers;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _loadErrorMessage = "";

    [ObservableProperty]
    private bool _hasLoadError;

    /// <summary>
    /// True when Home reports Node as installed or reports a successful install, or when
    /// CheckNodeBarStatusAsync detects Node. It decides between the Node prerequisite panel and the
    /// plain empty-instances panel.
    /// </summary>
    [ObservableProperty]
    private bool _isHomeNodeInstalled;

    /// <summary>
    /// IsNodeChecking, IsNodeAvailable and NodeBarStatus are written only by
    /// CheckNodeBarStatusAsync, which runs at the start of each full server load.
    /// </summary>
    [ObservableProperty]
    private bool _isNodeChecking;

    [ObservableProperty]
    private bool _isNodeAvailable;

    [ObservableProperty]
    private string _nodeBarStatus = "Verificando Node.js...";

    /// <summary>
    /// The instance chosen in SelectServerAsync, used as the send target. Removing that server from
    /// Servers sets this back to null, and every change reruns UpdateActionBarState through
    /// OnActiveBarServerChanged.
    /// </summary>
    [ObservableProperty]
    private ServerInstanceViewModel? _activeBarServer;

    /// <summary>
    /// Wires every service and view-model event this class reacts to, and DisposeAsync removes the
    /// same handlers. Only accountService and notificationService are null-checked, and the log
    /// retention service may be omitted. The status-bar versions load right away because they do
    /// not depend on sign-in.
    /// </summary>
    public MainViewModel(
        INavigationService navigationService,
        IToastService toastService,
        LoginViewModel loginViewModel,
        HomeViewModel homeViewModel,
        IDetectionService detectionService,
        INodeDetectionService nodeDetectionService,
        ISendingStateService sendingStateService,
        ISendingProcessorService sendingProcessorService,
        IDialogService dialogService,
        INodeInstallerService nodeInstallerService,
        IActionLogService actionLogService,
        IServiceProvider serviceProvider,
        IAccountService accountService,
        INotificationService notificationService,
        ILogRetentionService? logRetentionService = null)
    {
        _navigationService = navigationService;
        _toastService = toastService;
        _accountService = accountService ?? throw new ArgumentNullException(nameof(accountService));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _logRetentionService = logRetentionService;
        _detectionService = detectionService;
        _nodeDetectionService = nodeDetectionService;
        _nodeInstallerService = nodeInstallerService;
        _sendingState = sendingStateService;
        _sendingProcessor = sendingProcessorService;
        _dialogService = dialogService;
        _actionLog = actionLogService;
        _serviceProvider = serviceProvider;
        _loginViewModel = loginViewModel;
        Home = homeViewModel;
        // The handler is subscribed first and the value seeded after, because PropertyChanged only
        // reports later changes and Home's state may already be set.
        Home.PropertyChanged += OnHomePropertyChanged;
        IsHomeNodeInstalled = Home.IsNodeInstalled;

        // Both timers are created stopped. The poll timer starts once a load or refresh finds
        // servers, and the license timer once a user signs in.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _pollTimer.Tick += OnPollTimerTick;
        _licenseCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _licenseCheckTimer.Tick += OnLicenseCheckTimerTick;
        _navigationService.NavigationChanged += OnNavigationChanged;
        _loginViewModel.AuthenticationSucceeded += OnAuthenticationSucceeded;
        _sendingState.RecipientCountChanged += OnRecipientCountChanged;

        // These three events carry progress and final results to the action bar after
        // ExecuteSendAsync hands the job to the processor.
        _sendingProcessor.ProgressChanged += OnSendingProgressChanged;
        _sendingProcessor.SendingCompleted += OnSendingCompleted;
        _sendingProcessor.SendingError += OnSendingError;

        // Carrega versões da compilação imediatamente na inicialização da MainWindow.
        // Não aguarda login/autenticação.
        _ = LoadStatusBarVersionsAsync();
    }

    /// <summary>
    /// Recomputes the action bar whenever the selected recipient count changes. Invoke runs the
    /// update on the UI thread and blocks the raising thread until it finishes. After disposal the
    /// event is ignored.
    /// </summary>
    private void OnRecipientCountChanged()
    {
        if (_disposed) return;
        Application.Current.Dispatcher.Invoke(() =>
        {
            UpdateActionBarState();
            return;
        });
    }

    /// <summary>
    /// Set first in DisposeAsync and checked after most awaits, so handlers and loops that were
    /// already running stop changing state once disposal starts.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Reentrancy guard for NavigateToInstall, so a second click cannot start a second detection
    /// and prerequisite flow. It is reset in a finally block.
    /// </summary>
    private bool _isNavigatingToInstall;
    /// <summary>
    /// True only while the Node installer runs. HandleNodeNotAvailableAsync then treats the offline
    /// installer as unavailable, so a second prerequisite dialog cannot offer Install.
    /// </summary>
    private bool _isInstallingNode;

    private void OnHomePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Atualizar IsHomeNodeInstalled quando Home notifica mudança
        if (e.PropertyName == nameof(Home.IsNodeInstalled) || 
            e.PropertyName == nameof(Home.IsInstallationSuccessful))
        {
            // Either flag is enough. A Home whose detection failed but whose install finished
            // (IsNodeInstalled false, IsInstallationSuccessful true) still yields true.
            IsHomeNodeInstalled = Home.IsNodeInstalled || Home.IsInstallationSuccessful;
        }
    }

    /// <summary>
    /// Interlocked keeps the counter exact when increments and decrements interleave with the
    /// Volatile.Read loop in DisposeAsync.
    /// </summary>
    private void IncrementActive()
    {
        Interlocked.Increment(ref _activeOperations);
    }

    private void DecrementActive()
    {
        Interlocked.Decrement(ref _activeOperations);
    }

    /// <summary>
    /// Each tick fires on the UI thread and returns at the first await, so a slow poll can overlap
    /// the next tick. The second call then waits on _serverLock.
    /// </summary>
    private async void OnPollTimerTick(object? sender, EventArgs e)
    {
        if (_disposed) return;
        await PollStatusesAsync();
    }

    /// <summary>
    /// Called when the license lapses and on logout. An exception from one server is swallowed so
    /// the remaining servers still get their cache invalidated.
    /// </summary>
    private void InvalidateAllOwnershipCaches()
    {
        foreach (var server in Servers)
        {
            try { server.InvalidateOwnershipCache(); }
            catch { }
        }
    }

    /// <summary>
    /// Compares HasActiveSubscription, read before the call, with a fresh ValidateLicenseAsync
    /// result. Going from active to inactive stops polling, invalidates ownership caches,
    /// recomputes the action bar, warns and opens the subscription screen. Going from inactive to
    /// active refreshes the plan label, and otherwise only notifications refresh. The poll timer is
    /// not restarted on the inactive-to-active path; a later load or refresh that finds servers
    /// starts it. Exceptions are logged so this async void handler does not throw into the
    /// dispatcher.
    /// </summary>
    private async void OnLicenseCheckTimerTick(object? sender, EventArgs e)
    {
        if (_disposed || !IsAuthenticated) return;

        try
        {
            var wasActive = _accountService.HasActiveSubscription;
            var stillActive = await _accountService.ValidateLicenseAsync();

            if (wasActive && !stillActive)
            {
                _pollTimer.Stop();
                InvalidateAllOwnershipCaches();
                // UpdateSendState reads HasActiveSubscription, so the bar shows the suspended
                // state once the account service reports the lapse.
                UpdateActionBarState();
                await RefreshNotificationsAsync();

                _toastService.Show("Sua assinatura foi suspensa ou expirou.", ToastType.Warning);
                await _navigationService.NavigateToAsync<SubscriptionViewModel>();
            }
            else if (!wasActive && stillActive)
            {
                await RefreshNotificationsAsync();
                var planDisplay = Helpers.SubscriptionNameHelper.FormatDisplayName(
                    _accountService.CurrentPlan, _accountService.CurrentAssinaturaNome);
                CurrentPlanName = string.IsNullOrWhiteSpace(planDisplay) ? "Plano não informado" : planDisplay;
            }
            else
            {
                await RefreshNotificationsAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha na verificação periódica de licença");
        }
    }

    /// <summary>
    /// Teardown order matters. Setting the flag and stopping the timers comes first so no new tick
    /// starts work; then handlers are removed, the processor is disposed, and _cts is cancelled so
    /// calls queued on _serverLock give up. Only after _activeOperations drops to zero is the lock
    /// taken and each server stopped and disposed. A second call returns at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        _pollTimer.Stop();
        _pollTimer.Tick -= OnPollTimerTick;
        _licenseCheckTimer.Stop();
        _licenseCheckTimer.Tick -= OnLicenseCheckTimerTick;
        _navigationService.NavigationChanged -= OnNavigationChanged;
        LoginViewModel.AuthenticationSucceeded -= OnAuthenticationSucceeded;
        _sendingState.RecipientCountChanged -= OnRecipientCountChanged;

        _sendingProcessor.ProgressChanged -= OnSendingProgressChanged;
        _sendingProcessor.SendingCompleted -= OnSendingCompleted;
        _sendingProcessor.SendingError -= OnSendingError;

        Home.PropertyChanged -= OnHomePropertyChanged;

        await _sendingProcessor.DisposeAsync();

        _cts.Cancel();

        // Aguarda operações em curso terminarem
        while (Volatile.Read(ref _activeOperations) > 0)
        {
            await Task.Delay(50);
        }

        bool lockAcquired = false;
        try
        {
            // No cancellation token is passed here, because _cts is already cancelled and passing
            // it would make this wait throw.
            await _serverLock.WaitAsync();
            lockAcquired = true;

            // A failure disposing one server is logged and the loop continues, so the remaining
            // servers are still disposed before the collection is cleared.
            foreach (var server in Servers)
            {
                try
                {
                    server.StopStatusPolling();
                    await server.DisposeAsync();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Falha ao descartar instância durante DisposeAsync");
                }
            }
            Servers.Clear();
            HasServers = false;
        }
        catch (SemaphoreFullException)
        {
        }
        finally
        {
            if (lockAcquired)
            {
                try { _serverLock.Release(); }
                catch (SemaphoreFullException) { }
            }
        }
    }

    /// <summary>
    /// Runs after the login view model reports success. It fills the profile labels, validates the
    /// license and chooses the plan label, builds the status-bar account text, then marks the
    /// session authenticated. After that it starts the license timer, refreshes notifications,
    /// starts log cleanup, resumes an unfinished send when the license is valid, and finally opens
    /// the Connections section.
    /// </summary>
    private async void OnAuthenticationSucceeded(AccountData account)
    {
        CurrentUserName = account.NomeFantasia;
        // The initial is the uppercased first character, so "acme" gives "A". A null or blank name
        // falls back to "P".
        CurrentUserInitials = string.IsNullOrWhiteSpace(account.NomeFantasia) ? "P" : account.NomeFantasia[..1].ToUpperInvariant();

        // A failed validation counts as invalid, which only blocks resuming a pending send; the
        // rest of sign-in still proceeds.
        var licenseValid = true;
        try
        {
            licenseValid = await _accountService.ValidateLicenseAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha ao validar licença após autenticação");
            licenseValid = false;
        }

        // The label falls back in this order: the helper's formatted name, then the account's
        // PlanoNome, then the placeholder text.
        var planDisplay = Helpers.SubscriptionNameHelper.FormatDisplayName(
            _accountService.CurrentPlan, _accountService.CurrentAssinaturaNome);
        if (string.IsNullOrWhiteSpace(planDisplay))
            planDisplay = string.IsNullOrWhiteSpace(account.PlanoNome) ? "Plano não informado" : account.PlanoNome;
        CurrentPlanName = planDisplay;

        // The status-bar name prefers the profile's RazaoSocial, then the profile's NomeFantasia.
        // If the profile is null or fails to load, the NomeFantasia from the login result stays.
        var nomeExibicao = account.NomeFantasia;
        try
        {
            var profile = await _accountService.GetAccountProfileAsync(_accountService.CurrentAccountId);
            if (profile != null)
            {
                nomeExibicao = !string.IsNullOrWhiteSpace(profile.RazaoSocial)
                    ? profile.RazaoSocial
                    : profile.NomeFantasia;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha ao carregar perfil para StatusBar");
        }

        StatusBarAccountInfo = account.Cnpj + " - " + nomeExibicao;
        // Must be set before RefreshNotificationsAsync, which clears notifications when no one is
        // authenticated and the account service has no current account.
        IsAuthenticated = true;
        _ = LoadStatusBarVersionsAsync();

        // Started only when not already running, so a repeat sign-in leaves the existing timer as
        // it is.
        if (!_licenseCheckTimer.IsEnabled)
            _licenseCheckTimer.Start();

        await RefreshNotificationsAsync();

        if (_logRetentionService != null)
        {
            // Cleanup is not awaited, and its outcome does not affect sign-in.
            _ = _logRetentionService.CleanupOldLogsForCurrentAccountAsync();
        }

        if (licenseValid)
        {
            // Not awaited, so navigation goes ahead while the processor checks for and resumes an
            // unfinished job. ResumePendingSendAsync catches its own errors.
            _ = ResumePendingSendAsync();
        }

        // Opening Connections is what lets OnNavigationChanged load the servers, since it reloads
        // only for that section and IsAuthenticated is now true.
        await _navigationService.NavigateToSectionAsync(AppSection.Connections);
    }

    /// <summary>
    /// Called without await, so every exception is caught and logged here. It does nothing after
    /// disposal or when the processor reports no incomplete job, and it shows a toast only when
    /// resumption actually happened.
    /// </summary>
    private async Task ResumePendingSendAsync()
    {
        try
        {
            if (_disposed || !_sendingProcessor.HasIncompleteJob)
                return;

            var resumed = await _sendingProcessor.TryResumeAsync();
            if (resumed)
            {
                _toastService.Show("Envio anterior retomado.", ToastType.Info);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha ao retomar envio pendente após autenticação");
        }
    }

    /// <summary>
    /// When signed out with no current account, the service is cleared locally instead of calling
    /// RefreshAsync. In both cases the bound count and flag are reapplied afterwards.
    /// </summary>
    private async Task RefreshNotificationsAsync()
    {
        if (_disposed)
            return;

        if (!IsAuthenticated && !_accountService.HasCurrentAccount)
        {
            _notificationService.Clear();
            ApplyNotificationCount();
            return;
        }

        await _notificationService.RefreshAsync();
        ApplyNotificationCount();
    }

    /// <summary>
    /// Both values are read before switching threads. With no Application, or when already on the
    /// UI thread, they are assigned directly; otherwise Invoke assigns them on the UI thread and
    /// waits.
    /// </summary>
    private void ApplyNotificationCount()
    {
        var count = _notificationService.Count;
        var has = _notificationService.HasNotifications;

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            NotificationCount = count;
            HasNotifications = has;
            return;
        }

        dispatcher.Invoke(() =>
        {
            NotificationCount = count;
            HasNotifications = has;
        });
    }

    /// <summary>
    /// Refreshes first so the popup shows current counts. It prefers a NotificationsViewModel from
    /// the service provider and builds one by hand when none is registered, then shows a modal
    /// window owned by the main window. ShowDialog blocks until the window closes, after which the
    /// badge is reapplied from the service.
    /// </summary>
    [RelayCommand]
    private async Task OpenNotificationsAsync()
    {
        // Sempre mostra estado atual: recarrega contagem do servidor ao abrir o popup (ex.: conta recém-criada com assinatura suspensa).
        await RefreshNotificationsAsync();

        NotificationsViewModel? vm = null;
        if (_serviceProvider != null)
        {
            vm = _serviceProvider.GetService<NotificationsViewModel>();
        }
        vm ??= new NotificationsViewModel(_notificationService, _navigationService, _toastService);

        var window = new NotificationsWindow(vm)
        {
            Owner = Application.Current?.MainWindow
        };
        window.ShowDialog();
        ApplyNotificationCount();
    }

    /// <summary>
    /// Runs each time the navigation service reports a change. Reading CurrentViewModel can throw
    /// while the target view is being created; in that case the previous view model is restored and
    /// the user gets an error toast.
    /// </summary>
    private void OnNavigationChanged()
    {
        if (_disposed) return;

        var previousViewModel = CurrentViewModel;

        try
        {
            CurrentViewModel = _navigationService.CurrentViewModel;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Falha ao criar a view para a navegação solicitada");
            _toastService.Error("Não foi possível abrir a tela solicitada.");
            CurrentViewModel = previousViewModel;
            return;
        }

        CurrentSection = _navigationService.CurrentSection;
        // Sections not listed in this switch keep the previous label, and the subscription screen
        // overrides the label afterwards.
        CurrentSectionLabel = _navigationService.CurrentSection switch
        {
            AppSection.Connections => "Instâncias",
            AppSection.MessageComposer => "Campanhas",
            AppSection.Recipients => "Listas",
            AppSection.SendSettings => "Envio",
            AppSection.Settings => "Configurações",
            AppSection.SendDashboard => "Dashboard",
            _ => CurrentSectionLabel
        };
        if (CurrentViewModel is SubscriptionViewModel)
            CurrentSectionLabel = "Assinatura e pagamento";

        // The plan label can change after a license check, so it is recomputed on every navigation
        // while signed in. Notifications refresh without being awaited.
        if (IsAuthenticated)
        {
            var planDisplay = Helpers.SubscriptionNameHelper.FormatDisplayName(
                _accountService.CurrentPlan, _accountService.CurrentAssinaturaNome);
            CurrentPlanName = string.IsNullOrWhiteSpace(planDisplay) ? "Plano não informado" : planDisplay;
            _ = RefreshNotificationsAsync();
        }

        // Re-vincula AvailableServers aos VMs de Composer/SendSettings
        // que são criados sob demanda pelo NavigationService
        var composerVm = _navigationService.MessageComposer;
        // Because those view models are created on demand, Servers is attached on every
        // navigation, so one created since the last change also receives it.
        if (composerVm != null)
        {
            composerVm.AvailableServers = Servers;
        }

        var sendSettingsVm = _navigationService.SendSettings;
        if (sendSettingsVm != null)
        {
            sendSettingsVm.AvailableServers = Servers;
        }

        UpdateWindowMetadata();

        // Servers reload only on Connections, while signed in, when no load is already running,
        // and not on the subscription screen. An empty collection gets a full LoadServersAsync;
        // otherwise RefreshServersAsync only adds and removes changed instances. The task is kept
        // for WaitForServersReloadAsync.
        if (CurrentSection == AppSection.Connections)
        {
            if (IsAuthenticated && !IsLoading && CurrentViewModel is not SubscriptionViewModel)
            {
                _serversReloadTask = Servers.Count == 0
                    ? LoadServersAsync()
                    : RefreshServersAsync();
            }
        }

        UpdateActionBarState();
    }

    /// <summary>
    /// Reads both version strings from the static release info and writes them on the UI thread. On
    /// the UI thread, or with no Application, it assigns them directly and returns a completed
    /// task; from another thread it returns the dispatcher operation's task. Errors in the
    /// synchronous part are logged, not thrown.
    /// </summary>
    public Task LoadStatusBarVersionsAsync()
    {
        if (_disposed) return Task.CompletedTask;
        try
        {
            Log.Information("Carregando StatusBar: versões da compilação/distribuição (Release)");

            var versionA = Helpers.ReleaseVersionInfo.VersaoA;
            var versionB = Helpers.ReleaseVersionInfo.VersaoB;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                StatusBarVersionA = versionA;
                StatusBarVersionB = versionB;
                Log.Information("StatusBar VersionA={VersionA} VersionB={VersionB} (registro da compilação)", StatusBarVersionA, StatusBarVersionB);
            }
            else
            {
                return dispatcher.InvokeAsync(() =>
                {
                    StatusBarVersionA = versionA;
                    StatusBarVersionB = versionB;
                    Log.Information("StatusBar VersionA={VersionA} VersionB={VersionB} (registro da compilação)", StatusBarVersionA, StatusBarVersionB);
                }).Task;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Falha ao carregar versões da StatusBar");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Maps the type of the current view model to a window title and a status-bar code. Home and
    /// Connections share one code, a server detail title uses the instance name, and any type not
    /// listed gets the bare product title and an empty code.
    /// </summary>
    private void UpdateWindowMetadata()
    {
        WindowTitle = CurrentViewModel switch
        {
            HomeViewModel => "Bellalio — Início",
            ConnectionsViewModel => "Bellalio — Instâncias",
            MessageComposerViewModel => "Bellalio — Campanhas",
            RecipientsViewModel => "Bellalio — Listas",
            SendSettingsViewModel => "Bellalio — Envio",
            SendDashboardViewModel => "Bellalio — Dashboard de Envios",
            InstallWizardViewModel => "Bellalio — Instalando Instância",
            ServerInstanceViewModel s => "Bellalio — " + s.Name,
            TutorialViewModel => "Bellalio — Tutoriais",
            SubscriptionViewModel => "Bellalio — Assinatura e pagamento",
            ProfileViewModel => "Bellalio — Meu perfil",
            SubscriptionSwitchViewModel => "Bellalio — Troca Assinatura",
            SettingsViewModel => "Bellalio — Configurações",
            _ => "Bellalio"
        };

        StatusBarScreenCode = CurrentViewModel switch
        {
            HomeViewModel => "SCR3",
            ConnectionsViewModel => "SCR3",
            MessageComposerViewModel => "SCR7",
            RecipientsViewModel => "SCR8",
            SendSettingsViewModel => "SCR9",
            SendDashboardViewModel => "SCRTA",
            ServerInstanceViewModel => "SCR5",
            TutorialViewModel => "SCRF",
            SubscriptionViewModel => "SCRS",
            ProfileViewModel => "SCRT",
            SubscriptionSwitchViewModel => "SCRV",
            SettingsViewModel => "SCRTC",
            InstallWizardViewModel => string.Empty,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Returns whichever reload task OnNavigationChanged stored last. A reload started after this
    /// call is not included.
    /// </summary>
    public Task WaitForServersReloadAsync() => _serversReloadTask;

    /// <summary>
    /// Each navigation command wraps the section change in NavigateWithLoadingAsync, so
    /// IsGlobalLoading stays true for as long as the navigation runs.
    /// </summary>
    [RelayCommand]
    private async Task NavigateConnectionsAsync()
    {
        await NavigateWithLoadingAsync(async () =>
        {
            await _navigationService.NavigateToSectionAsync(AppSection.Connections);
        });
    }

    [RelayCommand]
    private async Task NavigateMessageComposerAsync()
    {
        await NavigateWithLoadingAsync(async () =>
        {
            await _navigationService.NavigateToSectionAsync(AppSection.MessageComposer);
        });
    }

    [RelayCommand]
    private async Task NavigateRecipientsAsync()
    {
        await NavigateWithLoadingAsync(async () =>
        {
            await _navigationService.NavigateToSectionAsync(AppSection.Recipients);
        });
    }

    [RelayCommand]
    private async Task NavigateSendSettingsAsync()
    {
        await NavigateWithLoadingAsync(async () =>
        {
            await _navigationService.NavigateToSectionAsync(AppSection.SendSettings);
        });
    }

    [RelayCommand]
    private async Task NavigateSendDashboardAsync()
    {
        await NavigateWithLoadingAsync(async () =>
        {
            await _navigationService.NavigateToSectionAsync(AppSection.SendDashboard);
        });
    }

    [RelayCommand]
    private Task NavigateHelpAsync()
    {
        return NavigateWithLoadingAsync(async () =>
        {
            await _navigationService.NavigateToAsync<TutorialViewModel>();
        });
    }

    /// <summary>
    /// Returns true when nobody is signed in. Otherwise it runs a fresh license check: an invalid
    /// license warns, opens the subscription screen and returns false, while a failed check falls
    /// back to the cached HasActiveSubscription.
    /// </summary>
    private async Task<bool> EnsureActiveSubscriptionAsync()
    {
        if (!IsAuthenticated)
            return true;

        try
        {
            var stillActive = await _accountService.ValidateLicenseAsync();

            if (!stillActive)
            {
                _toastService.Show("Sua assinatura está suspensa ou não está vinculada a este computador.", ToastType.Warning);
                await _navigationService.NavigateToAsync<SubscriptionViewModel>();
                return false;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha ao validar assinatura no banco");
            // Em caso de erro na validação, usa o estado de cache como fallback
            return _accountService.HasActiveSubscription;
        }

        return true;
    }

    /// <summary>
    /// Queues the action at Loaded priority, which the dispatcher handles after Render work, so
    /// pending UI updates such as the IsGlobalLoading change are processed before the navigation
    /// runs. The flag is cleared in finally even when navigate throws.
    /// </summary>
    private async Task NavigateWithLoadingAsync(Action navigate)
    {
        IsGlobalLoading = true;
        try
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                navigate();
            }, DispatcherPriority.Loaded);
        }
        finally
        {
            IsGlobalLoading = false;
        }
    }

    /// <summary>
    /// InvokeAsync with a Func&lt;Task&gt; yields a DispatcherOperation&lt;Task&gt;, and Unwrap
    /// waits for the inner task. The loading flag therefore stays set until the asynchronous
    /// navigation completes, not just until it starts. Async lambdas bind to this overload rather
    /// than the Action one, because C# prefers Func&lt;Task&gt; for them.
    /// </summary>
    private async Task NavigateWithLoadingAsync(Func<Task> navigateAsync)
    {
        IsGlobalLoading = true;
        try
        {
            await Application.Current.Dispatcher.InvokeAsync(navigateAsync, DispatcherPriority.Loaded).Task.Unwrap();
        }
        finally
        {
            IsGlobalLoading = false;
        }
    }

    /// <summary>
    /// Keys are matched exactly, case included. A null, blank or unknown key does nothing, and
    /// "sair" signs out instead of navigating.
    /// </summary>
    [RelayCommand]
    private async Task ProfileMenuAsync(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
            return;

        switch (target)
        {
            case "perfil":
                await _navigationService.NavigateToAsync<ProfileViewModel>();
                break;
            case "assinatura":
                await _navigationService.NavigateToAsync<SubscriptionViewModel>();
                break;
            case "trocaassinatura":
                await _navigationService.NavigateToAsync<SubscriptionSwitchViewModel>();
                break;
            case "configuracoes":
                await _navigationService.NavigateToAsync<SettingsViewModel>();
                break;
            case "ajuda":
                await _navigationService.NavigateToAsync<TutorialViewModel>();
                break;
            case "sair":
                await LogoutAsync();
                break;
        }
    }

    /// <summary>
    /// Clears the account first, then invalidates ownership caches, stops polling, and disposes
    /// every server under _serverLock, continuing past individual failures. Afterwards the profile,
    /// plan, notification, status and status-bar fields return to their signed-out defaults, the
    /// login credentials are cleared and the action bar is set to unavailable.
    /// </summary>
    public async Task LogoutAsync()
    {
        await _accountService.ClearCurrentAccountAsync();
        InvalidateAllOwnershipCaches();
        _pollTimer.Stop();
        await _serverLock.WaitAsync();
        try
        {
            foreach (var server in Servers)
            {
                try
                {
                    server.StopStatusPolling();
                    await server.DisposeAsync();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Falha ao descartar instância durante logoff");
                }
            }
            Servers.Clear();
            ActiveBarServer = null;
        }
        finally
        {
            _serverLock.Release();
        }
        HasServers = false;
        IsAuthenticated = false;
        CurrentUserName = "Perfil";
        CurrentUserInitials = "P";
        CurrentPlanName = "Plano não informado";
        _notificationService.Clear();
        NotificationCount = 0;
        HasNotifications = false;
        StatusBarAccountInfo = string.Empty;
        StatusBarVersionA = Helpers.ReleaseVersionInfo.VersaoA;
        StatusBarVersionB = Helpers.ReleaseVersionInfo.VersaoB;
        StatusBarScreenCode = string.Empty;
        StatusMessage = string.Empty;
        ShowStatus = false;
        LoginViewModel.ClearLoginCredentials();
        // Set directly instead of through UpdateSendState, so the bar shows Indisponível until the
        // next recompute.
        ActionSendState = SendingState.Disabled;
        ActionSendStateText = "Indisponível";
        _toastService.Show("Sessão encerrada.", ToastType.Info);
    }

    /// <summary>
    /// Sets the status fields and always shows a toast; a blank message hides the status bar but
    /// still produces a toast. Severity is matched case-insensitively, so "Warning" maps to
    /// ToastType.Warning, and null or any unknown value becomes Info.
    /// </summary>
    private void ShowStatusFeedback(string severity, string message)
    {
        StatusSeverity = severity;
        StatusMessage = message;
        ShowStatus = !string.IsNullOrWhiteSpace(message);

        var toastType = severity?.ToLowerInvariant() switch
        {
            "success" => ToastType.Success,
            "warning" => ToastType.Warning,
            "error" => ToastType.Error,
            _ => ToastType.Info
        };
        _toastService.Show(message, toastType);
    }

    /// <summary>
    /// Acts only from Sending. The state changes to Paused after the processor's PauseAsync
    /// returns, and CanExecuteSend is raised again because it depends on the state.
    /// </summary>
    [RelayCommand]
    private async Task PauseSendAsync()
    {
        if (ActionSendState != SendingState.Sending) return;
        await _sendingProcessor.PauseAsync();
        ActionSendState = SendingState.Paused;
        ActionSendStateText = "Envio pausado";
        _toastService.Show("Envio pausado.", ToastType.Info);
        OnPropertyChanged(nameof(CanExecuteSend));
    }

    /// <summary>
    /// Mirror of pause: it acts only from Paused and returns the bar to Sending after ResumeAsync
    /// completes.
    /// </summary>
    [RelayCommand]
    private async Task ResumeSendAsync()
    {
        if (ActionSendState != SendingState.Paused) return;
        await _sendingProcessor.ResumeAsync();
        ActionSendState = SendingState.Sending;
        ActionSendStateText = "Enviando...";
        _toastService.Show("Envio retomado.", ToastType.Info);
        OnPropertyChanged(nameof(CanExecuteSend));
    }

    // --- Action Bar event handlers ---

    /// <summary>
    /// Handler de ProgressChanged: atualiza progresso na ActionBar em tempo real.
    /// </summary>
    private void OnSendingProgressChanged(object? sender, SendingProgressEventArgs e)
    {
        if (_disposed) return;
        Application.Current.Dispatcher.Invoke(() =>
        {
            // The state reported by the processor replaces the bar's state. For Sent 3, Total 10,
            // PendingResults 1 and Pending 6 the text reads "Enviando... 3/10 (1 pendentes, 6
            // restantes)".
            var progress = e.Progress;
            ActionSendState = progress.CurrentState;
            ActionSendStateText = $"Enviando... {progress.Sent}/{progress.Total} ({progress.PendingResults} pendentes, {progress.Pending} restantes)";
            UpdateEstimatedTimeFromProgress(progress);
            OnPropertyChanged(nameof(CanExecuteSend));
        });
    }

    /// <summary>
    /// Handler de SendingCompleted: atualiza ActionBar com estado final.
    /// </summary>
    private void OnSendingCompleted(object? sender, SendingCompletedEventArgs e)
    {
        if (_disposed) return;
        Application.Current.Dispatcher.Invoke(() =>
        {
            // A cancelled run ends in Error and a normal one in Finished. Neither state is among
            // those UpdateSendState preserves, so the next UpdateActionBarState recomputes Ready
            // or Disabled from the current selection.
            if (e.WasCancelled)
            {
                ActionSendState = SendingState.Error;
                ActionSendStateText = "Envio cancelado";
                _toastService.Show($"Envio cancelado. {e.TotalSent} enviadas, {e.TotalFailed} falhas, {e.TotalSkipped} ignoradas, {e.TotalPending} pendentes.", ToastType.Warning);
            }
            else
            {
                ActionSendState = SendingState.Finished;
                ActionSendStateText = $"Envio concluído — {e.TotalSent} enviadas, {e.TotalFailed} falhas, {e.TotalSkipped} ignoradas, {e.TotalPending} pendentes";
                _toastService.Show($"Envio concluído! {e.TotalSent} enviadas, {e.TotalFailed} falhas, {e.TotalSkipped} ignoradas, {e.TotalPending} pendentes.", ToastType.Success);
            }
            OnPropertyChanged(nameof(CanExecuteSend));
        });
    }

    /// <summary>
    /// Handler de SendingError: atualiza ActionBar com estado de erro.
    /// </summary>
    private void OnSendingError(object? sender, SendingErrorEventArgs e)
    {
        if (_disposed) return;
        Application.Current.Dispatcher.Invoke(() =>
        {
            // The detailed message goes only to the toast; the bar keeps the short text.
            ActionSendState = SendingState.Error;
            ActionSendStateText = $"Erro no envio";
            _toastService.Show($"Erro no envio: {e.ErrorMessage}", ToastType.Error);
            OnPropertyChanged(nameof(CanExecuteSend));
        });
    }

    /// <summary>
    /// Calcula tempo estimado restante a partir do progresso atual.
    /// </summary>
    private void UpdateEstimatedTimeFromProgress(SendingProgress progress)
    {
        // A null estimate leaves the previous text in place. From one hour up the format is hours
        // and minutes, so 1h 30min 5s shows "1h 30min"; below an hour it is minutes and seconds,
        // so 4min 7s shows "04min 07s".
        if (progress.EstimatedRemaining is { } remaining)
        {
            ActionEstimatedTime = remaining.TotalHours >= 1
                ? $"{(int)remaining.TotalHours}h {remaining.Minutes:D2}min"
                : $"{remaining.Minutes:D2}min {remaining.Seconds:D2}s";
        }
    }

    // --- Action Bar ---

    [ObservableProperty]
    private string _actionSelectedInstanceName = "Nenhuma";

    /// <summary>
    /// ActionRecipientCount mirrors the sending state's selected count, and UpdateActionBarState
    /// sets ActionMessageCount to the same value.
    /// </summary>
    [ObservableProperty]
    private int _actionRecipientCount;

    [ObservableProperty]
    private int _actionMessageCount;

    [ObservableProperty]
    private string _actionEstimatedTime = "—";

    /// <summary>
    /// Starting state of the bar. UpdateSendState moves it to Ready, or to Disabled with a reason.
    /// </summary>
    [ObservableProperty]
    private SendingState _actionSendState = SendingState.Disabled;

    [ObservableProperty]
    private string _actionSendStateText = "Indisponível";

    /// <summary>
    /// Starts are allowed only from Ready.
    /// </summary>
    public bool CanExecuteSend =>
        ActiveBarServer is not null &&
        ActionRecipientCount > 0 &&
        IsMessageContentReady &&
        _accountService.HasActiveSubscription &&
        ActionSendState is SendingState.Ready;

    /// <summary>
    /// False while the navigation service has no composer view model; otherwise the text must be
    /// non-blank and not flagged as too long. CanExecuteSend reads it, so a change here has to be
    /// announced by raising CanExecuteSend by hand.
    /// </summary>
    private bool IsMessageContentReady
    {
        get
        {
            var composerVm = _navigationService.MessageComposer;
            return composerVm is not null &&
                   !string.IsNullOrWhiteSpace(composerVm.MessageText) &&
                   !composerVm.IsMessageTooLong;
        }
    }

    private void OnCurrentViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Listens only to the current view model. When that is the composer, text and length
        // changes raise CanExecuteSend and recompute the send state.
        if (sender is MessageComposerViewModel &&
            (e.PropertyName == nameof(MessageComposerViewModel.MessageText) ||
             e.PropertyName == nameof(MessageComposerViewModel.IsMessageTooLong)))
        {
            OnPropertyChanged(nameof(CanExecuteSend));
            UpdateSendState();
        }
    }

    partial void OnCurrentViewModelChanged(ObservableObject? oldValue, ObservableObject? newValue)
    {
        // Generated hook: moves the PropertyChanged subscription from the old view model to the
        // new one so only the current screen is observed, then refreshes the action bar and window
        // metadata.
        if (oldValue is INotifyPropertyChanged oldNotify)
            oldNotify.PropertyChanged -= OnCurrentViewModelPropertyChanged;
        if (newValue is INotifyPropertyChanged newNotify)
            newNotify.PropertyChanged += OnCurrentViewModelPropertyChanged;

        UpdateActionBarState();
        UpdateWindowMetadata();
    }

    partial void OnActiveBarServerChanged(ServerInstanceViewModel? value)
    {
        UpdateActionBarState();
    }

    partial void OnHasServersChanged(bool value)
    {
        // The three visibility properties are computed, so every input change must raise them by
        // hand. IsHomeNodeInstalled only affects the two properties that read it.
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowNodePrerequisite));
        OnPropertyChanged(nameof(ShowInstancesEmptyState));
    }

    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowNodePrerequisite));
        OnPropertyChanged(nameof(ShowInstancesEmptyState));
    }

    partial void OnHasLoadErrorChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowNodePrerequisite));
        OnPropertyChanged(nameof(ShowInstancesEmptyState));
    }

    partial void OnIsHomeNodeInstalledChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowNodePrerequisite));
        OnPropertyChanged(nameof(ShowInstancesEmptyState));
    }

    /// <summary>
    /// With no servers, no error and no load running, ShowEmptyState is true and exactly one of the
    /// other two is true, chosen by IsHomeNodeInstalled: false shows the Node prerequisite, true
    /// shows the plain empty-instances state.
    /// </summary>
    public bool ShowEmptyState => !HasServers && !HasLoadError && !IsLoading;
    public bool ShowNodePrerequisite => !IsHomeNodeInstalled && !HasServers && !HasLoadError && !IsLoading;
    public bool ShowInstancesEmptyState => IsHomeNodeInstalled && !HasServers && !HasLoadError && !IsLoading;

    /// <summary>
    /// Rebuilds the bar from the active server and the selected count in the sending state service,
    /// then recomputes the estimate and the send state. Recipient changes, navigation, license
    /// lapse, polling without a subscription and server selection all go through this recompute
    /// step.
    /// </summary>
    private void UpdateActionBarState()
    {
        ActionSelectedInstanceName = ActiveBarServer?.Name ?? "Nenhuma";
        ActionRecipientCount = _sendingState.SelectedRecipientCount;
        ActionMessageCount = ActionRecipientCount;
        UpdateEstimatedTime();
        UpdateSendState();
    }

    private void UpdateEstimatedTime()
    {
        // The estimate counts the waits between messages. n is the recipient count, capped by
        // MaxMessages when that is positive, and the total is (n - 1) times the mean of the min
        // and max interval. For 50 recipients, MaxMessages 20 and intervals of 10 to 20 seconds,
        // that is 19 times 15 = 285 s, shown as "04min 45s". One recipient gives "00min 00s", and
        // zero shows a dash.
        if (ActionRecipientCount <= 0)
        {
            ActionEstimatedTime = "—";
            return;
        }

        var parameters = _sendingState.Parameters;
        var avgInterval = (parameters.MinIntervalSeconds + parameters.MaxIntervalSeconds) / 2.0;
        var totalSeconds = (Math.Min(ActionRecipientCount, parameters.MaxMessages > 0 ? parameters.MaxMessages : ActionRecipientCount) - 1) * avgInterval;
        var ts = TimeSpan.FromSeconds(totalSeconds);

        ActionEstimatedTime = ts.TotalHours >= 1
            ? $"{(int)ts.TotalHours}h {ts.Minutes:D2}min"
            : $"{ts.Minutes:D2}min {ts.Seconds:D2}s";
    }

    private void UpdateSendState()
    {
        // A lapsed subscription wins and disables sending. Next, Starting, Sending, Paused,
        // Pausing and Canceling are left untouched, so a recompute does not interrupt a running
        // job. Otherwise the bar is Ready only with a server, at least one recipient and ready
        // message text, and the Disabled text names the first missing item in that order.
        if (!_accountService.HasActiveSubscription)
        {
            ActionSendState = SendingState.Disabled;
            ActionSendStateText = "Assinatura suspensa";
            OnPropertyChanged(nameof(CanExecuteSend));
            return;
        }

        // Não sobrescreve estados ativos de envio
        if (ActionSendState is SendingState.Starting or SendingState.Sending or SendingState.Paused or SendingState.Pausing or SendingState.Canceling)
            return;

        if (ActiveBarServer is null || ActionRecipientCount <= 0 || !IsMessageContentReady)
        {
            ActionSendState = SendingState.Disabled;
            ActionSendStateText = ActiveBarServer is null ? "Selecione uma instância"
                : ActionRecipientCount <= 0 ? "Adicione destinatários"
                : "Escreva uma mensagem";
        }
        else
        {
            ActionSendState = SendingState.Ready;
            ActionSendStateText = "Pronto para enviar";
        }
        OnPropertyChanged(nameof(CanExecuteSend));
    }

    [RelayCommand]
    private async Task CancelSendAsync()
    {
        // Works only while Starting, Sending or Paused, and asks for confirmation first. The
        // interim Disabled state makes CanExecuteSend false during CancelAsync. Afterwards
        // UpdateActionBarState recomputes the bar from the current selection, because Disabled is
        // not a preserved state.
        if (ActionSendState is not (SendingState.Starting or SendingState.Sending or SendingState.Paused))
            return;

        if (!_dialogService.Confirm(
            "Cancelar envio",
            "Deseja realmente cancelar o envio em andamento? O progresso atual será interrompido."))
            return;

        ActionSendState = SendingState.Disabled;
        ActionSendStateText = "Cancelando...";
        OnPropertyChanged(nameof(CanExecuteSend));

        await _sendingProcessor.CancelAsync();

        ActionSendState = SendingState.Disabled;
        ActionSendStateText = "Envio cancelado";
        _toastService.Show("Envio cancelado pelo usuário.", ToastType.Warning);
        UpdateActionBarState();
    }

    [RelayCommand]
    private async Task ExecuteSendAsync()
    {
        // Rechecks CanExecuteSend and confirms using the values shown in the bar, then validates
        // recipients, message and campaign before building the job. Each failed check sets
        // Disabled with a reason, shows a toast and cancels the action log entry. The entry is
        // disposed when the method returns.
        if (!CanExecuteSend) return;

        // A snapshot, so the confirmation text matches what the bar showed when the user clicked.
        var recipientCount = ActionRecipientCount;
        var instanceName = ActionSelectedInstanceName;
        var estimatedTime = ActionEstimatedTime;

        if (!_dialogService.Confirm(
            "Confirmar envio",
            $"Deseja enviar {recipientCount} mensagem(ns) pela instância \"{instanceName}\"?\n\n" +
            $"Tempo estimado: {estimatedTime}"))
            return;

        using var timer = _actionLog.BeginAction("ExecuteSend", "MainViewModel", ActiveBarServer?.Id, $"Destinatários={recipientCount}, Instância={instanceName}");

        ActionSendState = SendingState.Validating;
        ActionSendStateText = "Validando dados...";
        OnPropertyChanged(nameof(CanExecuteSend));

        try
        {
            // 1. Coletar destinatários selecionados
            var recipientsVm = _navigationService.Recipients;
            List<Contact> selectedContacts;
            // When the navigation service has no recipients view model, the selection is read from
            // the repository instead, using each contact's IsSelected flag.
            if (recipientsVm is not null)
            {
                selectedContacts = await recipientsVm.GetSelectedContactsListAsync();
            }
            else
            {
                var repo = _serviceProvider.GetRequiredService<IContactRepository>();
                var allContacts = await repo.LoadAsync();
                selectedContacts = allContacts.Where(c => c.IsSelected).ToList();
            }

            // Checked again here because this list comes from a different source than
            // ActionRecipientCount.
            if (selectedContacts.Count == 0)
            {
                ActionSendState = SendingState.Disabled;
                ActionSendStateText = "Nenhum destinatário selecionado";
                _toastService.Show("Nenhum destinatário selecionado.", ToastType.Warning);
                timer?.Cancel("Nenhum destinatário selecionado");
                return;
            }

            // 2. Capturar mensagem
            var composerVm = _navigationService.MessageComposer;
            if (composerVm is null || string.IsNullOrWhiteSpace(composerVm.MessageText))
            {
                ActionSendState = SendingState.Disabled;
                ActionSendStateText = "Escreva uma mensagem";
                _toastService.Show("Escreva uma mensagem antes de enviar.", ToastType.Warning);
                timer?.Cancel("Mensagem vazia");
                return;
            }
            var messageText = composerVm.MessageText;

            // 3. Instância ativa
            var targetServer = ActiveBarServer;

            // The job receives the object returned by Clone, not the Parameters instance held by
            // the sending state service.
            var parameters = _sendingState.Parameters.Clone();

            var campaignId = composerVm.SelectedCampaign?.Id;
            var campaignName = composerVm.SelectedCampaign?.Name;
            // The campaign is checked only here, not by CanExecuteSend, so a missing campaign
            // shows up only after the user confirms.
            if (campaignId is null)
            {
                ActionSendState = SendingState.Disabled;
                ActionSendStateText = "Selecione uma campanha";
                _toastService.Show("Selecione uma campanha antes de enviar.", ToastType.Warning);
                timer?.Cancel("Campanha não selecionada");
                return;
            }

            // Id is a new GUID in the 32-digit "N" format, with no hyphens. Attachments is a list
            // of the composer's attachments, or null when the composer's Attachments is null.
            var job = new SendingJob(
                Id: Guid.NewGuid().ToString("N"),
                InstanceId: targetServer.Id,
                Port: targetServer.Port,
                MessageBody: messageText,
                Contacts: selectedContacts,
                Parameters: parameters,
                CreatedAt: DateTime.UtcNow,
                CampaignId: campaignId,
                CampaignName: campaignName,
                InstanceName: targetServer.Name,
                Attachments: composerVm.Attachments?.ToList());

            // Set before the call so the bar shows the start at once; later states come from the
            // processor's events.
            ActionSendState = SendingState.Sending;
            ActionSendStateText = "Enviando...";
            OnPropertyChanged(nameof(CanExecuteSend));

            // 4. Iniciar envio — o processador gerencia o lifecycle e atualiza a ActionBar via eventos
            await _sendingProcessor.StartSendingAsync(job);
            // Completion here only records that the job was started, not that it finished.
            timer?.Complete($"Envio iniciado: {selectedContacts.Count} destinatários");
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from the start call is treated as a validation problem
            // and gets a warning; any other exception is logged as an error.
            ActionSendState = SendingState.Error;
            ActionSendStateText = "Erro ao iniciar envio";
            timer.Fail(ex);
            Log.Warning(ex, "Erro de validação ao iniciar envio");
            _toastService.Show("Não foi possível iniciar o envio. Verifique os parâmetros e tente novamente.", ToastType.Warning);
        }
        catch (Exception ex)
        {
            ActionSendState = SendingState.Error;
            ActionSendStateText = "Erro inesperado";
            timer.Fail(ex);
            Log.Error(ex, "Erro ao iniciar envio");
            _toastService.Show("Erro inesperado ao iniciar envio.", ToastType.Error);
        }
    }

    public async Task LoadServersAsync()
    {
        // Full rebuild. A license that validates as false stops polling and returns; a failed
        // validation returns but leaves polling running, and both cases happen before
        // IncrementActive. Under the lock it refreshes the Node bar status, disposes and clears
        // every existing server, then initializes each detected instance one at a time before
        // adding it, so the collection holds only initialized entries. Auto-start runs last, still
        // under the lock.
        try
        {
            if (!await _accountService.ValidateLicenseAsync())
            {
                _pollTimer.Stop();
                return;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha ao validar licença em LoadServersAsync; polling preservado");
            return;
        }
        // Counted before taking the lock, so DisposeAsync also waits for a call that is still
        // queued on it.
        IncrementActive();
        bool lockAcquired = false;
        try
        {
            // _disposed is checked after each await because disposal may have begun while this
            // call was suspended.
            if (_disposed) return;

            await _serverLock.WaitAsync(_cts.Token);
            lockAcquired = true;

            if (_disposed) return;

            IsLoading = true;
            HasLoadError = false;
            LoadErrorMessage = "";
            await CheckNodeBarStatusAsync();
            if (_disposed) return;

            foreach (var server in Servers)
            {
                try
                {
                    // Removing the Deleted handler first means OnServerDeleted cannot remove this
                    // server from Servers while the foreach is still enumerating the collection,
                    // which would throw.
                    server.Deleted -= OnServerDeleted;
                    server.StopStatusPolling();
                    await server.DisposeAsync();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Falha ao descartar instância durante LoadServersAsync");
                }
            }
            Servers.Clear();

            var instances = await _detectionService.DetectInstancesAsync();
            if (_disposed) return;

            foreach (var instance in instances)
            {
                if (_disposed) return;
                var vm = CreateServerViewModel(instance);
                await vm.InitializeAsync();
                if (_disposed) return;
                Servers.Add(vm);
            }

            HasServers = Servers.Count > 0;
            Log.Information("{Count} instâncias carregadas", Servers.Count);
            if (_disposed) return;

            // Starts the poll timer when servers exist and stops it when none do.
            if (HasServers && !_pollTimer.IsEnabled)
                _pollTimer.Start();
            else if (!HasServers && _pollTimer.IsEnabled)
                _pollTimer.Stop();

            // AutoStart: inicia instâncias configuradas para start automático
            await AutoStartInstancesAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancellation of _cts comes from DisposeAsync, so this ends quietly.
            return;
        }
        catch (Exception ex)
        {
            if (!_disposed)
            {
                Log.Error(ex, "Erro ao carregar instâncias");
                HasLoadError = true;
                LoadErrorMessage = "Falha ao carregar servidores. Verifique se as instâncias estão configuradas corretamente.";
            }
        }
        finally
        {
            // Runs even when the lock was never acquired. The release is guarded by lockAcquired,
            // so a call that gave up waiting does not release a slot it never held.
            IsLoading = false;
            if (lockAcquired)
            {
                try { _serverLock.Release(); }
                catch (SemaphoreFullException) { }
            }
            DecrementActive();
        }
    }

    [RelayCommand]
    public async Task RetryLoadAsync()
    {
        await LoadServersAsync();
    }

    private async Task RefreshServersAsync()
    {
        // Incremental update keyed by FolderPath, compared case-insensitively. Existing C:\A and
        // C:\B with detected c:\b and C:\C removes A, keeps B and adds C. Unlike LoadServersAsync
        // it keeps existing view models alive, never sets IsLoading, and starts the poll timer
        // when servers exist but never stops it. A failure to add one instance only skips that
        // instance.
        try
        {
            if (!await _accountService.ValidateLicenseAsync())
            {
                _pollTimer.Stop();
                return;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha ao validar licença em RefreshServersAsync; polling preservado");
            return;
        }
        IncrementActive();
        bool lockAcquired = false;
        try
        {
            if (_disposed) return;

            await _serverLock.WaitAsync(_cts.Token);
            lockAcquired = true;

            if (_disposed) return;

            var instances = await _detectionService.DetectInstancesAsync();
            if (_disposed) return;

            // Cria conjuntos por caminho da pasta para comparação
            var currentPaths = new HashSet<string>(instances.Select(i => i.FolderPath), StringComparer.OrdinalIgnoreCase);
            // Built before any removal, so the add loop compares against the paths present at the
            // start.
            var existingPaths = new HashSet<string>(Servers.Select(s => s.FolderPath), StringComparer.OrdinalIgnoreCase);

            // Remove instâncias da coleção que não existem mais em disco (por caminho)
            var toRemove = Servers.Where(s => !currentPaths.Contains(s.FolderPath)).ToList();
            foreach (var server in toRemove)
            {
                if (_disposed) return;
                server.Deleted -= OnServerDeleted;
                server.StopStatusPolling();
                try
                {
                    await server.DisposeAsync();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Falha ao descartar instância removida da barra");
                }
                Servers.Remove(server);
                // Removing the active server also clears the action bar's target.
                if (ActiveBarServer == server)
                {
                    ActiveBarServer = null;
                }
                Log.Information("Instância removida da barra: {Name}", server.Name);
            }

            // Adiciona apenas novas instâncias (por caminho)
            foreach (var instance in instances)
            {
                if (!existingPaths.Contains(instance.FolderPath))
                {
                    if (_disposed) return;
                    try
                    {
                        var vm = CreateServerViewModel(instance);
                        await vm.InitializeAsync();
                        if (_disposed) return;
                        Servers.Add(vm);
                        Log.Information("Nova instância detectada na barra: {Name}", instance.Name);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Falha ao adicionar nova instância {Name}", instance.Name);
                    }
                }
            }

            if (_disposed) return;

            HasServers = Servers.Count > 0;
            if (HasServers && !_pollTimer.IsEnabled)
                _pollTimer.Start();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            if (!_disposed)
                Log.Warning(ex, "Erro ao atualizar instâncias");
        }
        finally
        {
            if (lockAcquired)
            {
                try { _serverLock.Release(); }
                catch (SemaphoreFullException) { }
            }
            DecrementActive();
        }
    }

    private async Task PollStatusesAsync()
    {
        // A lapsed subscription stops the timer and refreshes the bar without taking the lock.
        // Otherwise each server's RefreshStatusCommand runs one after another under the lock, so a
        // poll does not overlap a load or refresh.
        if (!_accountService.HasActiveSubscription)
        {
            _pollTimer.Stop();
            UpdateActionBarState();
            return;
        }
        IncrementActive();
        bool lockAcquired = false;
        try
        {
            if (_disposed) return;

            await _serverLock.WaitAsync(_cts.Token);
            lockAcquired = true;

            if (_disposed) return;

            foreach (var server in Servers)
            {
                if (_disposed) return;
                await server.RefreshStatusCommand.ExecuteAsync(null);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            if (!_disposed)
                Log.Warning(ex, "Erro ao atualizar status na barra");
        }
        finally
        {
            if (lockAcquired)
            {
                try { _serverLock.Release(); }
                catch (SemaphoreFullException) { }
            }
            DecrementActive();
        }
    }

    [RelayCommand]
    private async Task SelectServerAsync(ServerInstanceViewModel? server)
    {
        // Navigation to the detail screen happens first, and only if it succeeds does the active
        // flag move from the previous server to this one. The shared poll timer is then stopped
        // and this server polls its own status.
        if (server == null || _disposed)
            return;

        var success = await _navigationService.NavigateToServerDetailAsync(server);
        if (!success)
            return;

        if (ActiveBarServer != null)
            ActiveBarServer.IsActiveInstance = false;

        server.IsActiveInstance = true;
        ActiveBarServer = server;

        _pollTimer.Stop();
        server.StartStatusPolling();
    }

    [RelayCommand]
    private async Task NavigateToInstall()
    {
        // Entry point for creating a new instance. It detects Node, shows the prerequisite flow
        // when the environment is not valid, and otherwise stops polling and opens the install
        // wizard. Each failure is logged, recorded on the action log entry and shown as a toast.
        if (_disposed || _isNavigatingToInstall)
            return;

        using var timer = _actionLog.BeginAction("NavigateToInstall", "MainViewModel", null, null);
        _isNavigatingToInstall = true;

        try
        {
            NodeEnvironment environment;
            try
            {
                environment = await _nodeDetectionService.DetectAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Falha ao detectar Node.js");
                timer?.Fail(ex, "Falha ao detectar Node.js");
                _toastService.Error("Ocorreu um erro ao verificar o Node.js. Tente novamente.");
                return;
            }

            if (!IsNodeEnvironmentValid(environment))
            {
                try
                {
                    await HandleNodeNotAvailableAsync(environment);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Falha ao exibir modal de pré-requisito do Node.js");
                    timer?.Fail(ex, "Falha ao exibir modal de pré-requisito");
                    _toastService.Error("Não foi possível exibir as informações de pré-requisito.");
                }
                return;
            }

            try
            {
                _pollTimer.Stop();
                await _navigationService.NavigateToAsync<InstallWizardViewModel>();
                timer?.Complete();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Falha ao abrir assistente de instalação");
                timer?.Fail(ex, "Falha ao abrir assistente");
                _toastService.Error("Não foi possível abrir o assistente de instalação.");
            }
        }
        finally
        {
            _isNavigatingToInstall = false;
        }
    }

    private static bool IsNodeEnvironmentValid(NodeEnvironment environment)
    {
        // Valid only when all five checks hold: Node is reported as installed, the Node path
        // exists on disk, the major version is at least AppConstants.MinimumNodeVersionMajor, the
        // npm path exists on disk, and npm is reported as installed. A null environment is
        // invalid.
        if (environment == null || !environment.IsNodeInstalled)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(environment.NodePath) || !File.Exists(environment.NodePath))
        {
            return false;
        }

        if (environment.NodeMajorVersion < Helpers.AppConstants.MinimumNodeVersionMajor)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(environment.NpmPath) || !File.Exists(environment.NpmPath))
        {
            return false;
        }

        if (!environment.IsNpmInstalled)
        {
            return false;
        }

        return true;
    }

    private async Task HandleNodeNotAvailableAsync(NodeEnvironment environment)
    {
        // Antes de mostrar o modal, verificar se o Node.js está realmente ausente.
        // A instalação não deve ser exibida se o Node.js já está operacional (pode ter sido
        // instalado por outra aplicação na mesma máquina).
        try
        {
            // If a fresh detection now passes, the modal is skipped and the wizard opens directly.
            // If the recheck fails, the earlier environment is kept for the message.
            var freshEnv = await _nodeDetectionService.DetectAsync();
            if (IsNodeEnvironmentValid(freshEnv))
            {
                _pollTimer.Stop();
                await _navigationService.NavigateToAsync<InstallWizardViewModel>();
                return;
            }
            environment = freshEnv;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Rechecagem de Node.js antes do modal falhou");
        }

        // The dialog offers Install only when the service reports an offline installer and no
        // install is running.
        var offlineInstallerAvailable = _nodeInstallerService.IsInstallerAvailable() && !_isInstallingNode;
        var title = "Pré-requisito";
        var message = "O Node.js 20+ é obrigatório para criar uma instância.\n\n";

        // The first matching reason is reported: version below the minimum, then npm not working
        // for a detected version, and otherwise Node not found.
        if (environment != null &&
            !string.IsNullOrWhiteSpace(environment.NodeVersion) &&
            environment.NodeMajorVersion < Helpers.AppConstants.MinimumNodeVersionMajor)
        {
            message += $"Node.js {environment.NodeVersion} encontrado, mas a versão mínima requerida é 20+.\n\n";
        }
        else if (environment != null &&
                 !string.IsNullOrWhiteSpace(environment.NodeVersion) &&
                 !environment.IsNpmInstalled)
        {
            message += $"Node.js {environment.NodeVersion} encontrado, mas o npm não está funcional.\n\n";
            message += $"O Node.js do sistema pode continuar em uso por outras aplicações. Tente “Verificar novamente” ou repare/instale o Node.js apenas se o npm continuar indisponível.\n\n";
        }
        else
        {
            message += "O Node.js não foi encontrado no computador.\n\n";
        }

        // Diagnostics show placeholder text for any missing version or path.
        if (environment != null)
        {
            message += "--- Diagnóstico ---\n";
            message += $"Node: {environment.NodeVersion ?? "(não informado)"}\n";
            message += $"Caminho do Node: {environment.NodePath ?? "(não localizado)"}\n";
            message += $"Caminho do npm: {environment.NpmPath ?? "(não localizado)"}\n";
            message += $"npm funcional: {(environment.IsNpmInstalled ? "sim" : "não")}\n\n";
        }

        if (offlineInstallerAvailable)
        {
            message += "O instalador offline está disponível no pacote.\n\nDeseja instalar o Node.js agora?";
        }
        else
        {
            message += "O instalador offline não está disponível neste pacote.\n\nInstale o Node.js manualmente a partir de https://nodejs.org/ e tente novamente.";
        }

        Log.Information(
            "SCR3A | Pré-requisito Node | NodeVersion={NodeVersion} | NodePath={NodePath} | NpmPath={NpmPath} | NpmOk={NpmOk}",
            environment?.NodeVersion,
            environment?.NodePath,
            environment?.NpmPath,
            environment?.IsNpmInstalled);

        // Recheck and Install are handled below; any other result ends the flow without further
        // action.
        var result = _dialogService.ShowNodePrerequisiteDialog(title, message, offlineInstallerAvailable);

        if (result == NodePrerequisiteResult.Recheck)
        {
            try
            {
                // Detects once more and opens the wizard on success; otherwise it warns, and the
                // user has to start the flow again.
                var recheckEnv = await _nodeDetectionService.DetectAsync();
                if (IsNodeEnvironmentValid(recheckEnv))
                {
                    _pollTimer.Stop();
                    await _navigationService.NavigateToAsync<InstallWizardViewModel>();
                    return;
                }

                _toastService.Warning("Node.js/npm ainda não estão prontos. Verifique a instalação do npm.");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Falha ao revalidar Node.js após Recheck");
                _toastService.Error("Não foi possível verificar o Node.js novamente.");
            }

            return;
        }

        if (result == NodePrerequisiteResult.Install)
        {
            if (!offlineInstallerAvailable)
            {
                _toastService.Warning("O instalador do Node.js não está disponível. Instale o Node.js 20+ manualmente.");
                return;
            }

            // Antes de rodar o MSI (que pode retornar 1638), recheck silencioso.
            try
            {
                // Silent recheck before running the installer. A valid environment found here
                // opens the wizard without installing.
                var preInstallEnv = await _nodeDetectionService.DetectAsync();
                if (IsNodeEnvironmentValid(preInstallEnv))
                {
                    _pollTimer.Stop();
                    await _navigationService.NavigateToAsync<InstallWizardViewModel>();
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Pré-check de Node.js antes do MSI falhou");
            }

            // Set for the installer's duration and cleared in finally, even when InstallAsync
            // throws.
            _isInstallingNode = true;
            NodeInstallResult installResult;
            try
            {
                installResult = await _nodeInstallerService.InstallAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao executar instalador do Node.js");
                _toastService.Error("Ocorreu um erro ao executar o instalador do Node.js.");
                return;
            }
            finally
            {
                _isInstallingNode = false;
            }

            if (installResult.WasCancelled)
            {
                _toastService.Show("Instalação do Node.js cancelada pelo usuário.", ToastType.Info);
                return;
            }

            if (!installResult.Success)
            {
                // 1603 / 1638: outra instalação do Node.js pode já existir. Rechecar: se o Node
                // está válido, segue sem mostrar erro ao usuário.
                if (installResult.ExitCode is 1603 or 1638)
                {
                    try
                    {
                        var afterInstallErrorEnv = await _nodeDetectionService.DetectAsync();
                        if (IsNodeEnvironmentValid(afterInstallErrorEnv))
                        {
                            _toastService.Success("Usando a instalação existente do Node.js.");
                            _pollTimer.Stop();
                            await _navigationService.NavigateToAsync<InstallWizardViewModel>();
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Reavaliação de Node.js após MSI {ExitCode} falhou", installResult.ExitCode);
                    }
                }

                _toastService.Error(installResult.ErrorMessage ?? "Não foi possível instalar o Node.js.");
                return;
            }

            NodeEnvironment postInstallEnv;
            try
            {
                postInstallEnv = await _nodeDetectionService.DetectAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Falha ao re-detectar Node.js após instalação");
                _toastService.Error("Ocorreu um erro ao verificar o Node.js após a instalação.");
                return;
            }

            // Even after a reported success, the environment must still validate before the wizard
            // opens. When it does not, exit code 3010 gets the restart message and any other code
            // gets the inconclusive message.
            if (IsNodeEnvironmentValid(postInstallEnv))
            {
                _toastService.Success("Node.js " + postInstallEnv.NodeVersion + " instalado com sucesso.");
                try
                {
                    _pollTimer.Stop();
                    await _navigationService.NavigateToAsync<InstallWizardViewModel>();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Falha ao abrir assistente após instalação do Node.js");
                    _toastService.Error("Não foi possível abrir o assistente de instalação.");
                }
            }
            else
            {
                if (installResult.ExitCode == 3010)
                {
                    _dialogService.ShowMessage("Instalação concluída - Reinicialização necessária",
                        "O Node.js foi instalado, mas é necessário reiniciar o computador para que o Node.js seja detectado.\n\n" +
                        "Após reiniciar, clique novamente em '+ Nova Instância'.");
                }
                else
                {
                    _dialogService.ShowMessage("Instalação inconclusiva",
                        "A instalação foi concluída, mas o Node.js ainda não foi detectado ou está inválido.\n\n" +
                        "Reinicie o aplicativo ou instale o Node.js 20+ manualmente.");
                }
            }
        }
    }

    [RelayCommand]
    private async Task NavigateToTutorialsAsync()
    {
        // Stops polling before opening the tutorials screen.
        _pollTimer.Stop();
        await _navigationService.NavigateToAsync<TutorialViewModel>();
    }

    // ---------------------------------------------------------------
    // Node.js Status
    // ---------------------------------------------------------------

    private async Task CheckNodeBarStatusAsync()
    {
        // Called from LoadServersAsync while it holds _serverLock. Bundled versus system Node only
        // changes the label text. On failure IsNodeAvailable becomes false, IsHomeNodeInstalled
        // keeps its previous value, and IsNodeChecking is cleared in finally.
        IsNodeChecking = true;
        try
        {
            var env = await _nodeDetectionService.DetectAsync();
            IsNodeAvailable = env.IsNodeInstalled;
            // A successful install reported by Home still counts even when detection does not find
            // Node.
            IsHomeNodeInstalled = env.IsNodeInstalled || Home.IsInstallationSuccessful;

            if (env.IsNodeInstalled)
            {
                NodeBarStatus = env.IsBundledNode
                    ? "Node.js embarcado: " + env.NodeVersion
                    : "Node.js do sistema: " + env.NodeVersion;
            }
            else
            {
                NodeBarStatus = "Node.js não encontrado";
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Erro ao verificar Node.js");
            IsNodeAvailable = false;
            NodeBarStatus = "Erro ao verificar Node.js";
        }
        finally
        {
            IsNodeChecking = false;
        }
    }

    private async Task AutoStartInstancesAsync()
    {
        // Runs at the end of LoadServersAsync, still under _serverLock. Candidates are collected
        // first and then started one at a time. A server qualifies only with a non-null Config,
        // AutoStart on, not running and no active process. A failed start is logged and the next
        // server is tried.
        if (_disposed)
            return;

        var instancesToStart = new List<ServerInstanceViewModel>();
        foreach (var server in Servers)
        {
            if (server.Config != null && server.Config.AutoStart && !server.IsRunning && !server.HasActiveProcess)
            {
                instancesToStart.Add(server);
            }
        }

        if (instancesToStart.Count == 0)
            return;

        Log.Information("AutoStart: {Count} instâncias configuradas para iniciar automaticamente", instancesToStart.Count);

        foreach (var server in instancesToStart)
        {
            if (_disposed)
                return;

            try
            {
                Log.Information("AutoStart: iniciando {Name}...", server.Name);
                await server.StartCommand.ExecuteAsync(null);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "AutoStart: falha ao iniciar {Name}", server.Name);
            }
        }
    }

    private ServerInstanceViewModel CreateServerViewModel(ServerInstance instance)
    {
        // Each instance view model gets its services from the service provider, plus this class's
        // navigation and account services. The Deleted subscription made here is removed in
        // OnServerDeleted and whenever a load or refresh drops the server.
        var vm = new ServerInstanceViewModel(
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

        vm.Deleted += OnServerDeleted;

        return vm;
    }

    private void OnServerDeleted(object? sender, EventArgs e)
    {
        // Handles an instance reporting its own deletion: it unsubscribes, stops the instance's
        // polling, removes it from Servers, clears the action bar target if that instance was
        // active, and stops the poll timer once no servers remain. Senders that are not instance
        // view models are ignored.
        if (sender is not ServerInstanceViewModel vm)
            return;

        vm.Deleted -= OnServerDeleted;

        vm.StopStatusPolling();
        Servers.Remove(vm);

        if (ActiveBarServer == vm)
        {
            ActiveBarServer = null;
        }

        HasServers = Servers.Count > 0;
        if (!HasServers && _pollTimer.IsEnabled)
            _pollTimer.Stop();

        Log.Information("Instância removida da coleção: {Name}", vm.Name);
    }
}
