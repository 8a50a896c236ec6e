/*
 * Runs a two-step fone change for one account, confirmed by an e-mailed code. LoadAsync fills
 * DddList and may preselect the current DDD. SendCodeAsync checks the DDD and the new number,
 * sends a code to Email and moves Step to 2. ConfirmAsync checks and verifies the code, then saves
 * DDD plus number through the account service and sets IsSuccess. Every command first calls
 * ClearMessages, so only the latest Error or SuccessMessage is shown. IsLoading is raised around
 * each awaited service call and reset in finally.
 */
using System.Threading.Tasks;
using Bellalio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Bellalio.ViewModels
{
    public partial class FoneChangeViewModel : ObservableObject
    {
        private readonly IAccountService _accountService;
        private readonly IEmailVerificationService _emailVerification;
        private readonly IDbCredentialService _dbCredentialService;
        /// <summary>
        /// _contaId is passed to UpdateAccountProfileAsync. The current DDD and fone are only used
        /// to preselect the DDD and to reject an unchanged number.
        /// </summary>
        private readonly int _contaId;
        private readonly string _currentDdd;
        private readonly string _currentFone;

        [ObservableProperty]
        private List<string> _dddList = new();

        [ObservableProperty]
        private string _selectedDdd = string.Empty;

        [ObservableProperty]
        private string _newFone = string.Empty;

        [ObservableProperty]
        private string _code = string.Empty;

        [ObservableProperty]
        private string _error = string.Empty;

        [ObservableProperty]
        private bool _hasError;

        [ObservableProperty]
        private string _successMessage = string.Empty;

        [ObservableProperty]
        private bool _hasSuccess;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private int _step = 1;

        [ObservableProperty]
        private bool _isSuccess;

        [ObservableProperty]
        private string _email = string.Empty;

        public FoneChangeViewModel(
            IAccountService accountService,
            IEmailVerificationService emailVerification,
            IDbCredentialService dbCredentialService,
            int contaId,
            string currentDdd,
            string currentFone,
            string email)
        {
            _accountService = accountService;
            _emailVerification = emailVerification;
            _dbCredentialService = dbCredentialService;
            _contaId = contaId;
            _currentDdd = currentDdd;
            _currentFone = currentFone;
            // Email is set through the generated property so bindings are notified. Every code is
            // sent to this address.
            Email = email;
        }

        [RelayCommand]
        private async Task LoadAsync()
        {
            DddList = await _dbCredentialService.GetDddListAsync();
            // The DDD is preselected only if the loaded list contains it. If it does not,
            // SelectedDdd stays empty and SendCodeAsync rejects until a DDD is picked.
            if (!string.IsNullOrEmpty(_currentDdd) && DddList.Contains(_currentDdd))
                SelectedDdd = _currentDdd;
        }

        [RelayCommand]
        private async Task SendCodeAsync()
        {
            ClearMessages();

            if (string.IsNullOrWhiteSpace(SelectedDdd))
            {
                Error = "Selecione o DDD.";
                HasError = true;
                return;
            }

            // The number must be exactly nine digits with no separators. For example, "987654321"
            // passes, but "98765-4321" fails.
            if (!Regex.IsMatch(NewFone, @"^\d{9}$"))
            {
                Error = "Informe um fone válido (9 dígitos).";
                HasError = true;
                return;
            }

            // The check compares the joined strings. With DDD "11" and number "987654321", a
            // current "11" and "987654321" gives equal values, so the request is rejected.
            if (SelectedDdd + NewFone == _currentDdd + _currentFone)
            {
                Error = "O novo fone deve ser diferente do atual.";
                HasError = true;
                return;
            }

            IsLoading = true;
            try
            {
                // Clear runs before a first send, while ResendCodeAsync sends without it.
                _emailVerification.Clear();
                await _emailVerification.SendCodeAsync(Email);
                SuccessMessage = "O código foi enviado para o seu e-mail.";
                HasSuccess = true;
                // Step advances only after the send succeeds. On an exception the view stays on
                // step 1.
                Step = 2;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao enviar código de e-mail para validação de fone");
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

            var codeDigits = Code.Replace(".", "").Trim();

            if (!Regex.IsMatch(codeDigits, @"^\d{4}$"))
            {
                Error = "O código deve conter exatamente 4 dígitos.";
                HasError = true;
                return;
            }

            // The code is verified synchronously, before IsLoading is raised. A wrong code never
            // reaches the account update.
            if (!_emailVerification.VerifyCode(codeDigits))
            {
                Error = "Código inválido ou expirado.";
                HasError = true;
                return;
            }

            IsLoading = true;
            try
            {
                // There is no separator between the parts. "11" plus "987654321" is stored as
                // "11987654321".
                var newFone = SelectedDdd + NewFone;
                var ok = await _accountService.UpdateAccountProfileAsync(_contaId, fone: newFone);
                // The early return still runs finally, so IsLoading is reset, but Clear and
                // IsSuccess are skipped.
                if (!ok)
                {
                    Error = "Não foi possível alterar o fone. Tente novamente.";
                    HasError = true;
                    return;
                }
                _emailVerification.Clear();
                // IsSuccess marks completion, and Step is left at 2.
                IsSuccess = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Erro ao confirmar alteração de fone");
                Error = "Erro ao alterar o fone. Tente novamente.";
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
                // The resend leaves Step and Code unchanged and only reports the send outcome.
                await _emailVerification.SendCodeAsync(Email);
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
            // Going back resets the messages, returns to step 1, empties the typed code and calls
            // Clear on the verification service.
            ClearMessages();
            Step = 1;
            Code = string.Empty;
            _emailVerification.Clear();
        }

        private void ClearMessages()
        {
            Error = string.Empty;
            HasError = false;
            SuccessMessage = string.Empty;
            HasSuccess = false;
        }
    }
}
