/*
 * Starts, finds, attaches to and stops Node processes for an instance folder, and hands each one
 * back as a ManagedNodeProcess.
 */
namespace Bellalio.Services;

public interface INodeRunner
{
    Task<ManagedNodeProcess> StartInstanceAsync(
        string nodePath,
        string folderPath,
        Models.ServerConfig config,
        Action<string>? output = null,
        Action<string>? error = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Attaches by a known process id, whereas FindExistingProcess searches by folder and Node
    /// path.
    /// </summary>
    ManagedNodeProcess AttachToExistingProcess(
        int processId,
        string folderPath,
        string nodePath);

    Task<bool> StopAsync(
        ManagedNodeProcess process,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// May return null when no process matches the folder and Node path.
    /// </summary>
    ManagedNodeProcess? FindExistingProcess(string folderPath, string nodePath);
}
