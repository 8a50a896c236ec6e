namespace Bellalio.Models;

/// <summary>
/// Resultado de um comando executado por IProcessRunner.RunWithResultAsync.
/// </summary>
public record CommandResult(int ExitCode, string StandardOutput, string StandardError, bool TimedOut = false);
