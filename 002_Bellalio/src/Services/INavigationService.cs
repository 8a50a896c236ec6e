/*
 * Contract for the app's navigation: current view model and section, shared message, settings,
 * recipients and dashboard view models, synchronous and bool-returning async navigation, and a
 * NavigationChanged event.
 */
using Bellalio.Models;
using Bellalio.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bellalio.Services;

public interface INavigationService
{
    ObservableObject CurrentViewModel { get; }
    AppSection CurrentSection { get; }
    /// <summary>
    /// Defaults to an already completed task, so implementers with nothing to await need not
    /// override it.
    /// </summary>
    Task WaitForPendingServersReloadAsync() => Task.CompletedTask;
    MessageComposerViewModel MessageComposer { get; }
    SendSettingsViewModel SendSettings { get; }
    RecipientsViewModel Recipients { get; }
    SendDashboardViewModel SendDashboard { get; }
    void NavigateTo<TViewModel>() where TViewModel : ObservableObject;
    void NavigateToSection(AppSection section);
    void NavigateToServerDetail(ServerInstanceViewModel server);
    Task<bool> NavigateToAsync<TViewModel>() where TViewModel : ObservableObject;
    Task<bool> NavigateToSectionAsync(AppSection section);
    Task<bool> NavigateToServerDetailAsync(ServerInstanceViewModel server);
    event Action? NavigationChanged;
}
