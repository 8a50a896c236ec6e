/*
 * Manages inbound TCP rules in the Windows firewall by running netsh advfirewall as a child
 * process and reading its exit code. Opening a port first runs netsh elevated through the shell's
 * runas verb and, if that fails or is declined, runs it again without elevation; closing uses only
 * the elevated path; checking runs unelevated and scans the text output. The open and close
 * methods record their run through an action log timer, and the rule name is stripped of double
 * quotes before it goes into the quoted name argument.
 */
using System.ComponentModel;
using System.Diagnostics;
using Serilog;

namespace Bellalio.Services;

public class FirewallService : IFirewallService
{
    private readonly IActionLogService _actionLog;

    public FirewallService(IActionLogService? actionLogService = null)
    {
        // Without an injected log service a new ActionLogService is created, so the parameterless
        // constructor still logs actions.
        _actionLog = actionLogService ?? new ActionLogService();
    }

    /// <summary>
    /// Abre a porta no firewall do Windows via netsh.
    /// Se UAC falhar, tenta novamente sem elevação.
    /// </summary>
    public async Task<bool> OpenPortAsync(int port, string ruleName)
    {
        // If both attempts fail, the timer is disposed without an outcome and its Dispose logs the
        // action as failed.
        using var timer = _actionLog.BeginAction(nameof(OpenPortAsync), nameof(FirewallService));
        
        // Tenta com elevação (UAC) primeiro
        if (await TryOpenPortWithUacAsync(port, ruleName))
        {
            timer.Complete();
            return true;
        }

        // Se UAC falhar, tenta sem elevação como fallback
        Log.Warning("UAC falhou ou foi cancelado. Tentando sem elevação...");
        var result = await TryOpenPortWithoutUacAsync(port, ruleName);
        if (result)
        {
            timer.Complete();
        }
        return result;
    }

    public async Task<bool> ClosePortAsync(int port, string instanceName)
    {
        using var timer = _actionLog.BeginAction(nameof(ClosePortAsync), nameof(FirewallService));
        // Removal matches by this built name, so it only finds rules opened with the same
        // "Bellalio - name (Port n)" text; OpenPortAsync uses whatever name the caller passes.
        var ruleName = $"Bellalio - {instanceName} (Port {port})";

        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = $"advfirewall firewall delete rule name=\"{SanitizeRuleName(ruleName)}\" protocol=TCP localport={port}",
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };

            process.Start();
            await process.WaitForExitAsync();

            var success = process.ExitCode == 0;
            if (success)
                Log.Information("Regra '{Rule}' removida do firewall", ruleName);
            else
                Log.Warning("Falha ao remover regra '{Rule}' do firewall (Exit: {Exit})", ruleName, process.ExitCode);

            // The timer is completed whenever netsh ran, even on a non-zero exit; the exit code
            // only shapes the return value and the log.
            timer.Complete();
            return success;
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Log.Error(ex, "Erro ao remover regra '{Rule}' do firewall", ruleName);
            return false;
        }
    }

    private async Task<bool> TryOpenPortWithUacAsync(int port, string ruleName)
    {
        try
        {
            // Com UAC (cria processo elevado)
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = $"advfirewall firewall add rule name=\"{SanitizeRuleName(ruleName)}\" dir=in action=allow protocol=TCP localport={port}",
                    UseShellExecute = true,
                    Verb = "runas", // UAC elevation
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };

            // Shell execution is required for the runas verb, and with it output cannot be
            // redirected, so only the exit code tells success; declining the elevation prompt
            // surfaces as the Win32Exception handled below.
            process.Start();
            await process.WaitForExitAsync();

            var success = process.ExitCode == 0;
            if (success)
                Log.Information("Porta {Port} aberta no firewall com regra '{Rule}' (UAC)", port, ruleName);
            else
                Log.Warning("Falha ao abrir porta {Port} com UAC (Exit: {Exit})", port, process.ExitCode);
            
            return success;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED
        {
            Log.Warning("UAC cancelado pelo usuário para porta {Port}", port);
            return false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Erro ao tentar UAC para porta {Port}", port);
            return false;
        }
    }

    private async Task<bool> TryOpenPortWithoutUacAsync(int port, string ruleName)
    {
        try
        {
            // Sem elevação (cria processo normal)
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = $"advfirewall firewall add rule name=\"{SanitizeRuleName(ruleName)}\" dir=in action=allow protocol=TCP localport={port}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            process.Start();
            // Both redirected streams are drained before waiting for exit so a full pipe buffer
            // cannot block netsh; the text itself is discarded.
            await process.StandardOutput.ReadToEndAsync();
            await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();

            if (process.ExitCode == 0)
            {
                Log.Information("Porta {Port} aberta no firewall sem UAC", port);
                return true;
            }

            Log.Warning("Falha ao abrir porta {Port} sem UAC", port);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Erro ao abrir porta {Port} no firewall sem UAC", port);
            return false;
        }
    }

    public Task<bool> IsPortOpenAsync(int port)
    {
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = $"advfirewall firewall show rule name=all protocol=TCP localport={port}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };

            process.Start();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // A substring test over the whole listing: true when "Enabled" and "Yes" both appear
            // anywhere in the output for rules on this port. The work runs synchronously and the
            // result is wrapped in a completed task.
            return Task.FromResult(output.Contains("Enabled") && output.Contains("Yes"));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Erro ao verificar regra de firewall para porta {Port}", port);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Example: a name containing a quoted word like My "A" becomes My A, keeping the name=
    /// argument inside one pair of quotes. A null name stays null.
    /// </summary>
    private static string? SanitizeRuleName(string? ruleName) => ruleName?.Replace("\"", string.Empty);
}
