/*
 * Maps each instance folder path to its running Node process so the process can be found again
 * later. The map is a ConcurrentDictionary, so it can be used from several threads. Registering a
 * folder that already has an entry replaces it and disposes the old process if it is still
 * running. StopAllAsync empties the map and then disposes each process in turn, and DisposeAsync
 * simply calls it.
 */
using System.Collections.Concurrent;

namespace Bellalio.Services;

public sealed class ManagedProcessStore : IManagedProcessStore, IAsyncDisposable
{
    private readonly IActionLogService _actionLog;

    public ManagedProcessStore(IActionLogService? actionLogService = null)
    {
        _actionLog = actionLogService ?? new ActionLogService();
    }
    /// <summary>
    /// Keys use the default ordinal string comparison, so paths that differ only in letter case are
    /// separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, ManagedNodeProcess> _processes = new();

    public void Register(string instanceFolder, ManagedNodeProcess process)
    {
        using var timer = _actionLog.BeginAction("Register", "ManagedProcessStore", instanceFolder);
        try
        {
            // Se já existe um processo registrado para a mesma pasta, encerra o antigo antes.
            _processes.AddOrUpdate(instanceFolder, process, (_, old) =>
            {
                Serilog.Log.Warning("Substituindo processo existente. PID antigo: {OldPid}, Novo: {NewPid}", old.ProcessId, process.ProcessId);
                // The old process is disposed synchronously, blocking the caller, and only while
                // it is still running. If disposal fails, the failure is logged and the new
                // process is stored anyway.
                if (!old.Process.HasExited)
                {
                    try
                    {
                        old.DisposeAsync().AsTask().GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "Falha ao descartar processo antigo PID={OldPid}", old.ProcessId);
                    }
                }
                return process;
            });
            Serilog.Log.Information("Processo registrado: PID={Pid}", process.ProcessId);
            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            throw;
        }
    }

    public ManagedNodeProcess? Get(string instanceFolder)
    {
        return _processes.TryGetValue(instanceFolder, out var process) ? process : null;
    }

    /// <summary>
    /// Removes the entry without disposing the process. Stopping the returned process is the
    /// caller's job.
    /// </summary>
    public ManagedNodeProcess? Unregister(string instanceFolder)
    {
        if (_processes.TryRemove(instanceFolder, out var process))
        {
            Serilog.Log.Information("Processo desregistrado: PID={Pid}", process.ProcessId);
            return process;
        }

        return null;
    }

    public bool Has(string instanceFolder) => _processes.ContainsKey(instanceFolder);

    /// <summary>
    /// Returns the dictionary itself behind a read-only interface, so later registrations and
    /// removals show through it.
    /// </summary>
    public IReadOnlyDictionary<string, ManagedNodeProcess> GetAll() => _processes;

    public async Task StopAllAsync()
    {
        using var timer = _actionLog.BeginAction("StopAllAsync", "ManagedProcessStore");
        try
        {
            // Usa ToArray para evitar InvalidOperationException por modificação concorrente.
            var entries = _processes.ToArray();
            // The map is cleared before disposal starts, so Get and Has stop returning processes
            // that are shutting down.
            _processes.Clear();
            foreach (var (folder, process) in entries)
            {
                try
                {
                    Serilog.Log.Information("Encerrando processo PID={Pid}...", process.ProcessId);
                    // Processes are stopped one at a time. A failure is logged, and the loop goes
                    // on to the remaining processes.
                    await process.DisposeAsync();
                    Serilog.Log.Information("Processo PID={Pid} encerrado.", process.ProcessId);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Falha ao encerrar processo PID={Pid}", process.ProcessId);
                }
            }
            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAllAsync();
    }
}
