/*
 * Runs a two-step password change for one e-mail address fixed at construction. In step 1 it
 * e-mails a verification code and checks a four-digit entry against the verification service. In
 * step 2 it validates a new password and its confirmation, hashes the password and asks the
 * account service to store the hash. The command methods report results through observable
 * message-and-flag pairs and IsLoading. Step gates submission: ConfirmAsync does nothing until
 * VerifyCodeAsync has set Step to 2.
 */
using System.Text.RegularExpressions;
using Bellalio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bellalio.Helpers;
using Serilog;

namespace Bellalio.ViewModels;

public partial class PasswordChangeViewModel : ObservableObject
{
    private readonly IAccountService _accountService;
    private readonly IEmailVerificationService _emailVerification;
    private readonly string _email;

    [ObservableProperty]
    private string _code = string.Empty;

    [ObservableProperty]
    private string _codeError = string.Empty;

    [ObservableProperty]
    private bool _hasCodeError;

    [ObservableProperty]
    private string _codeSuccess = string.Empty;

    [ObservableProperty]
    private bool _hasCodeSuccess;

    [ObservableProperty]
    private string _newPassword = string.Empty;

    [ObservableProperty]
    private string _confirmPassword = string.Empty;

    [ObservableProperty]
    private string _newPasswordError = string.Empty;

    [ObservableProperty]
    private bool _hasNewPasswordError;

    [ObservableProperty]
    private string _confirmPasswordError = string.Empty;

    [ObservableProperty]
    private bool _hasConfirmPasswordError;

    [ObservableProperty]
    private string _generalError = string.Empty;

    [ObservableProperty]
    private bool _hasGeneralError;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// 1 while the code is being entered, 2 once a code has been verified; ConfirmAsync returns
    /// early at any value other than 2.
    /// </summary>
    [ObservableProperty]
    private int _step = 1;

    [ObservableProperty]
    private bool _isNewPasswordVisible;

    [ObservableProperty]
    private bool _isSuccess;

    [ObservableProperty]
    private bool _isCodeSent;

    public PasswordChangeViewModel(IAccountService accountService, IEmailVerificationService emailVerification, string email)
    {
        _accountService = accountService;
        _emailVerification = emailVerification;
        _email = email;
    }

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        ClearCodeErrors();
        IsLoading = true;
        try
        {
            // The verification service is cleared before a first send; ResendCodeAsync sends
            // without clearing it.
            _emailVerification.Clear();
            await _emailVerification.SendCodeAsync(_email);
            IsCodeSent = true;
            CodeSuccess = "Enviamos um código para o seu e-mail.";
            HasCodeSuccess = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao enviar código de validação para troca de senha");
            CodeError = $"Erro ao enviar o código para o e-mail {_email}. Tente novamente ou troque o e-mail.";
            HasCodeError = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task VerifyCodeAsync()
    {
        ClearCodeErrors();
        // Dots are removed before trimming, so " 12.34 " becomes "1234" and passes the check,
        // while "123" or "12a4" set the format error without the service being asked.
        var sanitizedCode = Code.Replace(".", "").Trim();
        if (!Regex.IsMatch(sanitizedCode, @"^\d{4}$"))
        {
            CodeError = "O código deve conter exatamente 4 dígitos.";
            HasCodeError = true;
            return;
        }

        if (!_emailVerification.VerifyCode(sanitizedCode))
        {
            CodeError = "Código inválido ou expirado.";
            HasCodeError = true;
            return;
        }

        // After a match, the pending code is cleared and IsCodeSent is reset before moving to step
        // 2.
        _emailVerification.Clear();
        IsCodeSent = false;
        Step = 2;
        // Nothing else here awaits, so awaiting a completed task keeps the method asynchronous for
        // its generated command.
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ResendCodeAsync()
    {
        ClearCodeErrors();
        IsLoading = true;
        try
        {
            await _emailVerification.SendCodeAsync(_email);
            IsCodeSent = true;
            CodeSuccess = "Código reenviado com sucesso.";
            HasCodeSuccess = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao reenviar código de validação para troca de senha");
            CodeError = "Erro ao reenviar o código. Tente novamente.";
            HasCodeError = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        ClearPasswordErrors();
        // A password can only be submitted after a verified code has moved the view to step 2.
        if (Step != 2)
            return;

        // Both fields are checked before returning, so both can show errors at once: "abc" with an
        // empty confirmation sets both messages.
        var isValid = true;

        // A whitespace-only password counts as missing, and the length rule is checked only for
        // non-blank input, so a seven-character "abcdefg" gets the minimum-length message.
        if (string.IsNullOrWhiteSpace(NewPassword))
        {
            NewPasswordError = "Informe a nova senha.";
            HasNewPasswordError = true;
            isValid = false;
        }
        else if (NewPassword.Length < 8)
        {
            NewPasswordError = "A senha deve ter no mínimo 8 caracteres.";
            HasNewPasswordError = true;
            isValid = false;
        }

        if (string.IsNullOrWhiteSpace(ConfirmPassword))
        {
            ConfirmPasswordError = "Confirme a nova senha.";
            HasConfirmPasswordError = true;
            isValid = false;
        }
        else if (NewPassword != ConfirmPassword)
        {
            ConfirmPasswordError = "As senhas não coincidem.";
            HasConfirmPasswordError = true;
            isValid = false;
        }

        if (!isValid)
            return;

        IsLoading = true;
        try
        {
            // Only the hash from PasswordHelper goes to the account service. A false result and a
            // thrown exception set different general messages, and both leave IsSuccess false.
            var newHash = PasswordHelper.HashPassword(NewPassword);
            var success = await _accountService.UpdatePasswordAsync(_email, newHash);
            if (!success)
            {
                GeneralError = "Não foi possível alterar a senha. Tente novamente.";
                HasGeneralError = true;
                return;
            }

            IsSuccess = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao alterar senha");
            GeneralError = "Erro ao alterar a senha. Tente novamente.";
            HasGeneralError = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void BackToStep1()
    {
        // Going back clears the passwords, the typed code and the pending code, so the user must
        // request and verify a new code before reaching step 2 again.
        ClearPasswordErrors();
        Step = 1;
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;
        IsNewPasswordVisible = false;
        IsCodeSent = false;
        Code = string.Empty;
        _emailVerification.Clear();
    }

    [RelayCommand]
    private void TogglePasswordVisibility()
    {
        IsNewPasswordVisible = !IsNewPasswordVisible;
    }

    /// <summary>
    /// Both the error pair and the success pair are reset, so a message from an earlier send or
    /// check never stays next to a new result.
    /// </summary>
    private void ClearCodeErrors()
    {
        CodeError = string.Empty;
        HasCodeError = false;
        CodeSuccess = string.Empty;
        HasCodeSuccess = false;
    }

    /// <summary>
    /// Resets only the password-field and general messages; code messages are left as they are.
    /// </summary>
    private void ClearPasswordErrors()
    {
        NewPasswordError = string.Empty;
        HasNewPasswordError = false;
        ConfirmPasswordError = string.Empty;
        HasConfirmPasswordError = false;
        GeneralError = string.Empty;
        HasGeneralError = false;
    }
}
