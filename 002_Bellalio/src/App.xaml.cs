using System.Windows;
using System.Windows.Threading;
using Bellalio.Services;
using Bellalio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Bellalio;

public partial class App : Application
{
    private static readonly string AppLogDirectory = @"C:\Bellalio\Logs";

    private readonly IHost _host;

    public static IServiceProvider Services { get; private set; } = null!;

    public App()
    {
        // Painel de falha em arquivo: em release não há console visível,
        // então qualquer falha precisa deixar rastro persistente em C:\Bellalio\Logs\bellalio-*.log
        try
        {
            Directory.CreateDirectory(AppLogDirectory);

            // Log.Logger is set before the host is built because UseSerilog() with no arguments
            // picks up this static logger. With a daily interval, Serilog puts the date before the
            // extension, so each day gets its own bellalio-<date>.log. The 30-file limit keeps
            // about 30 days. The size cap is 1024 * 1024 * 1024 = 1,073,741,824 bytes (1 GiB) per
            // file, so the folder tops out near 30 GiB.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    path: Path.Combine(AppLogDirectory, "bellalio-.log"),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 30,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            Log.Information("Logger inicializado em {Path}", AppLogDirectory);

            // The ConfigureServices lambda runs inside Build(), so DbConnectionFactory.Initialize
            // runs once, here in the constructor. If it throws, the catch below handles it.
            _host = Host.CreateDefaultBuilder()
                .UseSerilog()
                .ConfigureServices((context, services) =>
                {

                // Database
                DbConnectionFactory.Initialize();

                // Core Services
                services.AddSingleton<IActionLogService, ActionLogService>();
                services.AddSingleton<INodeDetectionService, NodeDetectionService>();
                services.AddSingleton<INavigationService, NavigationService>();
                services.AddSingleton<IConfigRepository, ConfigRepository>();
                services.AddSingleton<IDetectionService, DetectionService>();
                services.AddSingleton<IFirewallService, FirewallService>();
                services.AddSingleton<IProcessRunner, ProcessRunner>();
                services.AddSingleton<IRuntimeStateStore, RuntimeStateStore>();
                services.AddSingleton<IInstanceAccessKeyService, InstanceAccessKeyService>();
                services.AddSingleton<IInstanceOwnershipService, InstanceOwnershipService>();
                services.AddSingleton<IInstanceAuthorizationService, InstanceAuthorizationService>();
                services.AddSingleton<IInstanceIdentityStore, InstanceIdentityStore>();
                services.AddSingleton<IInstallationValidator, InstallationValidator>();
                services.AddSingleton<INodeRunner, NodeRunner>();
                services.AddSingleton<IManagedProcessStore, ManagedProcessStore>();
                services.AddSingleton<IInstallService, InstallService>();
                services.AddSingleton<INodeInstallerService, NodeInstallerService>();
                services.AddTransient<IServerApiService, ServerApiService>(); // Transient for isolation per request
                services.AddSingleton<IInstanceLogService, InstanceLogService>();
                services.AddSingleton<IDialogService, DialogService>(); // Custom themed dialogs
                services.AddSingleton<IToastService, ToastService>();

                // New Features
                services.AddSingleton<IContactListRepository, ContactListRepository>();
                services.AddSingleton<IContactXlsxService, ContactXlsxService>();
                services.AddSingleton<IContactRepository, ContactRepository>(); // Contact Database
                services.AddSingleton<IContactCatalogRepository, ContactCatalogRepository>();
                services.AddSingleton<IDbCredentialService, DbCredentialService>();
                services.AddSingleton<IAccountService, AccountService>();
                services.AddSingleton<ISubscriptionAccessService, SubscriptionAccessService>(); // Controle de acesso por plano
                services.AddSingleton<IComputerIdentityService, ComputerIdentityService>(); // Identificador físico do PC para anti-trial-abuse
                services.AddSingleton<IEmailVerificationService, EmailVerificationService>(); // Verificação de e-mail (3 estados)
                services.AddSingleton<IWhatsAppVerificationService, WhatsAppVerificationService>(); // Verificação de WhatsApp por OTP real (3 estados)
                services.AddSingleton<ILegalDocumentService, LegalDocumentService>(); // Termos/Privacidade versionados
                services.AddSingleton<ICoraService, CoraService>(); // Integração Cora API v2 (mTLS + Pix)
                services.AddSingleton<IPaymentService, PaymentService>(); // Abstração para troca de gateway no futuro
                services.AddSingleton<IMailService, MailService>();
                services.AddSingleton<ICampaignRepository, CampaignRepository>();
                services.AddSingleton<ICampaignHistoryRepository, CampaignHistoryRepository>();
                services.AddSingleton<IEmojiCatalogService, EmojiCatalogService>();
                services.AddSingleton<ISendingStateService, SendingStateService>();
                services.AddSingleton<ISendingProcessorService, SendingProcessorService>();
                services.AddSingleton<IAgendamentoRepository, AgendamentoRepository>();
                services.AddSingleton<IAgendamentoSchedulerService, AgendamentoSchedulerService>();

                // Editor de agendamentos
                services.AddTransient<AgendamentoEditorViewModel>();

                // Service Configuration
                services.AddSingleton<ISettingsService, SettingsService>();
                services.AddSingleton<ILogRetentionService, LogRetentionService>();
                services.AddSingleton<IOperatingSystemCompatibilityService, OperatingSystemCompatibilityService>();
                services.AddSingleton<IVersaoRepository, VersaoRepository>();
                services.AddSingleton<INotificationService, NotificationService>();

                // Main ViewModel
                services.AddSingleton<MainViewModel>();

                // Home Page (Singleton to preserve state across navigation - use PrepareForReentry on nav)
                services.AddSingleton<HomeViewModel>();

                // Other ViewModels (Transient - new instance each navigation)
                services.AddTransient<InstallWizardViewModel>();
                services.AddTransient<TutorialViewModel>();

                // Novos ViewModels reorganizados
                services.AddTransient<ConnectionsViewModel>();
                services.AddTransient<MessageComposerViewModel>();
                services.AddTransient<RecipientsViewModel>();
                services.AddTransient<SendSettingsViewModel>();
                services.AddTransient<SendDashboardViewModel>();

                services.AddTransient<LoginViewModel>();
                services.AddTransient<SubscriptionViewModel>();
                services.AddTransient<ProfileViewModel>();
                services.AddTransient<SubscriptionSwitchViewModel>();

                // Settings Page
                services.AddTransient<SettingsViewModel>();
                services.AddTransient<NotificationsViewModel>();

                // Windows
                services.AddSingleton<MainWindow>();

                })
                .Build();
        }
        catch (Exception ex)
        {
            // Falha fatal no construtor: nem Serilog/Host chegaram a inicializar.
            // Melhor tentar gravar via Serilog se ele chegou a configurar; independente disso, mostrar MessageBox.
            try
            {
                // If the logger was never configured, the default static Serilog logger discards
                // this call, and the MessageBox is the only signal.
                Log.Fatal(ex, "Falha fatal no construtor de App");
                Log.CloseAndFlush();
            }
            catch
            {
                // Serilog pode nem ter sido carregado — sem problemas, MessageBox abaixo resolve.
            }
            MessageBox.Show(
                "Falha ao inicializar o Bellalio. Verifique os logs para mais detalhes.",
                "Erro",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Exit ends the process before the constructor returns, so OnStartup never runs with a
            // half-built App.
            Environment.Exit(1);
        }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Handlers are hooked first so that anything thrown during the rest of startup is logged.
        RegisterGlobalExceptionHandlers();

        // Guard for the case where the constructor did not assign the host.
        if (_host is null)
        {
            Shutdown(1);
            return;
        }

        try
        {
            // Gate de compatibilidade de OS ANTES de subir o host e a janela.
            // Sistemas incompatíveis viram MessageBox + exit.
            var compatibilityService = new OperatingSystemCompatibilityService();
            // The check runs before StartAsync, so on an unsupported OS no hosted service is
            // started and no window opens.
            var compatibilityResult = compatibilityService.CheckCompatibility();

            if (!compatibilityResult.IsSupported)
            {
                Log.Warning(
                    "Sistema operacional incompatível: {Name} {Version}",
                    compatibilityResult.DetectedName,
                    compatibilityResult.DetectedVersion);

                // DialogService próprio (temático, consistente com o resto do app)
                // dentro de um escopo local — ainda não existe host disponível.
                var dialog = new DialogService(null!);
                dialog.ShowOsIncompatibilityDialog(compatibilityResult);

                Shutdown(1);
                return;
            }

            // The static Services stays null (from its null! initializer) until the host has
            // started. Code that reads App.Services earlier sees null.
            await _host.StartAsync();

            // Store services globally for instance windows
            Services = _host.Services;

            // Auto-cleanup de logs antigos (> 7 dias)
            var logRetention = Services.GetService<ILogRetentionService>();
            // ILogRetentionService is registered as a singleton above, so this resolves whenever
            // the host was built with that registration.
            if (logRetention is not null)
            {
                // Fire-and-forget: não bloqueia startup. Erros são logados internamente.
                _ = logRetention.CleanupOldLogsAsync(retentionDays: SettingsService.DefaultLogRetentionDays);
            }

            // MainWindow is a singleton, so this is the same instance for the whole lifetime of
            // the app. Resolving it also builds its dependencies.
            var mainWindow = _host.Services.GetRequiredService<MainWindow>();
            mainWindow.Show();

            Log.Information("Bellalio iniciado");

            // 2nd stage (fail-safe): if a previous update used TEMP staging and the
            // first stage updater left a pending package, apply it after this process exits.
            _ = Task.Run(() =>
            {
                try { UpdaterApplyService.TryApplyPendingUpdaterFromTemp(); }
                catch (Exception ex) { Log.Warning(ex, "Etapa 2 do updater falhou (não bloqueante)"); }
            });

            // The base call raises the Startup event. It only happens after the window is shown
            // and the background steps are queued.
            base.OnStartup(e);
        }
        catch (Exception ex)
        {
            // After CloseAndFlush, further Log calls in this process go to a silent logger.
            Log.Fatal(ex, "Falha fatal na inicialização");
            Log.CloseAndFlush();

            MessageBox.Show(
                "Falha ao iniciar o Bellalio. Verifique os logs para mais detalhes.",
                "Erro",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Captura exceções antes delas derrubarem o processo silenciosamente, garantindo rastro em log.
    /// Subscribe ANTES do host iniciar para pegar surprises mesmo durante a inicialização.
    /// </summary>
    private void RegisterGlobalExceptionHandlers()
    {
        // UI thread exceptions — não derrubam o app (continua rodando) mas logamos com stack completo.
        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                // This runs on the UI thread. Marking the exception handled below stops WPF from
                // ending the application.
                Log.Error(args.Exception, "Exceção não tratada na UI Thread (DispatcherUnhandledException)");
            }
            catch
            {
                // Última rede: se o logger falhar, não tem mais o que fazer.
            }
            // Setar Handled=true mantém o app rodando.
            args.Handled = true;
        };

        // Background thread / Task unobserved — Critical: derruba o processo em .NET defaults.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            try
            {
                // ExceptionObject is not always an Exception. In that case `as` yields null and
                // the message is still written. The flush is needed because when IsTerminating is
                // true the process ends as soon as this handler returns.
                Log.Fatal(args.ExceptionObject as Exception, "Exceção não tratada no AppDomain (IsTerminating={IsTerminating})", args.IsTerminating);
                Log.CloseAndFlush();
            }
            catch
            {
                // ignored — processo já vai morrer
            }
        };

        // Task observation: tasks detached/background que jogam exceção sem await.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            try
            {
                Log.Error(args.Exception, "Exceção não observada em Task (UnobservedTaskException)");
                args.SetObserved(); // Marca como tratada para evitar re-throw em finalizer.
            }
            catch
            {
                // ignored
            }
        };
    }

    /// <summary>
    /// Steps run in this order: the view model's timers are stopped first, then the active send is
    /// cancelled, and then managed processes are stopped, all before the host itself is stopped.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        WaitWithDispatcher(OnExitCoreAsync());
        base.OnExit(e);
    }

    private async Task OnExitCoreAsync()
    {
        Log.Information("Bellalio encerrando...");

        if (_host is not null)
        {
            // Dispose MainViewModel -> dispose timers.
            var mainViewModel = _host.Services.GetService<MainViewModel>();
            if (mainViewModel is not null)
                await mainViewModel.DisposeAsync();

            // Cancel any active send
            if ((_host.Services.GetService<INavigationService>() as NavigationService)?.SendSettings is IDisposable disposableCancel)
                disposableCancel.Dispose();

            // Ensure all processes are terminated
            var processStore = _host.Services.GetService<IManagedProcessStore>();
            if (processStore is not null)
                await processStore.StopAllAsync();

            Log.Information("Bellalio encerrado");
            Log.CloseAndFlush();

            await _host.StopAsync();
            // Disposing the host disposes the disposable singletons it created, including the
            // services resolved above.
            _host.Dispose();
        }
    }

    private static void WaitWithDispatcher(Task task)
    {
        var frame = new DispatcherFrame();
        task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        Dispatcher.PushFrame(frame);
        task.GetAwaiter().GetResult();
    }
}
