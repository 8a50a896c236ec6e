/*
 * Applies updater files staged under C:\Bellalio\tmp. TryApplyPendingUpdaterFromTemp collects
 * every file in tmp, at any depth, whose name starts with Bellalio.update, and deletes the old
 * matching files from the install root. It then copies the staged files into the same relative
 * place and checks for a non-empty root Bellalio.update.exe; only after that check does
 * TryDeleteTemp clear tmp. Each file operation logs its own failure and carries on, and the outer
 * catch keeps any exception from reaching the caller.
 */
using Serilog;
using System.IO;

namespace Bellalio.Services;

/// <summary>
/// Etapa 2: aplica Bellalio.update baixado em tmp.
/// </summary>
public static class UpdaterApplyService
{
    private const string InstallFolder = @"C:\Bellalio";
    private const string UpdaterNamePrefix = "Bellalio.update";
    private const string TempFolderName = "tmp";

    /// <summary>
    /// Remove Bellalio.update* antigos da raiz, copia os do tmp e limpa a pasta tmp.
    /// </summary>
    public static void TryApplyPendingUpdaterFromTemp()
    {
        try
        {
            var tempPath = Path.Combine(InstallFolder, TempFolderName);
            if (!Directory.Exists(tempPath))
            {
                // No tmp folder means nothing is staged, and nothing is changed.
                return;
            }

            var tempFiles = Directory.EnumerateFiles(tempPath, "*", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(f).StartsWith(UpdaterNamePrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (tempFiles.Count == 0)
            {
                Log.Information("Etapa 2: nenhum Bellalio.update em {Temp}; limpando tmp", tempPath);
                // A tmp folder holding no updater files is still cleared, dropping whatever else
                // it contains.
                TryDeleteTemp(tempPath);
                return;
            }

            var installRoot = Path.GetFullPath(InstallFolder);
            var deleted = 0;

            // Old files are removed before any copy and only at the top level of the install root,
            // so a stale Bellalio.update file in a subfolder stays until a copy overwrites it.
            // Read-only attributes are cleared first so that File.Delete does not refuse the file.
            foreach (var oldFile in Directory.EnumerateFiles(installRoot, $"{UpdaterNamePrefix}*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.SetAttributes(oldFile, FileAttributes.Normal);
                    File.Delete(oldFile);
                    deleted++;
                    Log.Information("Etapa 2: updater antigo removido: {File}", Path.GetFileName(oldFile));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Etapa 2: falha ao remover updater antigo {File}", Path.GetFileName(oldFile));
                }
            }

            var copied = 0;
            var copyFailed = false;

            foreach (var sourceFile in tempFiles)
            {
                // Subfolders are kept: tmp\x\Bellalio.update.dll lands in
                // C:\Bellalio\x\Bellalio.update.dll.
                var relativePath = Path.GetRelativePath(tempPath, sourceFile).Replace('/', '\\');
                // A path that climbs out of tmp is skipped without logging.
                if (relativePath.StartsWith("..", StringComparison.Ordinal))
                {
                    continue;
                }

                var destinationPath = Path.GetFullPath(Path.Combine(installRoot, relativePath));
                // A second guard on the normalised full path, compared case-insensitively against
                // the install root.
                if (!destinationPath.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warning("Etapa 2: destino fora da instalação ignorado: {Path}", relativePath);
                    continue;
                }

                try
                {
                    var destinationDir = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrWhiteSpace(destinationDir))
                    {
                        Directory.CreateDirectory(destinationDir);
                    }

                    // overwrite: true replaces a file already at the same relative path, including
                    // one in a subfolder.
                    File.Copy(sourceFile, destinationPath, overwrite: true);
                    copied++;
                    Log.Information("Etapa 2: copiado do tmp: {Path}", relativePath);
                }
                catch (Exception ex)
                {
                    copyFailed = true;
                    Log.Warning(ex, "Etapa 2: falha ao copiar {Path} do tmp", relativePath);
                }
            }

            // Success needs a non-empty Bellalio.update.exe in the root, at least one copy and no
            // failed copy; otherwise tmp is kept for a later attempt.
            var exePath = Path.Combine(installRoot, "Bellalio.update.exe");
            // Example: if tmp holds only x\Bellalio.update.exe, one copy succeeds, but the root
            // exe was already deleted above, so verified is false and tmp stays.
            var verified = File.Exists(exePath) && new FileInfo(exePath).Length > 0;

            if (!verified || copyFailed || copied == 0)
            {
                Log.Warning(
                    "Etapa 2: verificação falhou (copied={Copied} verified={Verified} exe={Exe}). tmp mantido em {Temp}",
                    copied, verified, exePath, tempPath);
                return;
            }

            Log.Information(
                "Etapa 2 concluída: excluídos={Deleted} copiados={Copied} verificado={Exe}",
                deleted, copied, exePath);

            TryDeleteTemp(tempPath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Etapa 2: falha ao aplicar atualizador pendente do tmp");
        }
    }

    /// <summary>
    /// Empties and removes tmp in steps, each in its own try, so one locked file or folder does not
    /// stop the rest; nothing is thrown to the caller.
    /// </summary>
    private static void TryDeleteTemp(string tempPath)
    {
        try
        {
            if (!Directory.Exists(tempPath))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(tempPath, "*", SearchOption.AllDirectories))
            {
                try
                {
                    // The attribute reset lets read-only files be deleted.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Etapa 2: falha ao remover arquivo tmp {File}", file);
                }
            }

            // Only the direct subfolders of tmp are enumerated, and each is removed with its
            // contents.
            foreach (var dir in Directory.EnumerateDirectories(tempPath).OrderByDescending(d => d.Length))
            {
                try
                {
                    Directory.Delete(dir, recursive: true);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Etapa 2: falha ao remover diretório tmp {Dir}", dir);
                }
            }

            try
            {
                // The recursive delete of tmp itself also takes anything the steps above left
                // behind; if it fails, it is logged and tmp may remain.
                Directory.Delete(tempPath, recursive: true);
                Log.Information("Etapa 2: pasta tmp removida: {Temp}", tempPath);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Etapa 2: falha ao remover pasta tmp {Temp}", tempPath);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Etapa 2: falha ao limpar tmp");
        }
    }
}
