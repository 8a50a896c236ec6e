/*
 * Backs the profile screen for the current account. It loads the company data, phone and
 * municipality into bindable properties and sends edited names, municipality and phone back
 * through the account service. The constructor starts LoadAsync without awaiting it, so the view
 * fills in as properties change while IsLoading is true. The stored phone is split into a
 * two-digit DDD and a nine-digit number on load, and joined back as SelectedDdd + Fone on save.
 * Email, phone and password changes open modal windows with their own view models, and results are
 * copied back only when the dialog returns true.
 */
using System.Text.RegularExpressions;
using Bellalio.Services;
using Bellalio.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Bellalio.ViewModels;

/// <summary>
/// ViewModel da tela de Perfil.
/// </summary>
public partial class ProfileViewModel : ObservableObject
{
    private readonly IAccountService _accountService;
    private readonly IDbCredentialService _dbCredentialService;
    private readonly IEmailVerificationService _emailVerification;
    private readonly IWhatsAppVerificationService _whatsAppVerification;
    private readonly IToastService _toastService;
    private readonly IActionLogService _actionLog;

    [ObservableProperty]
    private string _cnpj = string.Empty;

    [ObservableProperty]
    private string _razaoSocial = string.Empty;

    [ObservableProperty]
    private string _nomeFantasia = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _fone = string.Empty;

    [ObservableProperty]
    private string _ddd = string.Empty;

    [ObservableProperty]
    private string _municipio = string.Empty;

    [ObservableProperty]
    private int? _municipioId;

    [ObservableProperty]
    private string _uf = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _statusSeverity = "Info";

    // DDD combobox
    [ObservableProperty]
    private List<string> _dddList = new();

    [ObservableProperty]
    private string _selectedDdd = string.Empty;

    // Password change
    [ObservableProperty]
    private bool _isPasswordChangeLoading;

    public ProfileViewModel(
        IAccountService accountService,
        IDbCredentialService dbCredentialService,
        IEmailVerificationService emailVerification,
        IWhatsAppVerificationService whatsAppVerification,
        IToastService toastService,
        IActionLogService actionLogService)
    {
        _accountService = accountService;
        _dbCredentialService = dbCredentialService;
        _emailVerification = emailVerification;
        _whatsAppVerification = whatsAppVerification;
        _toastService = toastService;
        _actionLog = actionLogService;

        // The returned task is not awaited, so the constructor returns before the profile arrives.
        LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        using var timer = _actionLog.BeginAction("LoadProfile", nameof(ProfileViewModel));
        IsLoading = true;

        try
        {
            // The account id is read at the moment of loading, so a later reload follows whatever
            // CurrentAccountId is then.
            var profile = await _accountService.GetAccountProfileAsync(_accountService.CurrentAccountId);

            if (profile is not null)
            {
                Cnpj = FormatCnpj(profile.Cnpj);
                RazaoSocial = profile.RazaoSocial ?? string.Empty;
                NomeFantasia = profile.NomeFantasia;
                Email = profile.Email;
                // Ddd and Fone come from the same stored string, e.g. "11987654321" gives Ddd "11"
                // and Fone "987654321". A string shorter than 11 characters can still yield a Ddd
                // while Fone stays empty.
                Ddd = ExtractDdd(profile.Fone);
                Fone = ExtractFoneNumber(profile.Fone);
                Municipio = profile.MunicipioNome ?? "—";
                MunicipioId = profile.MunicipioId;
                Uf = profile.UfSigla ?? "—";
            }

            // Load DDD list
            DddList = await _dbCredentialService.GetDddListAsync();
            
            // Set SelectedDdd only after DddList is loaded
            if (!string.IsNullOrEmpty(Ddd) && DddList.Contains(Ddd))
            {
                // If Ddd is missing from the list, SelectedDdd keeps its previous value (empty on
                // first load), and SaveAsync will then stop at the DDD check.
                SelectedDdd = Ddd;
            }

            // Reached also when the profile is null, so an empty result still counts as a
            // completed action.
            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Log.Error(ex, "Erro ao carregar perfil");
            _toastService.Error("Erro ao carregar perfil.");
        }
        finally
        {
            // Runs on both success and failure, so the loading indicator never stays on after an
            // exception.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The checks run in this order and only the first failure is shown. They all return before
        // IsSaving and the action timer start, so rejected input is not logged as an action.
        if (string.IsNullOrWhiteSpace(RazaoSocial))
        {
            ShowStatus("Informe a razão social.", "Error");
            return;
        }

        if (string.IsNullOrWhiteSpace(NomeFantasia))
        {
            ShowStatus("Informe o nome fantasia.", "Error");
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedDdd))
        {
            ShowStatus("Selecione o DDD.", "Error");
            return;
        }

        // Fone must be exactly nine digits with nothing else, e.g. "987654321" passes, while
        // "98765-4321" or an eight-digit number fails.
        if (!Regex.IsMatch(Fone, @"^\d{9}$"))
        {
            ShowStatus("Informe um fone válido (9 dígitos).", "Error");
            return;
        }

        IsSaving = true;

        using var timer = _actionLog.BeginAction("SaveProfile", nameof(ProfileViewModel));

        try
        {
            // "11" + "987654321" becomes "11987654321", the same shape ExtractDdd and
            // ExtractFoneNumber split on load.
            var fullFone = SelectedDdd + Fone; // DDD + número

            // Both names are trimmed and upper-cased before sending, e.g. " Loja Centro " becomes
            // "LOJA CENTRO". MunicipioId may still be null if none was loaded or chosen.
            var success = await _accountService.UpdateAccountProfileAsync(
                _accountService.CurrentAccountId,
                RazaoSocial.Trim().ToUpperInvariant(),
                NomeFantasia.Trim().ToUpperInvariant(),
                MunicipioId,
                null,
                fullFone);

            if (success)
            {
                ShowStatus("Perfil atualizado com sucesso.", "Success");
                _toastService.Success("Perfil atualizado.");
                timer.Complete();
            }
            else
            {
                // A false result leaves the timer neither completed nor failed, and no toast is
                // raised.
                ShowStatus("Não foi possível salvar o perfil.", "Error");
            }
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Log.Error(ex, "Erro ao salvar perfil");
            ShowStatus("Erro ao salvar o perfil.", "Error");
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void OpenMunicipioSelection()
    {
        // Municipio, Uf and MunicipioId change only when the dialog is confirmed with a selection.
        // Cancelling keeps the current values.
        var municipioViewModel = new MunicipioSelectionViewModel(_accountService);
        var municipioWindow = new MunicipioSelectionWindow(municipioViewModel)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };

        if (municipioWindow.ShowDialog() == true && municipioWindow.SelectedMunicipio != null)
        {
            Municipio = municipioWindow.SelectedMunicipio.Nome;
            Uf = municipioWindow.SelectedMunicipio.NomeUf;
            MunicipioId = municipioWindow.SelectedMunicipio.Id;
        }
    }

    [RelayCommand]
    private async Task ShowEmailChange()
    {
        var viewModel = new EmailChangeViewModel(
            _accountService,
            _emailVerification,
            _accountService.CurrentAccountId,
            Email);

        var window = new EmailChangeWindow(viewModel)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };

        if (window.ShowDialog() == true)
        {
            // The new address is stored trimmed and in lower case. SaveAsync does not send Email,
            // so this line only updates what the screen shows.
            Email = viewModel.NewEmail.Trim().ToLowerInvariant();
            ShowStatus("E-mail alterado com sucesso.", "Success");
            _toastService.Success("E-mail alterado.");
        }

        // ShowDialog blocks until the window closes, and this completed task just satisfies the
        // async signature. The same holds for the other dialog commands.
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ShowFoneChange()
    {
        var viewModel = new FoneChangeViewModel(
            _accountService,
            _emailVerification,
            _dbCredentialService,
            _accountService.CurrentAccountId,
            Ddd,
            Fone,
            Email);

        var window = new FoneChangeWindow(viewModel)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };

        if (window.ShowDialog() == true)
        {
            // The dialog's result replaces the local number only after confirmation, so cancelling
            // leaves the current DDD and number untouched.
            Fone = viewModel.NewFone;
            // SaveAsync writes SelectedDdd + Fone, so both follow the new number.
            Ddd = SelectedDdd = viewModel.SelectedDdd;
            ShowStatus("Fone alterado com sucesso.", "Success");
            _toastService.Success("Fone alterado.");
        }

        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ShowPasswordChange()
    {
        // Stays true for as long as the modal password window is open.
        IsPasswordChangeLoading = true;

        var viewModel = new PasswordChangeViewModel(
            _accountService,
            _emailVerification,
            Email);

        var window = new PasswordChangeWindow(viewModel)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };

        if (window.ShowDialog() == true)
        {
            ShowStatus("Senha alterada com sucesso.", "Success");
            _toastService.Success("Senha alterada.");
        }

        IsPasswordChangeLoading = false;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Severity is one of the plain strings used in this class: "Info", "Error" or "Success".
    /// </summary>
    private void ShowStatus(string message, string severity)
    {
        StatusMessage = message;
        StatusSeverity = severity;
    }

    private static string FormatCnpj(string cnpj)
    {
        // Only a 14-character value is masked, e.g. "12345678000195" becomes "12.345.678/0001-95".
        // Any other length is shown unchanged.
        if (cnpj.Length != 14) return cnpj;
        return $"{cnpj[..2]}.{cnpj.Substring(2, 3)}.{cnpj.Substring(5, 3)}/{cnpj.Substring(8, 4)}-{cnpj[12..]}";
    }

    private static string ExtractDdd(string fone)
    {
        // Formato: 11987654321 -> DDD = 11
        if (string.IsNullOrWhiteSpace(fone) || fone.Length < 2) return string.Empty;
        // Takes the first two characters as they are, without checking that they are digits.
        return fone[..2];
    }

    private static string ExtractFoneNumber(string fone)
    {
        // Formato: 11987654321 -> fone = 987654321 (9 dígitos)
        if (string.IsNullOrWhiteSpace(fone) || fone.Length < 11) return string.Empty;
        // Reads characters 2 through 10, so anything past the eleventh character is dropped.
        return fone.Substring(2, 9); // Pula os 2 primeiros dígitos (DDD)
    }
}
