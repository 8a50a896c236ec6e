/*
 * Manages the main application's processes around an update: closing running instances, starting
 * the main executable from the install folder, and locating the updater among several candidate
 * folders. Closing first asks each instance to close its main window and waits up to 15 seconds.
 * It kills the process tree when the process has not exited in that time or had no window to
 * close. Each process object is disposed whatever the outcome.
 */
using System.Diagnostics;
using System.IO;
using Bellalio.update.Helpers;
using Serilog;

namespace Bellalio.update.Services;

public sealed class ProcessService : IProcessService
{
    public async Task CloseBellalioAsync(CancellationToken ct = default)
    {
        // Matches by process name without extension, and excludes the current process by id so the
        // caller is never closed.
        var processes = Process.GetProcessesByName("Bellalio")
            .Where(p => p.Id != Environment.ProcessId)
            .ToList();

        if (processes.Count == 0)
        {
            Log.Information("Nenhum processo Bellalio em execução para encerrar.");
            return;
        }

        foreach (var process in processes)
        {
            try
            {
                Log.Information("Encerrando Bellalio PID={Pid}", process.Id);

                if (process.CloseMainWindow())
                {
                    // The blocking wait runs on the thread pool. The token is checked only before
                    // the wait starts, so a wait already running is not interrupted.
                    var exited = await Task.Run(() => process.WaitForExit(15000), ct);
                    if (!exited)
                        process.Kill(entireProcessTree: true);
                }
                else
                {
                    process.Kill(entireProcessTree: true);
                }

                // After a kill or a clean close, waits up to 5 more seconds for the exit to
                // finish.
                process.WaitForExit(5000);
            }
            catch (Exception ex)
            {
                // On any failure, a kill is still attempted if the process is alive; errors from
                // that attempt are ignored and the loop moves on.
                Log.Warning(ex, "Falha ao encerrar Bellalio PID={Pid}", process.Id);
                try
                {
                    if (!process.HasExited)
                        process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // ignore
                }
            }
            finally
            {
                process.Dispose();
            }
        }

        // A fixed 500 ms pause runs before returning once any process was found; cancelling during
        // it throws.
        await Task.Delay(500, ct);
    }

    public void OpenBellalio(string installPath)
    {
        var exePath = Path.Combine(installPath, AppConstants.MainExecutableName);
        if (!File.Exists(exePath))
            throw new InvalidOperationException("Executável não encontrado para abrir o sistema: " + exePath);

        // The executable is started through the shell with the install folder as its working
        // directory, so relative paths it uses resolve there.
        Process.Start(new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = installPath,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Localiza o updater, na ordem:
    /// 1) Diretório preferido informado.
    /// 2) Mesma pasta do executável do processo atual.
    /// 3) installPath = C:\Bellalio.
    /// 4) BaseDirectory do AppContext.
    /// </summary>
    public string ResolveUpdaterPath(string? preferredDirectory = null)
    {
        // Candidates are checked in insertion order, duplicates are dropped case-insensitively,
        // and the first file that exists wins.
        var candidates = new List<string>();

        if (!string.IsNullOrWhiteSpace(preferredDirectory))
            candidates.Add(Path.Combine(preferredDirectory, AppConstants.UpdaterExecutableName));

        var currentDir = Path.GetDirectoryName(Environment.ProcessPath);
        if (!string.IsNullOrWhiteSpace(currentDir))
            candidates.Add(Path.Combine(currentDir, AppConstants.UpdaterExecutableName));

        candidates.Add(Path.Combine(AppConstants.AppRoot, AppConstants.UpdaterExecutableName));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, AppConstants.UpdaterExecutableName));

        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (File.Exists(candidate))
                return candidate;
        }

        throw new FileNotFoundException(
            AppConstants.UpdaterExecutableName + " não encontrado. Verifique a instalação do sistema Bellalio.");
    }
}
