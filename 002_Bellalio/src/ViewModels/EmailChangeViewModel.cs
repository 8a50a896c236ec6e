/*
 * Drives a two-step e-mail change for one account. Step 1 validates the new address, rejects one
 * equal to the current address ignoring case and surrounding spaces, checks that no other account
 * uses it, and sends a code. Step 2 checks a 4-digit code and then writes the address. Each
 * command first resets the bound error and success state through ClearMessages. The verification
 * service holds the pending code between the two steps; it is cleared before each send from step
 * 1, after a successful update, and when going back to step 1.
 */
using System.Text.RegularExpressions;
using Bellalio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Bellalio.ViewModels;

public partial class EmailChangeViewModel : ObservableObject
{
    private readonly IAccountService _accountService;
    private readonly IEmailVerificationService _emailVerification;
    private readonly int _contaId;
    private readonly string _currentEmail;

    [ObservableProperty]
    private string _newEmail = string.Empty;

    [ObservableProperty]
    private string _code = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string _error = string.Empty;

    [ObservableProperty]
    private bool _hasSuccess;

    [ObservableProperty]
    private string _successMessage = string.Empty;

    [ObservableProperty]
    private int _step = 1;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isSuccess;

    public EmailChangeViewModel(
        IAccountService accountService,
        IEmailVerificationService emailVerification,
        int contaId,
        string currentEmail)
    {
        _accountService = accountService;
        _emailVerification = emailVerification;
        _contaId = contaId;
        _currentEmail = currentEmail;
    }

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        ClearMessages();

        if (string.IsNullOrWhiteSpace(NewEmail) || !Regex.IsMatch(NewEmail, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            Error = "Informe um e-mail válido.";
            HasError = true;
            return;
        }

        var email = NewEmail.Trim().ToLowerInvariant();
        if (email == _currentEmail.Trim().ToLowerInvariant())
        {
            Error = "O novo e-mail deve ser diferente do atual.";
            HasError = true;
            return;
        }

        IsLoading = true;
        try
        {
            // Any exception from this lookup or from sending is caught below, logged and shown as
            // a generic error, and Step stays at 1.
            var taken = await _accountService.EmailExistsAsync(email);
            if (taken)
            {
                Error = "Este e-mail já está em uso por outra conta.";
                HasError = true;
                return;
            }

            // Clear runs before each send from step 1; ResendCodeAsync sends without it.
            _emailVerification.Clear();
            await _emailVerification.SendCodeAsync(email);
            SuccessMessage = "O código foi enviado para o novo e-mail.";
            HasSuccess = true;
            // Moving to step 2 happens only after the send completes without throwing.
            Step = 2;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao enviar código de e-mail");
            Error = "Erro ao enviar o código. Tente novamente.";
            HasError = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        ClearMessages();

        var code = Code.Replace(".", "").Trim();
        if (!Regex.IsMatch(code, @"^\d{4}$"))
        {
            Error = "O código deve conter exatamente 4 dígitos.";
            HasError = true;
            return;
        }

        // The code is checked before IsLoading is set, so a rejected code never reaches the
        // account update.
        if (!_emailVerification.VerifyCode(code))
        {
            Error = "Código inválido ou expirado.";
            HasError = true;
            return;
        }

        IsLoading = true;
        try
        {
            // The address is derived from NewEmail in the same way as in SendCodeAsync.
            var email = NewEmail.Trim().ToLowerInvariant();
            // Only the fifth argument carries a value, the lowercase address; all the others are
            // null.
            var ok = await _accountService.UpdateAccountProfileAsync(
                _contaId,
                null,
                null,
                null,
                email,
                null);

            // On false the verification service is left as it is and Step stays 2, so Confirm can
            // be run again.
            if (!ok)
            {
                Error = "Não foi possível alterar o e-mail. Tente novamente.";
                HasError = true;
                return;
            }

            _emailVerification.Clear();
            IsSuccess = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao confirmar alteração de e-mail");
            Error = "Erro ao alterar o e-mail. Tente novamente.";
            HasError = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ResendCodeAsync()
    {
        ClearMessages();
        IsLoading = true;
        try
        {
            // Sends again to the normalized NewEmail; unlike SendCodeAsync it calls no Clear and
            // does not change Step.
            await _emailVerification.SendCodeAsync(NewEmail.Trim().ToLowerInvariant());
            SuccessMessage = "Código reenviado com sucesso.";
            HasSuccess = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao reenviar código de e-mail");
            Error = "Erro ao reenviar o código. Tente novamente.";
            HasError = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void BackToStep1()
    {
        // Going back empties the typed code and clears the verification service, so a new code
        // must be sent before confirming.
        ClearMessages();
        Step = 1;
        Code = string.Empty;
        _emailVerification.Clear();
    }

    /// <summary>
    /// Each command in this class calls this first, so an old error or success message never stays
    /// on screen beside a new one.
    /// </summary>
    private void ClearMessages()
    {
        Error = string.Empty;
        HasError = false;
        SuccessMessage = string.Empty;
        HasSuccess = false;
    }
}
