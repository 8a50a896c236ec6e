using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bellalio.ViewModels;

// SKELETON (lead's baseline): members callers use; issue 9 fills in the behaviour.
public partial class CodeValidationViewModel : ObservableObject
{
    [ObservableProperty] private bool _isValidated;

    [RelayCommand] private Task ConfirmAsync() => Task.CompletedTask;
    [RelayCommand] private Task ResendCodeAsync() => Task.CompletedTask;
}
