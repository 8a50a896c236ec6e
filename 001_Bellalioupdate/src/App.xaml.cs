using System.Windows;
using Bellalio.update.Helpers;
using Bellalio.update.Models;
using Bellalio.update.Services;
using Serilog;

namespace Bellalio.update;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        Directory.CreateDirectory(AppConstants.LogsRoot);
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                path: Path.Combine(AppConstants.LogsRoot, "bellalio-update-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        var args = UpdateArgs.Parse(e.Args);
        if (!args.IsValid)
        {
            Log.Warning("Argumentos inválidos: {Args}", string.Join(" ", e.Args));
            MessageBox.Show(
                "Parâmetros inválidos. Use: Bellalio.update.exe --from <versão> --to <versão> --path <pasta>",
                "Bellalio.update",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Shutdown(1);
            return;
        }

        DbConnectionFactory.Initialize();
        var processService = new ProcessService();
        var orchestrator = new UpdateOrchestrator(processService, new CloudflareR2Client(), new FileUpdateService());
        new MainWindow(args, orchestrator, processService).Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
