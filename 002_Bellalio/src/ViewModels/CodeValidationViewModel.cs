using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Bellalio.ViewModels;

/// <summary>
/// Validação por código para a CodeValidationWindow: verifyCode confere o código digitado e
/// resendCode envia um novo. IsValidated só fica true depois que verifyCode aceitou o código.
/// </summary>
public partial class CodeValidationViewModel : ObservableObject
{
    private readonly Func<string, bool> _verifyCode;
    private readonly Func<Task> _resendCode;

    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string _error = string.Empty;
    [ObservableProperty] private bool _isValidated;

    public CodeValidationViewModel(Func<string, bool> verifyCode, Func<Task> resendCode)
    {
        _verifyCode = verifyCode;
        _resendCode = resendCode;
    }

    [RelayCommand]
    private Task ConfirmAsync()
    {
        // Dots are removed first, so "12.34" (as the code is sent) is checked as "1234".
        IsValidated = _verifyCode(Code.Replace(".", "").Trim());
        Error = IsValidated ? string.Empty : "Código inválido ou expirado.";
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ResendCodeAsync()
    {
        Error = string.Empty;
        try
        {
            await _resendCode();
            Code = string.Empty;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao reenviar código de validação");
            Error = "Erro ao reenviar o código. Tente novamente.";
        }
    }
}
