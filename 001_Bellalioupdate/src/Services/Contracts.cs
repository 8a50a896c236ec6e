/*
 * Declares the services the update flow is built from. An orchestrator runs the whole update, and
 * a client downloads a version ZIP. A file service stages, validates and copies package files
 * through a temp folder, and a process service closes and reopens the main application.
 */
using System.Collections.Generic;
using Bellalio.update.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Bellalio.update.Services;

public interface IUpdateOrchestrator
{
    Task RunAsync(UpdateArgs args, IProgress<UpdateProgress> progress, CancellationToken ct = default);
}

public interface ICloudflareR2Client
{
    /// <summary>Baixa apenas o ZIP da versão (ex.: 8.4.6.1.zip). Não usa manifest.json.</summary>
    Task DownloadVersionZipAsync(
        string version,
        string destinationZipPath,
        IProgress<long>? bytesProgress = null,
        CancellationToken ct = default);
}

/// <summary>
/// UpdateOrchestrator calls PrepareTempDirectory, then the validate, extract, list, remove and copy
/// steps in the order declared here.
/// </summary>
public interface IFileUpdateService
{
    string PrepareTempDirectory(string installPath);
    void ClearTempDirectory(string tempPath);
    void ValidateVersionZip(string zipPath);
    void ExtractVersionZip(string zipPath, string tempPath);
    IReadOnlyList<Models.PackageFileInfo> BuildPackageListFromTemp(string tempPath);
    void ValidateExtractedPackage(string tempPath, IReadOnlyList<Models.PackageFileInfo> files);
    void RemovePreviousFiles(string installPath, IReadOnlyList<Models.PackageFileInfo> files);
    void CopyFromTemp(string tempPath, string installPath, IReadOnlyList<Models.PackageFileInfo> files);
}

public interface IProcessService
{
    Task CloseBellalioAsync(CancellationToken ct = default);
    void OpenBellalio(string installPath);
    string ResolveUpdaterPath(string? preferredDirectory = null);
}
