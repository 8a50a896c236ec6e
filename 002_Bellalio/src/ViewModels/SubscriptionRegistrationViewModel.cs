/*
 * Backs a registration dialog that loads the current account's profile into bindable fields, lets
 * the user pick a municipality in a modal window, checks the required fields and saves them
 * through the account service. The constructor starts loading in the background without awaiting
 * it, so fields may fill in after the view is already shown. The host handles closing and
 * successful completion through the two events, since the shown code only raises them. Save
 * problems appear through CadastroError and HasCadastroError, which each save attempt clears
 * first.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bellalio.Services;
using Bellalio.Models;
using Serilog;

namespace Bellalio.ViewModels;

public partial class SubscriptionRegistrationViewModel : ObservableObject
{
    private readonly IAccountService _accountService;
    private readonly IToastService _toastService;
    private readonly IActionLogService _actionLog;

    [ObservableProperty] private string _cnpj = string.Empty;
    [ObservableProperty] private string _razaoSocial = string.Empty;
    [ObservableProperty] private string _nomeFantasia = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _fone = string.Empty;
    [ObservableProperty] private ObservableCollection<MunicipioData> _municipios = new();
    [ObservableProperty] private MunicipioData? _selectedMunicipio;
    [ObservableProperty] private string _municipioDisplayName = string.Empty;
    [ObservableProperty] private string _municipioSearch = string.Empty;
    [ObservableProperty] private string _uf = string.Empty;
    [ObservableProperty] private string _cadastroError = string.Empty;
    [ObservableProperty] private bool _hasCadastroError;
    [ObservableProperty] private bool _isSavingCadastro;

    public event EventHandler? CloseRequested;
    public event EventHandler? RegistrationCompleted;

    public SubscriptionRegistrationViewModel(IAccountService accountService, IToastService toastService,
        IActionLogService actionLogService)
    {
        _accountService = accountService;
        _toastService = toastService;
        _actionLog = actionLogService;
        // Not awaited, because a constructor cannot be async. Exceptions from the profile load are
        // caught inside InitializeAsync and reported by toast and log.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        // Complete or Fail records the outcome before the timer is disposed at method exit.
        using var timer = _actionLog.BeginAction("InitRegistration", nameof(SubscriptionRegistrationViewModel));
        try
        {
            var profile = await _accountService.GetAccountProfileAsync(_accountService.CurrentAccountId);
            if (profile != null)
            {
                Cnpj = FormatCnpj(profile.Cnpj);
                RazaoSocial = profile.RazaoSocial ?? string.Empty;
                NomeFantasia = profile.NomeFantasia;
                Email = profile.Email;
                Fone = profile.Fone;

                // The municipality is only filled when the profile has an id. Otherwise
                // SelectedMunicipio stays null, and ContinueAsync rejects the save until the user
                // picks one.
                if (profile.MunicipioId.HasValue)
                {
                    MunicipioDisplayName = profile.MunicipioNome ?? "—";
                    Uf = profile.UfSigla ?? string.Empty;
                    // A minimal MunicipioData built from the profile lets validation pass and
                    // resends the stored id without opening the selection window.
                    SelectedMunicipio = new MunicipioData
                    {
                        Id = profile.MunicipioId.Value,
                        Nome = profile.MunicipioNome ?? string.Empty,
                        NomeUf = profile.UfSigla ?? string.Empty
                    };
                }
            }

            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Log.Error(ex, "Erro ao inicializar cadastro");
            _toastService.Error("Erro ao carregar dados do cadastro.");
        }
    }

    [RelayCommand]
    private void OpenMunicipioSelection()
    {
        // Only a true dialog result with a non-null selection replaces the current values, so
        // cancelling keeps the previous municipality.
        var window = new Bellalio.Views.MunicipioSelectionWindow(new MunicipioSelectionViewModel(_accountService))
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        if (window.ShowDialog() == true && window.SelectedMunicipio != null)
        {
            SelectedMunicipio = window.SelectedMunicipio;
            MunicipioDisplayName = window.SelectedMunicipio.Nome;
            Uf = window.SelectedMunicipio.NomeUf;
        }
    }

    [RelayCommand]
    private async Task ContinueAsync()
    {
        // Clearing the previous error first means a successful retry no longer shows the old
        // message.
        CadastroError = string.Empty;
        HasCadastroError = false;

        // Checks run in order and stop at the first failure, so only one message shows at a time.
        // Email and phone are neither checked nor sent.
        if (string.IsNullOrWhiteSpace(RazaoSocial))
        {
            CadastroError = "Informe a razão social.";
            HasCadastroError = true;
            return;
        }
        if (string.IsNullOrWhiteSpace(NomeFantasia))
        {
            CadastroError = "Informe o nome fantasia.";
            HasCadastroError = true;
            return;
        }
        if (SelectedMunicipio is null)
        {
            CadastroError = "Selecione o município.";
            HasCadastroError = true;
            return;
        }

        IsSavingCadastro = true;
        try
        {
            // Names are trimmed and upper-cased only in the saved values, so " Loja Azul " is
            // stored as "LOJA AZUL" while the bound properties keep what the user typed.
            var saved = await _accountService.UpdateAccountProfileAsync(
                _accountService.CurrentAccountId,
                RazaoSocial.Trim().ToUpperInvariant(),
                NomeFantasia.Trim().ToUpperInvariant(),
                SelectedMunicipio.Id);

            // A false result is a handled failure, separate from the exception path below, and has
            // its own message.
            if (!saved)
            {
                CadastroError = "Não foi possível salvar o cadastro. Tente novamente.";
                HasCadastroError = true;
                return;
            }

            RegistrationCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao salvar cadastro complementar");
            CadastroError = "Erro ao salvar o cadastro. Tente novamente.";
            HasCadastroError = true;
        }
        finally
        {
            // Runs on every path, including the early return after an unsaved result, so the busy
            // flag never stays set.
            IsSavingCadastro = false;
        }
    }

    [RelayCommand]
    private void Close()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private static string FormatCnpj(string cnpj)
    {
        // Only values of exactly 14 characters get the mask. Anything else, including an already
        // formatted value, is returned unchanged. For example, "12345678000195" becomes
        // "12.345.678/0001-95".
        if (cnpj.Length != 14) return cnpj;
        return $"{cnpj[..2]}.{cnpj[2..5]}.{cnpj[5..8]}/{cnpj[8..12]}-{cnpj[12..]}";
    }
}
