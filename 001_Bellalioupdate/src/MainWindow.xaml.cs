using System.Windows;
using Bellalio.update.Helpers;
using Bellalio.update.Models;
using Bellalio.update.Services;
using Serilog;

namespace Bellalio.update;

public partial class MainWindow : Window
{
    private readonly UpdateArgs _args;
    private readonly IUpdateOrchestrator _orchestrator;
    private readonly IProcessService _processService;

    public MainWindow(UpdateArgs args, IUpdateOrchestrator orchestrator, IProcessService processService)
    {
        InitializeComponent();
        _args = args;
        _orchestrator = orchestrator;
        _processService = processService;
        VersionText.Text = ReleaseVersionInfo.ResolveStatusBarVersion(args.From);
        DataContext = new UpdateProgress { Status = "Atualizando…" };
        Loaded += async (_, _) => await RunUpdateAsync();
    }

    private async Task RunUpdateAsync()
    {
        // Made on the UI thread, so each report lands here and replaces the bound UpdateProgress.
        var progress = new Progress<UpdateProgress>(p => DataContext = p);
        try
        {
            await _orchestrator.RunAsync(_args, progress);
            _processService.OpenBellalio(_args.InstallPath);
            Close();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Falha na atualização de {From} para {To}", _args.From, _args.To);
            MessageBox.Show(
                "Falha na atualização: " + ex.Message,
                "Bellalio.update",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Application.Current.Shutdown(1);
        }
    }
}
