/*
 * Starts, stops and checks processes by id, and runs commands either for text output or for a
 * CommandResult.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IProcessRunner
{
    Task<int> StartProcessAsync(string fileName, string arguments, string workingDirectory);

    Task<bool> StopProcessAsync(int processId);

    Task<bool> IsProcessRunningAsync(int processId);

    Task<string> RunCommandAsync(string command, string arguments, string workingDirectory);

    /// <summary>
    /// This is the only member that takes a timeout and a cancellation token. It returns a
    /// CommandResult, while RunCommandAsync returns only a string.
    /// </summary>
    Task<CommandResult> RunWithResultAsync(
        string command,
        string arguments,
        string workingDirectory,
        TimeSpan timeout,
        CancellationToken cancellationToken = default);
}
