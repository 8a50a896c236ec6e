using System.Diagnostics;

namespace Bellalio.Services;

/// <summary>
/// Processo node de uma instância, iniciado ou adotado pelo NodeRunner.
/// Descartar encerra o processo (ManagedProcessStore.StopAllAsync descarta todos ao sair).
/// </summary>
public sealed class ManagedNodeProcess : IAsyncDisposable
{
    public ManagedNodeProcess(Process process)
    {
        Process = process;
        ProcessId = process.Id;
    }

    public Process Process { get; }

    public int ProcessId { get; }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (!Process.HasExited)
            {
                Process.Kill(entireProcessTree: true);
                await Process.WaitForExitAsync();
            }
        }
        catch (InvalidOperationException)
        {
            // O processo já terminou.
        }
        finally
        {
            Process.Dispose();
        }
    }
}
