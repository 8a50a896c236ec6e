/*
 * Switches the app's current screen view model and section, and sends the user to the subscription
 * screen when account or subscription checks fail. The composer, send-settings, recipients and
 * dashboard view models are created from the service provider on first use and reused afterwards;
 * other types are requested from the provider on every navigation. The synchronous methods read
 * the account service's flags, while the async ones call license validation and fall back to the
 * subscription flag if validation throws. Each navigation runs inside an action-log timer that is
 * completed on success or redirect, or failed and rethrown on exception, and NavigationChanged
 * fires after the state is updated.
 */
using Bellalio.Models;
using Bellalio.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace Bellalio.Services
{
    public class NavigationService : INavigationService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IActionLogService _actionLog;
        private readonly IAccountService _accountService;
        /// <summary>
        /// The screen being shown. The subscription redirect also writes it, without touching
        /// CurrentSection.
        /// </summary>
        private ObservableObject? _currentViewModel;
        /// <summary>
        /// These four caches are filled lazily and never cleared here, so one instance keeps its
        /// state across all visits made through this service.
        /// </summary>
        private MessageComposerViewModel? _cachedMessageComposer;
        private SendSettingsViewModel? _cachedSendSettings;
        private RecipientsViewModel? _cachedRecipients;
        private SendDashboardViewModel? _cachedSendDashboard;

        public NavigationService(IServiceProvider serviceProvider, IAccountService? accountService = null, IActionLogService? actionLogService = null)
        {
            _serviceProvider = serviceProvider;
            // GetService returns null when the service is not registered; the null-forgiving
            // operator only silences the compiler, which is why later checks still compare
            // _accountService to null.
            _accountService = accountService ?? serviceProvider.GetService<IAccountService>()!;
            // Without an injected log, a private ActionLogService instance is used, so timings go
            // only to that local instance.
            _actionLog = actionLogService ?? new ActionLogService();
        }

        public ObservableObject? CurrentViewModel => _currentViewModel;
        public MessageComposerViewModel? MessageComposer => _cachedMessageComposer;
        public SendSettingsViewModel? SendSettings => _cachedSendSettings;
        public RecipientsViewModel? Recipients => _cachedRecipients;
        public SendDashboardViewModel? SendDashboard => _cachedSendDashboard;
        public AppSection CurrentSection { get; private set; }
        public event Action? NavigationChanged;

        private SendSettingsViewModel GetOrCreateSendSettings()
        {
            // Returns the cached instance, or resolves it once and stores it. The sync and async
            // section switches share this helper, so they get the same object.
            return _cachedSendSettings ?? (_cachedSendSettings = _serviceProvider.GetRequiredService<SendSettingsViewModel>());
        }

        private SendDashboardViewModel GetOrCreateSendDashboard()
        {
            return _cachedSendDashboard ?? (_cachedSendDashboard = _serviceProvider.GetRequiredService<SendDashboardViewModel>());
        }

        /// <summary>
        /// Maps a view model type to the section marked as active. Types missing here, such as the
        /// subscription, profile and subscription-switch screens, leave CurrentSection unchanged.
        /// Home, install wizard and tutorial all count as Connections.
        /// </summary>
        private static readonly Dictionary<Type, AppSection> SectionMap = new()
        {
            { typeof(HomeViewModel), AppSection.Connections },
            { typeof(ConnectionsViewModel), AppSection.Connections },
            { typeof(MessageComposerViewModel), AppSection.MessageComposer },
            { typeof(RecipientsViewModel), AppSection.Recipients },
            { typeof(SendSettingsViewModel), AppSection.SendSettings },
            { typeof(InstallWizardViewModel), AppSection.Connections },
            { typeof(TutorialViewModel), AppSection.Connections },
            { typeof(SettingsViewModel), AppSection.Settings },
            { typeof(SendDashboardViewModel), AppSection.SendDashboard },
        };

        public void NavigateTo<TViewModel>() where TViewModel : ObservableObject
        {
            using (var timer = _actionLog.BeginAction("NavigateTo", nameof(NavigationService)))
            {
                try
                {
                    // Free screens skip the account check entirely, so they stay reachable without
                    // an account or subscription.
                    if (!IsFreeScreen<TViewModel>())
                    {
                        if (!CanAccessResource())
                        {
                            // The redirect counts as a normal outcome, so the timer is completed,
                            // not failed. CurrentSection keeps its previous value.
                            NavigateToSubscription();
                            timer.Complete();
                            return;
                        }
                    }
                    // Checks the four cached types in order, then falls back to the provider.
                    // Example: calling NavigateTo<RecipientsViewModel>() twice yields one shared
                    // instance, while NavigateTo<HomeViewModel>() calls GetRequiredService each
                    // time.
                    _currentViewModel = typeof(TViewModel) == typeof(MessageComposerViewModel) 
                        ? (_cachedMessageComposer ?? (_cachedMessageComposer = _serviceProvider.GetRequiredService<MessageComposerViewModel>()))
                        : typeof(TViewModel) == typeof(SendSettingsViewModel)
                            ? GetOrCreateSendSettings()
                            : typeof(TViewModel) == typeof(RecipientsViewModel)
                                ? (_cachedRecipients ?? (_cachedRecipients = _serviceProvider.GetRequiredService<RecipientsViewModel>()))
                                : typeof(TViewModel) == typeof(SendDashboardViewModel)
                                    ? GetOrCreateSendDashboard()
                                    : (ObservableObject)_serviceProvider.GetRequiredService<TViewModel>();
                    // Unmapped types keep the previous section. Example: going from the composer
                    // to ProfileViewModel leaves MessageComposer as the section.
                    CurrentSection = SectionMap.TryGetValue(typeof(TViewModel), out var section) ? section : CurrentSection;
                    // Raised only after both the view model and the section are set, so handlers
                    // see a consistent pair.
                    NavigationChanged?.Invoke();
                    timer.Complete();
                }
                catch (Exception ex) { timer.Fail(ex); throw; }
            }
        }

        private bool CanAccessResource()
        {
            // With no account service, every gated navigation redirects to the subscription
            // screen.
            if (_accountService == null) return false;
            return _accountService.HasCurrentAccount && _accountService.HasActiveSubscription;
        }

        private void NavigateToSubscription()
        {
            _currentViewModel = _serviceProvider.GetRequiredService<SubscriptionViewModel>();
            NavigationChanged?.Invoke();
        }

        public void NavigateToSection(AppSection section)
        {
            using (var timer = _actionLog.BeginAction("NavigateToSection", nameof(NavigationService)))
            {
                try
                {
                    // Unlike NavigateTo, there is no free-screen exemption here: every section
                    // needs an account and an active subscription.
                    if (!CanAccessResource())
                    {
                        NavigateToSubscription();
                        timer.Complete();
                        return;
                    }
                    // The section is set before the view model is picked. For a section without a
                    // case below, such as Settings, the section changes while the shown view model
                    // stays as it was.
                    CurrentSection = section;
                    _currentViewModel = section switch
                    {
                        AppSection.Connections => _serviceProvider.GetRequiredService<ConnectionsViewModel>(),
                        AppSection.MessageComposer => _cachedMessageComposer ?? (_cachedMessageComposer = _serviceProvider.GetRequiredService<MessageComposerViewModel>()),
                        AppSection.Recipients => _cachedRecipients ?? (_cachedRecipients = _serviceProvider.GetRequiredService<RecipientsViewModel>()),
                        AppSection.SendSettings => GetOrCreateSendSettings(),
                        AppSection.SendDashboard => GetOrCreateSendDashboard(),
                        _ => CurrentViewModel
                    };
                    NavigationChanged?.Invoke();
                    timer.Complete();
                }
                catch (Exception ex) { timer.Fail(ex); throw; }
            }
        }

        public void NavigateToServerDetail(ServerInstanceViewModel server)
        {
            using (var timer = _actionLog.BeginAction("NavigateToServerDetail", nameof(NavigationService)))
            {
                try
                {
                    if (!CanAccessResource())
                    {
                        NavigateToSubscription();
                        timer.Complete();
                        return;
                    }
                    // The given server view model is shown as is. It is not cached, and it is
                    // highlighted under Connections.
                    _currentViewModel = server;
                    CurrentSection = AppSection.Connections;
                    NavigationChanged?.Invoke();
                    timer.Complete();
                }
                catch (Exception ex) { timer.Fail(ex); throw; }
            }
        }

        /// <summary>
        /// Returns false without calling validation when there is no current account. If validation
        /// throws, the cached subscription flag decides, so a failed check does not by itself lock
        /// the user out.
        /// </summary>
        private async Task<bool> ValidateLicenseFromDbAsync()
        {
            if (_accountService == null) return false;
            if (!_accountService.HasCurrentAccount) return false;
            
            try
            {
                return await _accountService.ValidateLicenseAsync();
            }
            catch
            {
                return _accountService.HasActiveSubscription;
            }
        }

        /// <summary>
        /// Screens reachable without a license. SettingsViewModel is free here, while the Settings
        /// section is not.
        /// </summary>
        private static bool IsFreeScreen<TViewModel>() where TViewModel : ObservableObject => typeof(TViewModel) == typeof(SubscriptionViewModel)
                || typeof(TViewModel) == typeof(TutorialViewModel)
                || typeof(TViewModel) == typeof(ProfileViewModel)
                || typeof(TViewModel) == typeof(SubscriptionSwitchViewModel)
                || typeof(TViewModel) == typeof(SettingsViewModel);
        /// <summary>
        /// Every case, including the default, returns false, so NavigateToSectionAsync always
        /// validates the license.
        /// </summary>
        private static bool IsFreeScreen(AppSection section) => section switch
        {
            AppSection.Connections => false,
            AppSection.MessageComposer => false,
            AppSection.Recipients => false,
            AppSection.SendSettings => false,
            AppSection.SendDashboard => false,
            _ => false
        };

        
        /// <summary>
        /// Same resolution and section rules as NavigateTo. It returns false when redirected to
        /// subscription and true when the requested screen is shown.
        /// </summary>
        public async Task<bool> NavigateToAsync<TViewModel>() where TViewModel : ObservableObject
        {
            using var timer = _actionLog.BeginAction("NavigateToAsync", nameof(NavigationService));
            try
            {
                if (!IsFreeScreen<TViewModel>())
                {
                    // Validation is awaited before any state changes, so a denied request leaves
                    // the section untouched and only the subscription screen is shown.
                    if (!await ValidateLicenseFromDbAsync())
                    {
                        NavigateToSubscription();
                        timer.Complete();
                        return false;
                    }
                }
                _currentViewModel = typeof(TViewModel) == typeof(MessageComposerViewModel) 
                    ? (_cachedMessageComposer ?? (_cachedMessageComposer = _serviceProvider.GetRequiredService<MessageComposerViewModel>()))
                    : typeof(TViewModel) == typeof(SendSettingsViewModel)
                        ? GetOrCreateSendSettings()
                        : typeof(TViewModel) == typeof(RecipientsViewModel)
                            ? (_cachedRecipients ?? (_cachedRecipients = _serviceProvider.GetRequiredService<RecipientsViewModel>()))
                            : typeof(TViewModel) == typeof(SendDashboardViewModel)
                                ? GetOrCreateSendDashboard()
                                : (ObservableObject)_serviceProvider.GetRequiredService<TViewModel>();
                CurrentSection = SectionMap.TryGetValue(typeof(TViewModel), out var section) ? section : CurrentSection;
                NavigationChanged?.Invoke();
                timer.Complete();
                return true;
            }
            catch (Exception ex) { timer.Fail(ex); throw; }
        }

        public async Task<bool> NavigateToSectionAsync(AppSection section)
        {
            using var timer = _actionLog.BeginAction("NavigateToSectionAsync", nameof(NavigationService));
            try
            {
                // Since IsFreeScreen(section) is always false, this branch always runs the license
                // validation.
                if (!IsFreeScreen(section))
                {
                    if (!await ValidateLicenseFromDbAsync())
                    {
                        NavigateToSubscription();
                        timer.Complete();
                        return false;
                    }
                }
                CurrentSection = section;
                // Connections resolves a view model from the provider on each call. The other
                // listed sections reuse the cached instances shared with NavigateTo and
                // NavigateToSection.
                _currentViewModel = section switch
                {
                    AppSection.Connections => _serviceProvider.GetRequiredService<ConnectionsViewModel>(),
                    AppSection.MessageComposer => _cachedMessageComposer ?? (_cachedMessageComposer = _serviceProvider.GetRequiredService<MessageComposerViewModel>()),
                    AppSection.Recipients => _cachedRecipients ?? (_cachedRecipients = _serviceProvider.GetRequiredService<RecipientsViewModel>()),
                    AppSection.SendSettings => GetOrCreateSendSettings(),
                    AppSection.SendDashboard => GetOrCreateSendDashboard(),
                    _ => CurrentViewModel
                };
                NavigationChanged?.Invoke();
                timer.Complete();
                return true;
            }
            catch (Exception ex) { timer.Fail(ex); throw; }
        }

        public async Task<bool> NavigateToServerDetailAsync(ServerInstanceViewModel server)
        {
            using var timer = _actionLog.BeginAction("NavigateToServerDetailAsync", nameof(NavigationService));
            try
            {
                // No free-screen check applies: server details always require a valid license.
                if (!await ValidateLicenseFromDbAsync())
                {
                    NavigateToSubscription();
                    timer.Complete();
                    return false;
                }
                _currentViewModel = server;
                CurrentSection = AppSection.Connections;
                NavigationChanged?.Invoke();
                timer.Complete();
                return true;
            }
            catch (Exception ex) { timer.Fail(ex); throw; }
        }

        /// <summary>
        /// Lets callers wait for a pending server reload on MainViewModel, if it is registered. Any
        /// exception is logged as a warning and swallowed, so the returned task completes normally.
        /// </summary>
        public async Task WaitForPendingServersReloadAsync()
        {
            try
            {
                var mainVm = _serviceProvider.GetService<MainViewModel>();
                if (mainVm != null)
                    await mainVm.WaitForServersReloadAsync();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Erro ao aguardar recarregamento das instâncias");
            }
        }
    }
}
