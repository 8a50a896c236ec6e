/*
 * Carries out the on-disk steps of applying an update package: preparing a tmp folder inside the
 * install path, checking and extracting the downloaded zip, listing and verifying the extracted
 * files, deleting the old copies and copying the new ones in. The list of relative paths built
 * from tmp is what RemovePreviousFiles and CopyFromTemp act on; both skip protected paths and
 * normalise separators the same way. The list must be built after extraction, and CopyFromTemp
 * reads its sources from that same tmp folder, so tmp has to stay intact until copying ends.
 */
using System.IO;
using System.IO.Compression;
using Bellalio.update.Helpers;
using Bellalio.update.Models;
using Serilog;

namespace Bellalio.update.Services;

public sealed class FileUpdateService : IFileUpdateService
{
    public string PrepareTempDirectory(string installPath)
    {
        Directory.CreateDirectory(installPath);
        // The temp folder sits inside the install folder, so both are under the same root.
        var tempPath = Path.Combine(installPath, "tmp");
        // Leftovers from an earlier run are cleared before the folder is recreated.
        ClearTempDirectory(tempPath);
        Directory.CreateDirectory(tempPath);
        Log.Information("Diretório temporário preparado: {Temp}", tempPath);
        return tempPath;
    }

    public void ClearTempDirectory(string tempPath)
    {
        if (!Directory.Exists(tempPath))
            return;

        // Attributes are reset so that read-only files can be deleted; failures are only logged,
        // so some files may remain.
        foreach (var file in Directory.EnumerateFiles(tempPath, "*", SearchOption.AllDirectories))
        {
            try
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Falha ao remover arquivo temporário {File}", file);
            }
        }

        // Only direct subdirectories are listed, and each is removed recursively with anything
        // still inside it; the tmp folder itself is kept.
        foreach (var dir in Directory.EnumerateDirectories(tempPath)
                     .OrderByDescending(d => d.Length))
        {
            try
            {
                Directory.Delete(dir, recursive: true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Falha ao remover diretório temporário {Dir}", dir);
            }
        }
    }

    public void ValidateVersionZip(string zipPath)
    {
        if (!File.Exists(zipPath))
            throw new InvalidOperationException("Pacote zip não encontrado: " + zipPath);

        var fileInfo = new FileInfo(zipPath);
        if (fileInfo.Length <= 0)
            throw new InvalidOperationException("Pacote zip vazio: " + zipPath);

        using var archive = ZipFile.OpenRead(zipPath);
        // Directory entries have an empty Name and are skipped; the executable name is matched
        // case-insensitively in any folder of the archive.
        var hasExe = archive.Entries.Any(e =>
            !string.IsNullOrEmpty(e.Name) &&
            string.Equals(e.Name, AppConstants.MainExecutableName, StringComparison.OrdinalIgnoreCase));

        if (!hasExe)
            throw new InvalidOperationException("Pacote zip inválido: '" + AppConstants.MainExecutableName + "' não encontrado no arquivo.");

        Log.Information("Pacote zip validado: {Path} ({Bytes} bytes, {Entries} entries)",
            zipPath, fileInfo.Length, archive.Entries.Count);
    }

    public void ExtractVersionZip(string zipPath, string tempPath)
    {
        // Validation opens and closes the archive on its own, so extraction opens it again
        // afterwards.
        ValidateVersionZip(zipPath);

        Directory.CreateDirectory(tempPath);
        // The trailing separator keeps the prefix check exact. For example, with a root of
        // 'C:\app\tmp\', the path 'C:\app\tmp2\x' does not match.
        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(tempPath)) + Path.DirectorySeparatorChar;

        using var archive = ZipFile.OpenRead(zipPath);
        var extracted = 0;

        foreach (var entry in archive.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name))
                continue;

            // Leading separators are trimmed so a name like '/a.dll' is treated as relative to
            // tmp.
            var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            if (relative.EndsWith(Path.DirectorySeparatorChar))
                continue;

            var destination = Path.GetFullPath(Path.Combine(tempPath, relative));
            // An entry whose resolved path, for example through '..', lands outside tmp aborts the
            // whole extraction; files already written stay in tmp.
            if (!destination.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Entry inválida no zip: " + entry.FullName);

            var destinationDir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrWhiteSpace(destinationDir))
                Directory.CreateDirectory(destinationDir);

            entry.ExtractToFile(destination, overwrite: true);
            extracted++;
        }

        // An archive holding only directory entries ends up here.
        if (extracted == 0)
            throw new InvalidOperationException("Pacote zip sem arquivos para extrair.");

        Log.Information("Pacote zip extraído: {Count} arquivos em {Temp}", extracted, tempPath);
    }

    public IReadOnlyList<PackageFileInfo> BuildPackageListFromTemp(string tempPath)
    {
        var rootFull = Path.GetFullPath(tempPath);
        if (!Directory.Exists(rootFull))
            throw new InvalidOperationException("Diretório temporário inexistente.");

        // Zip files are left out so that a package stored in tmp is not itself treated as a file
        // to install. The hash is left null.
        var list = Directory.EnumerateFiles(rootFull, "*", SearchOption.AllDirectories)
            .Where(f => !string.Equals(Path.GetExtension(f), ".zip", StringComparison.OrdinalIgnoreCase))
            .Select(f =>
            {
                var rel = Path.GetRelativePath(rootFull, f).Replace('/', Path.DirectorySeparatorChar);
                var info = new FileInfo(f);
                return new PackageFileInfo
                {
                    RelativePath = rel,
                    Size = info.Length,
                    Sha256 = null
                };
            })
            .Where(f => !string.IsNullOrWhiteSpace(f.RelativePath) && f.RelativePath != ".")
            .ToList();

        if (list.Count == 0)
            throw new InvalidOperationException("Pacote extraído vazio.");

        Log.Information("Lista do pacote (tmp): {Count} arquivos", list.Count);
        return list;
    }

    public void ValidateExtractedPackage(string tempPath, IReadOnlyList<PackageFileInfo> files)
    {
        if (files.Count == 0)
            throw new InvalidOperationException("Pacote de atualização vazio.");

        // The executable must sit at the package root, since its relative path has to equal the
        // bare file name.
        var exe = files.FirstOrDefault(f =>
            string.Equals(f.RelativePath, AppConstants.MainExecutableName, StringComparison.OrdinalIgnoreCase));

        if (exe is null)
            throw new InvalidOperationException("Pacote inválido: '" + AppConstants.MainExecutableName + "' não encontrado.");

        var exePath = Path.Combine(tempPath, exe.RelativePath);
        if (!File.Exists(exePath))
            throw new InvalidOperationException("Arquivo ausente após extração: " + exe.RelativePath);

        var info = new FileInfo(exePath);
        if (info.Length <= 0)
            throw new InvalidOperationException("Arquivo vazio após extração: " + exe.RelativePath);

        // Every listed file must still exist in tmp; the first missing one throws.
        foreach (var file in files)
        {
            var path = Path.Combine(tempPath, file.RelativePath);
            if (!File.Exists(path))
                throw new InvalidOperationException("Arquivo ausente após extração: " + file.RelativePath);
        }

        Log.Information("Pacote extraído validado: {Count} arquivos", files.Count);
    }

    /// <summary>
    /// Remove da instalação os arquivos listados no pacote.
    /// Arquivos protegidos, fora da raiz de instalação, o executável em execução e
    /// arquivos bloqueados ou em uso são ignorados sem falhar o update.
    /// </summary>
    public void RemovePreviousFiles(string installPath, IReadOnlyList<PackageFileInfo> files)
    {
        // ProcessPath can be null, in which case no file is treated as the running executable.
        var currentProcessPath = Environment.ProcessPath;
        var currentProcessFullPath = currentProcessPath?.Length > 0
            ? Path.GetFullPath(currentProcessPath)
            : null;

        var removed = 0;
        var skippedBecauseLocked = 0;
        foreach (var file in files)
        {
            // Forward slashes and leading separators are normalised exactly as in CopyFromTemp, so
            // both methods resolve the same destination.
            var relative = file.RelativePath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(relative) || AppConstants.IsProtectedPath(relative))
            {
                Log.Information("Ignorando exclusão (protegido): {Path}", relative);
                continue;
            }

            var destination = Path.GetFullPath(Path.Combine(installPath, relative));
            var rootFull = Path.GetFullPath(installPath);
            // A path that resolves outside the install folder is logged and skipped rather than
            // failing the removal.
            if (!destination.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warning("Caminho fora da raiz de instalação ignorado: {Path}", relative);
                continue;
            }

            // Files that are already gone are skipped silently and are not counted.
            if (!File.Exists(destination))
                continue;

            // The running executable is never deleted and is counted together with locked files.
            if (currentProcessFullPath is not null &&
                string.Equals(destination, currentProcessFullPath, StringComparison.OrdinalIgnoreCase))
            {
                skippedBecauseLocked++;
                Log.Information("Ignorando exclusão do executável em execução: {Path}", relative);
                continue;
            }

            try
            {
                File.SetAttributes(destination, FileAttributes.Normal);
                File.Delete(destination);
                removed++;
            }
            catch (UnauthorizedAccessException)
            {
                skippedBecauseLocked++;
                Log.Warning("Arquivo bloqueado, ignorando exclusão: {Path}", relative);
            }
            catch (IOException)
            {
                skippedBecauseLocked++;
                Log.Warning("Arquivo em uso, ignorando exclusão: {Path}", relative);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Falha ao remover arquivo anterior {Path}", relative);
                throw;
            }
        }

        Log.Information("Arquivos anteriores removidos: {Count} (ignorados/bloqueados: {Skipped})", removed, skippedBecauseLocked);
    }

    /// <summary>
    /// Copia cada arquivo individualmente do temporário para a instalação.
    /// Caso <c>Bellalio.update.exe</c> esteja em uso, a nova versão é gravada ao lado
    /// com a extensão <c>.new</c>.
    /// </summary>
    public void CopyFromTemp(string tempPath, string installPath, IReadOnlyList<PackageFileInfo> files)
    {
        var copied = 0;
        var deferredSelfUpdate = 0;

        // Protected and empty paths are skipped as in removal, but a missing source or a
        // destination outside the install folder throws here instead of being skipped.
        foreach (var file in files)
        {
            var relative = file.RelativePath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(relative) || AppConstants.IsProtectedPath(relative))
                continue;

            var source = Path.Combine(tempPath, relative);
            if (!File.Exists(source))
                throw new InvalidOperationException("Origem ausente em tmp: " + relative);

            var destination = Path.GetFullPath(Path.Combine(installPath, relative));
            var rootFull = Path.GetFullPath(installPath);
            if (!destination.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Destino inválido fora de " + AppConstants.AppRoot + ": " + relative);

            var destinationDir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrWhiteSpace(destinationDir))
                Directory.CreateDirectory(destinationDir);

            try
            {
                // Existing files are overwritten; an earlier failure leaves the files already
                // copied in place.
                File.Copy(source, destination, overwrite: true);
                copied++;
            }
            catch (UnauthorizedAccessException) when (
                string.Equals(Path.GetFileName(destination), AppConstants.UpdaterExecutableName, StringComparison.OrdinalIgnoreCase))
            {
                // Only the updater's own executable gets this fallback. An access error on any
                // other file, or any other exception, propagates and stops the copy.
                var pendingPath = destination + ".new";
                File.Copy(source, pendingPath, overwrite: true);
                deferredSelfUpdate++;
                Log.Warning("Updater em uso; nova versão gravada em {Pending}", pendingPath);
            }
        }

        Log.Information("Arquivos copiados de tmp para a instalação: {Count} (atualizador adiado: {Deferred})",
            copied, deferredSelfUpdate);
    }
}
