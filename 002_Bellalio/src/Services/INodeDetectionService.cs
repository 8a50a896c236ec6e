/*
 * Locates Node.js and npm, reports the Node version, and gathers the results into a
 * NodeEnvironment.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface INodeDetectionService
{
    bool IsNodeInstalled();
    string GetNodeVersion();
    string GetNodePath();
    string GetNpmPath(string? nodePath = null);
    Task<NodeEnvironment> DetectAsync(CancellationToken cancellationToken = default);
}
