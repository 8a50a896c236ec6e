using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bellalio.ViewModels;

// SKELETON (lead's baseline): members callers use; issue 8 fills in the behaviour.
public partial class SendSettingsViewModel : ObservableObject, IDisposable
{
    [ObservableProperty] private ObservableCollection<ServerInstanceViewModel> _availableServers = new();

    [RelayCommand] private Task LoadDataAsync() => Task.CompletedTask;

    public void Dispose() { }
}
