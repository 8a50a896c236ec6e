/*
 * Runs the first stage of an update. It closes the running application, downloads the target
 * version's ZIP into a temp folder prepared for the install path, and validates and extracts it.
 * It then removes the old application files and copies the extracted ones into place. Each step
 * reports a fixed percentage, and the download maps megabytes onto 12–52%. Updater files in the
 * package stay in temp and are excluded from removal and copy. Blocking file work runs through
 * Task.Run, so the calling thread is not held by it.
 */
using Bellalio.update.Helpers;
using Bellalio.update.Models;
using Serilog;

namespace Bellalio.update.Services;

public sealed class UpdateOrchestrator : IUpdateOrchestrator
{
    private readonly IProcessService _processService;
    private readonly ICloudflareR2Client _r2Client;
    private readonly IFileUpdateService _fileUpdateService;

    public UpdateOrchestrator(
        IProcessService processService,
        ICloudflareR2Client r2Client,
        IFileUpdateService fileUpdateService)
    {
        _processService = processService;
        _r2Client = r2Client;
        _fileUpdateService = fileUpdateService;
    }

    public async Task RunAsync(UpdateArgs args, IProgress<UpdateProgress> progress, CancellationToken ct = default)
    {
        // Both versions are required; the install path is checked separately because InstallPath
        // can be set blank through its init accessor.
        if (!args.IsValid)
            throw new InvalidOperationException("Versões de atualização inválidas (from/to).");

        var installPath = args.InstallPath;
        if (string.IsNullOrWhiteSpace(installPath))
            throw new InvalidOperationException("Caminho de instalação inválido.");

        Log.Information(
            "Iniciando atualização Bellalio de {From} para {To} em {Path}",
            args.From,
            args.To,
            installPath);

        Report(progress, 2, "Atualizando…");
        // The application is closed first, before the temp folder or any install file is touched.
        await _processService.CloseBellalioAsync(ct);

        Report(progress, 8, "Atualizando…");
        var tempPath = await Task.Run(() => _fileUpdateService.PrepareTempDirectory(installPath), ct);
        var zipPath = Path.Combine(tempPath, $"{args.To.Trim()}.zip");

        Report(progress, 12, "Atualizando…");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var dlProgress = new Progress<long>(bytes =>
        {
            var mb = bytes / 1048576.0;
            // Each 12 MB adds 1%, capped at 40, e.g. 60 MB gives 12 + 5 = 17%, and anything from
            // 480 MB on shows 52%.
            var p = 12 + Math.Min(40, mb / 12.0); // ~12% a 52% durante download
            Report(progress, p, "Atualizando…");
        });

        await _r2Client.DownloadVersionZipAsync(args.To, zipPath, dlProgress, ct);

        Report(progress, 52, "Atualizando…");
        await Task.Run(() => _fileUpdateService.ValidateVersionZip(zipPath), ct);

        Report(progress, 58, "Atualizando…");
        await Task.Run(() => _fileUpdateService.ExtractVersionZip(zipPath, tempPath), ct);

        Report(progress, 78, "Atualizando…");
        var package = await Task.Run(() =>
        {
            var list = _fileUpdateService.BuildPackageListFromTemp(tempPath);
            // Validation uses the listing of the extracted files and runs before any install file
            // is removed.
            _fileUpdateService.ValidateExtractedPackage(tempPath, list);
            // Updater files are split off here, so RemovePreviousFiles and CopyFromTemp never
            // receive them; they are only counted in the log.
            var appFiles = list.Where(f => !AppConstants.IsUpdaterFile(f.RelativePath)).ToList();
            var updaterOnlyInTemp = list.Where(f => AppConstants.IsUpdaterFile(f.RelativePath)).ToList();
            Log.Information(
                "Pacote: total={Total} app={App} updaterEmTmp={Updater}",
                list.Count, appFiles.Count, updaterOnlyInTemp.Count);
            return appFiles;
        }, ct);

        Report(progress, 84, "Atualizando…");
        await Task.Run(() => _fileUpdateService.RemovePreviousFiles(installPath, package), ct);

        Report(progress, 90, "Atualizando…");
        await Task.Run(() => _fileUpdateService.CopyFromTemp(tempPath, installPath, package), ct);

        Report(progress, 97, "Atualizando…");

        // Elapsed time covers download through copy; closing the app and preparing temp happen
        // before the stopwatch starts.
        sw.Stop();
        Report(progress, 100, "Atualização concluída");
        Log.Information(
            "Atualização (etapa 1) concluída: {From} → {To} em {Sec:F1}s. Updater pendente em {Temp} — o Bellalio aplica e limpa o tmp ao abrir.",
            args.From, args.To, sw.Elapsed.TotalSeconds, tempPath);
    }

    /// <summary>
    /// Percent is clamped before reporting, so callers can pass computed values without their own
    /// range checks.
    /// </summary>
    private static void Report(IProgress<UpdateProgress> progress, double percent, string status)
    {
        progress.Report(new UpdateProgress
        {
            Percent = Math.Clamp(percent, 0, 100),
            Status = status
        });
    }
}
