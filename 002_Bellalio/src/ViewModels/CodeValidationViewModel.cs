using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Bellalio.ViewModels;

/// <summary>
/// Validação por código para a CodeValidationWindow: o código chega por e-mail (4 dígitos) ou por
/// WhatsApp (6 dígitos); verifyCode confere o código digitado e resendCode envia um novo.
/// IsValidated só fica true depois que verifyCode aceitou o código.
/// </summary>
public partial class CodeValidationViewModel : ObservableObject
{
    private readonly Func<string, bool> _verifyCode;
    private readonly Func<Task> _resendCode;
    private readonly int _codeLength;

    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string _message;
    [ObservableProperty] private string _error = string.Empty;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isValidated;

    public CodeValidationViewModel(Func<string, bool> verifyCode, Func<Task> resendCode, int codeLength = 4,
        string message = "Informe o código de validação enviado.")
    {
        _verifyCode = verifyCode;
        _resendCode = resendCode;
        _codeLength = codeLength;
        _message = message;
    }

    [RelayCommand]
    private Task ConfirmAsync()
    {
        ClearError();
        // Dots are removed first, so "12.34" is checked as "1234".
        var code = Code.Replace(".", "").Trim();
        if (!Regex.IsMatch(code, $@"^\d{{{_codeLength}}}$"))
        {
            ShowError($"O código deve conter exatamente {_codeLength} dígitos.");
            return Task.CompletedTask;
        }

        if (!_verifyCode(code))
        {
            ShowError("Código inválido ou expirado.");
            return Task.CompletedTask;
        }

        IsValidated = true;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ResendCodeAsync()
    {
        ClearError();
        IsLoading = true;
        try
        {
            await _resendCode();
            Code = string.Empty;
            Message = "Código reenviado com sucesso.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao reenviar código de validação");
            ShowError("Erro ao reenviar o código. Tente novamente.");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ShowError(string message)
    {
        Error = message;
        HasError = true;
    }

    private void ClearError()
    {
        Error = string.Empty;
        HasError = false;
    }
}
