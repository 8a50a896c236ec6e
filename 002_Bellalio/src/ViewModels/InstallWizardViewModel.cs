using System.Collections.ObjectModel;
using System.Security.Cryptography;
using Bellalio.Models;
using Bellalio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Bellalio.ViewModels;

/// <summary>
/// Etapas do assistente de criação de instância, na ordem em que são exibidas.
/// </summary>
public enum InstallWizardStep
{
    Welcome,
    Verification,
    Identification,
    Required,
    Optional,
    Confirm,
    Connection,
    Progress,
    Completion
}

/// <summary>
/// Assistente de criação de instância: verifica o ambiente, coleta nome, porta, token e opções,
/// e instala pelo IInstallService, acompanhando o progresso.
/// </summary>
public partial class InstallWizardViewModel : ObservableObject
{
    private readonly IInstallService _installService;
    private readonly INodeDetectionService _nodeDetectionService;
    private readonly IInstallationValidator _installationValidator;
    private readonly INavigationService _navigationService;
    private readonly IToastService _toastService;
    private readonly IActionLogService _actionLog;
    private CancellationTokenSource? _installCts;

    public InstallWizardViewModel(
        IInstallService installService,
        INodeDetectionService nodeDetectionService,
        IInstallationValidator installationValidator,
        INavigationService navigationService,
        IToastService toastService,
        IActionLogService actionLogService)
    {
        _installService = installService;
        _nodeDetectionService = nodeDetectionService;
        _installationValidator = installationValidator;
        _navigationService = navigationService;
        _toastService = toastService;
        _actionLog = actionLogService;
        _authToken = GenerateToken();
    }

    public static int StepCount => Enum.GetValues<InstallWizardStep>().Length;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StepNumber), nameof(StepTitle), nameof(CanGoBack), nameof(NextButtonText), nameof(ShowNavigation))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand), nameof(BackCommand))]
    private InstallWizardStep _currentStep = InstallWizardStep.Welcome;

    // Verificação
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private bool _isVerifying;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private bool _verificationPassed;
    [ObservableProperty] private string _nodeStatusText = string.Empty;
    [ObservableProperty] private string _dependenciesStatusText = string.Empty;
    [ObservableProperty] private string? _verificationError;

    // Identificação
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private string _serverName = string.Empty;
    [ObservableProperty] private string? _nameError;

    // Obrigatórios
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private int _port;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private string _authToken;
    [ObservableProperty] private string? _requiredError;

    // Opcionais
    [ObservableProperty] private bool _enableWebSocket = true;
    [ObservableProperty] private int _maxRetries = 3;
    [ObservableProperty] private int _retryDelayMs = 1000;
    [ObservableProperty] private bool _autoStart;

    // Conexão
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BindAddress))]
    private bool _allowNetworkAccess;

    // Progresso / conclusão
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand), nameof(BackCommand))]
    private bool _isInstalling;
    [ObservableProperty] private string _progressMessage = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NextButtonText))]
    private string? _installError;

    public ObservableCollection<string> ProgressLog { get; } = new();

    public string BindAddress => AllowNetworkAccess ? "0.0.0.0" : "127.0.0.1";
    public string ApiUrl => $"http://localhost:{Port}";
    public int StepNumber => (int)CurrentStep + 1;
    public bool CanGoBack => CurrentStep is not (InstallWizardStep.Welcome or InstallWizardStep.Completion) && !IsInstalling;
    public bool ShowNavigation => CurrentStep != InstallWizardStep.Completion;

    public string NextButtonText => CurrentStep switch
    {
        InstallWizardStep.Connection => "Instalar",
        InstallWizardStep.Progress => InstallError is null ? "Avançar" : "Tentar novamente",
        _ => "Avançar"
    };

    public string StepTitle => CurrentStep switch
    {
        InstallWizardStep.Welcome => "Bem-vindo",
        InstallWizardStep.Verification => "Verificação do ambiente",
        InstallWizardStep.Identification => "Identificação",
        InstallWizardStep.Required => "Configurações obrigatórias",
        InstallWizardStep.Optional => "Configurações opcionais",
        InstallWizardStep.Confirm => "Confirmação",
        InstallWizardStep.Connection => "Conexão",
        InstallWizardStep.Progress => "Instalando",
        InstallWizardStep.Completion => "Concluído",
        _ => string.Empty
    };

    partial void OnPortChanged(int value) => OnPropertyChanged(nameof(ApiUrl));

    /// <summary>
    /// Chamado pelo VerificationStep ao ser exibido: Node.js 20+ com npm e dependências
    /// embarcadas.
    /// </summary>
    public async Task RunVerificationAsync()
    {
        if (IsVerifying) return;
        using var timer = _actionLog.BeginAction("RunVerification", nameof(InstallWizardViewModel));
        IsVerifying = true;
        VerificationPassed = false;
        VerificationError = null;
        NodeStatusText = "Verificando Node.js...";
        DependenciesStatusText = "Verificando dependências...";
        try
        {
            var environment = await _nodeDetectionService.DetectAsync();
            var nodeOk = Check(() => _installationValidator.ValidateNodeRuntime(environment), out var nodeError);
            NodeStatusText = nodeOk ? $"Node.js {environment.NodeVersion} encontrado." : nodeError!;

            var depsOk = Check(_installationValidator.ValidateBundledDependencies, out var depsError);
            DependenciesStatusText = depsOk ? "Dependências do servidor encontradas." : depsError!;

            VerificationPassed = nodeOk && depsOk;
            if (!VerificationPassed)
                VerificationError = "Corrija os itens acima e verifique novamente.";
            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Log.Error(ex, "Falha na verificação do ambiente");
            VerificationError = "Não foi possível verificar o ambiente.";
        }
        finally
        {
            IsVerifying = false;
        }
    }

    private static bool Check(Action validation, out string? error)
    {
        try
        {
            validation();
            error = null;
            return true;
        }
        catch (InvalidOperationException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    [RelayCommand]
    private Task RecheckAsync() => RunVerificationAsync();

    private static string GenerateToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    private bool CanGoNext() => !IsInstalling && CurrentStep switch
    {
        InstallWizardStep.Verification => VerificationPassed && !IsVerifying,
        InstallWizardStep.Identification => !string.IsNullOrWhiteSpace(ServerName),
        InstallWizardStep.Required => Port > 0 && !string.IsNullOrWhiteSpace(AuthToken),
        InstallWizardStep.Completion => false,
        _ => true
    };

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextAsync()
    {
        switch (CurrentStep)
        {
            case InstallWizardStep.Identification when !ValidateName():
                return;
            case InstallWizardStep.Connection:
            case InstallWizardStep.Progress when InstallError != null:
                CurrentStep = InstallWizardStep.Progress;
                await InstallAsync();
                return;
        }

        CurrentStep += 1;
        if (CurrentStep == InstallWizardStep.Required && Port == 0)
            ChooseFreePort();
    }

    private bool CanGoBackCommand() => CanGoBack;

    [RelayCommand(CanExecute = nameof(CanGoBackCommand))]
    private void Back()
    {
        // Da tela de progresso (após falha) volta para a confirmação.
        CurrentStep = CurrentStep == InstallWizardStep.Progress ? InstallWizardStep.Confirm : CurrentStep - 1;
    }

    private void ChooseFreePort()
    {
        try
        {
            Port = _installService.FindAvailablePort();
        }
        catch (InvalidOperationException ex)
        {
            RequiredError = ex.Message;
        }
    }

    /// <summary>
    /// Only the folder clash is checked here; the other rules (name, port, token, retries) are
    /// InstallationValidator.ValidateForInstall's, run by InstallAsync, whose message the progress
    /// step shows.
    /// </summary>
    private bool ValidateName()
    {
        NameError = _installService.IsFolderAvailable(ServerName.Trim()) ? null : "Já existe uma instância com este nome.";
        return NameError is null;
    }

    private ServerConfig BuildConfig() => new()
    {
        Name = ServerName.Trim(),
        Port = Port,
        BindAddress = BindAddress,
        AuthToken = AuthToken,
        EnableWebSocket = EnableWebSocket,
        MaxRetries = MaxRetries,
        RetryDelayMs = RetryDelayMs,
        AutoStart = AutoStart
    };

    private async Task InstallAsync()
    {
        using var timer = _actionLog.BeginAction("InstallInstance", nameof(InstallWizardViewModel));
        IsInstalling = true;
        InstallError = null;
        ProgressLog.Clear();
        _installCts = new CancellationTokenSource();
        var progress = new Progress<string>(message =>
        {
            ProgressMessage = message;
            ProgressLog.Add(message);
        });

        try
        {
            var instance = await _installService.InstallAsync(BuildConfig(), progress, _installCts.Token);
            timer.Complete();
            IsInstalling = false;
            CurrentStep = InstallWizardStep.Completion;
            _toastService.Success($"Instância {instance.Name} criada.");
        }
        catch (OperationCanceledException)
        {
            timer.Cancel();
            InstallError = "Instalação cancelada.";
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Log.Error(ex, "Falha na instalação da instância");
            InstallError = ex is InvalidOperationException or TimeoutException or DirectoryNotFoundException
                ? ex.Message
                : "Ocorreu um erro inesperado durante a instalação.";
        }
        finally
        {
            IsInstalling = false;
            _installCts.Dispose();
            _installCts = null;
        }
    }

    [RelayCommand]
    private async Task CancelAsync()
    {
        if (IsInstalling)
        {
            _installCts?.Cancel();
            return;
        }

        await _navigationService.NavigateToSectionAsync(AppSection.Connections);
    }

    [RelayCommand]
    private async Task FinishAsync()
    {
        await _navigationService.NavigateToSectionAsync(AppSection.Connections);
    }
}
