/*
 * Reports how a Node.js MSI install ended: success, cancellation or failure, with the exit code
 * and an optional error message.
 */
namespace Bellalio.Models;

/// <summary>
/// Resultado da tentativa de instalar o Node.js pelo MSI embutido/copiado para Node.
/// </summary>
public class NodeInstallResult
{
    public bool Success { get; set; }
    public bool WasCancelled { get; set; }
    public int ExitCode { get; set; }
    public string? ErrorMessage { get; set; }

    public static NodeInstallResult Ok(int exitCode = 0) => new()
    {
        Success = true,
        ExitCode = exitCode
    };

    /// <summary>
    /// Cancellation also counts as not successful, and its exit code is fixed at 1602 instead of
    /// being passed in.
    /// </summary>
    public static NodeInstallResult Cancelled() => new()
    {
        Success = false,
        WasCancelled = true,
        ExitCode = 1602
    };

    public static NodeInstallResult Failed(int exitCode, string? error = null) => new()
    {
        Success = false,
        ExitCode = exitCode,
        ErrorMessage = error
    };
}
