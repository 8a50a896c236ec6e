/*
 * Tracks whether a working Node.js and npm are present and runs an offline installer for them,
 * exposing the results as bindable state for a view. CheckNodeStatusAsync asks the detection
 * service for the environment, copies its flags into observable properties and picks a status
 * message and alert. The constructor starts that check once without awaiting it. InstallNodeAsync
 * runs the installer only when detection does not already report Node and npm working. It then
 * calls CheckNodeStatusAsync again so the displayed state matches the machine, and sets its own
 * installer message afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Bellalio.Models;
using Bellalio.Services;
using Serilog;

namespace Bellalio.ViewModels;

public partial class HomeViewModel : ObservableObject
{
    private readonly INodeDetectionService _nodeDetectionService;
    private readonly INodeInstallerService _nodeInstallerService;
    private readonly IActionLogService _actionLog;

    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property that raises change
    /// notifications, so the assignments below update bound controls.
    /// </summary>
    [ObservableProperty]
    private bool _isNodeInstalled;

    [ObservableProperty]
    private string? _nodeVersion;

    [ObservableProperty]
    private string? _nodeStatusMessage;

    [ObservableProperty]
    private bool _showNodeAlert;

    [ObservableProperty]
    private bool _isBundledNode;

    [ObservableProperty]
    private bool _isSystemNode;

    [ObservableProperty]
    private bool _isNodeInstallerAvailable;

    [ObservableProperty]
    private bool _isInstallingNode;

    [ObservableProperty]
    private string _nodeInstallerMessage = "";

    [ObservableProperty]
    private string? _nodeSource;

    [ObservableProperty]
    private bool _isInstallationSuccessful;

    public HomeViewModel(INodeDetectionService nodeDetectionService, INodeInstallerService nodeInstallerService, IActionLogService actionLogService)
    {
        _nodeDetectionService = nodeDetectionService;
        _nodeInstallerService = nodeInstallerService;
        _actionLog = actionLogService;
        // Fire-and-forget: the constructor returns before detection finishes, and detection errors
        // are caught inside the method and shown as the status message.
        _ = CheckNodeStatusAsync();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public async Task CheckNodeStatusAsync()
    {
        // The timer is disposed when the method exits; Complete or Fail marks the outcome before
        // that happens.
        using var timer = _actionLog.BeginAction("CheckNodeStatus", "HomeViewModel");
        try
        {
            var env = await _nodeDetectionService.DetectAsync();

            IsNodeInstalled = env.IsNodeInstalled;
            NodeVersion = env.NodeVersion;
            IsBundledNode = env.IsBundledNode;
            IsSystemNode = env.IsSystemNode;
            IsNodeInstallerAvailable = env.IsNodeInstallerAvailable;
            NodeSource = env.NodeSource;

            // An installed result hides the alert and leaves NodeInstallerMessage untouched, so
            // the text set by InstallNodeAsync is kept.
            if (env.IsNodeInstalled)
            {
                NodeStatusMessage = env.IsBundledNode
                    ? $"Node.js embarcado: {env.NodeVersion}"
                    : $"Node.js do sistema: {env.NodeVersion}";
                ShowNodeAlert = false;
            }
            else
            {
                // The checks run in order, so a version that is present but too old wins over a
                // broken npm. Only an empty version gives the not-found text. For example, with a
                // minimum major of 18, version 16.20.0 reports the minimum-version message even if
                // npm also fails.
                if (!string.IsNullOrWhiteSpace(env.NodeVersion) && env.NodeMajorVersion < Helpers.AppConstants.MinimumNodeVersionMajor)
                    NodeStatusMessage = $""
                        + $"Node.js {env.NodeVersion} encontrado, " +
                        $"mas a versao minima requerida e {Helpers.AppConstants.MinimumNodeVersionMajor}+.";
                else if (!string.IsNullOrWhiteSpace(env.NodeVersion) && !env.IsNpmInstalled)
                    NodeStatusMessage = $"Node.js {env.NodeVersion} encontrado, " +
                        $"mas o npm nao esta funcional.";
                else
                    NodeStatusMessage = "Node.js nao encontrado";

                ShowNodeAlert = true;
                // Tells the user whether the bundled installer can be offered; the same flag is
                // already copied to IsNodeInstallerAvailable above.
                NodeInstallerMessage = env.IsNodeInstallerAvailable
                    ? "O instalador offline esta disponivel neste pacote."
                    : "O instalador offline nao esta presente no pacote.";

                Log.Information(
                    "SCR3 | Status Node | NodeVersion={NodeVersion} | NodePath={NodePath} | NpmPath={NpmPath} | NpmOk={NpmOk}",
                    env.NodeVersion,
                    env.NodePath,
                    env.NpmPath,
                    env.IsNpmInstalled);
            }

            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Log.Warning(ex, "Erro ao verificar status do Node.js");
            NodeStatusMessage = "Erro ao verificar Node.js";
            ShowNodeAlert = true;
        }
        finally
        {
            // Runs even on failure, so a check called from InstallNodeAsync also clears the busy
            // flag.
            IsInstallingNode = false;
        }
    }

    /// <summary>
    /// Generates RecheckNodeCommand, which just repeats the full status check.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task RecheckNodeAsync()
    {
        await CheckNodeStatusAsync();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public async Task InstallNodeAsync()
    {
        // With no installer in the package the command does nothing, and the current messages stay
        // in place.
        if (!_nodeInstallerService.IsInstallerAvailable())
            return;

        try
        {
            // When Node and npm already work, the MSI is skipped and the status is refreshed
            // instead. A failed detection is only logged, and installation goes ahead.
            var preEnv = await _nodeDetectionService.DetectAsync();
            if (preEnv.IsNodeInstalled && preEnv.IsNpmInstalled)
            {
                await CheckNodeStatusAsync();
                IsInstallationSuccessful = true;
                NodeInstallerMessage = "Node.js e npm já estão funcionais.";
                return;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Pré-check de Node.js antes do MSI falhou");
        }

        // The timer starts after the pre-check, so an early return above is not recorded as an
        // install action.
        using var timer = _actionLog.BeginAction("InstallNode", "HomeViewModel");
        try
        {
            IsInstallingNode = true;
            var result = await _nodeInstallerService.InstallAsync();

            if (result.Success)
            {
                IsInstallationSuccessful = true;
                // The refresh comes first because it rewrites NodeInstallerMessage if detection
                // still reports Node missing; the assignment after it keeps the success text.
                await CheckNodeStatusAsync();
                // 3010 is the Windows Installer code for success with a restart required, so only
                // that value adds the restart notice.
                NodeInstallerMessage = result.ExitCode == 3010
                    ? "Node.js instalado com sucesso. Reinicializacao necessaria."
                    : "Node.js instalado com sucesso.";
                timer.Complete();
            }
            else if (result.WasCancelled)
            {
                NodeInstallerMessage = "A instalacao do Node.js foi cancelada.";
                // Cancellation is recorded as cancelled rather than as a failure.
                timer.Cancel();
            }
            else if (result.ExitCode == 1603 || result.ExitCode == 1638)
            {
                // Windows Installer pode retornar 1603 mesmo com a instalação já concluída
                // (ex: reparo posterior, Node ainda pendente). Re-checa antes de falhar.
                try
                {
                    // 1638 is the Windows Installer code for another version already installed.
                    // For either code, a working Node and npm found now counts as success.
                    var postEnv = await _nodeDetectionService.DetectAsync();
                    if (postEnv.IsNodeInstalled && postEnv.IsNpmInstalled)
                    {
                        IsInstallationSuccessful = true;
                        await CheckNodeStatusAsync();
                        NodeInstallerMessage = "Node.js já instalado e funcional.";
                        timer.Complete();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Reavaliação de Node.js após MSI {ExitCode} falhou", result.ExitCode);
                }

                // Falls back to a generic text when the installer result carries no error message.
                NodeInstallerMessage = result.ErrorMessage ?? "Nao foi possivel instalar o Node.js.";
            }
            else
            {
                NodeInstallerMessage = result.ErrorMessage ?? "Nao foi possivel instalar o Node.js.";
            }
        }
        catch (Exception ex)
        {
            // Only exceptions thrown during installation reach here; the timer is marked failed
            // and the user is told to retry.
            timer.Fail(ex);
            NodeInstallerMessage = "Ocorreu um erro inesperado durante a instalação do Node.js. Tente novamente.";
            Log.Error(ex, "Erro ao instalar Node.js");
        }
        finally
        {
            IsInstallingNode = false;
        }
    }
}
