/*
 * Reads and writes a ServerConfig as indented camelCase JSON in config.json inside a given
 * instance folder. LoadAsync returns null for a missing file or any read or parse error and only
 * logs it, while SaveAsync logs and rethrows. On load, a file with no bindAddress key gets
 * BindAddress set to 127.0.0.1.
 */
using System.Text.Json;

using Bellalio.Models;
using Bellalio.Helpers;

namespace Bellalio.Services;

public class ConfigRepository : IConfigRepository
{
    private readonly IActionLogService _actionLog;

    public ConfigRepository(IActionLogService? actionLogService = null)
    {
        _actionLog = actionLogService ?? new ActionLogService();
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private string GetConfigPath(string instanceFolder)
    {
        return Path.Combine(instanceFolder, "config.json");
    }

    public async Task<ServerConfig?> LoadAsync(string instanceFolder)
    {
        using var timer = _actionLog.BeginAction(
            "LoadAsync",
            "ConfigRepository");

        var configPath = GetConfigPath(instanceFolder);
        if (!File.Exists(configPath))
        {
            Serilog.Log.Warning("Config não encontrada em {Path}", LogSanitizer.SanitizePath(configPath));
            return null;
        }

        try
        {
            var json = await File.ReadAllTextAsync(configPath);
            var config = JsonSerializer.Deserialize<ServerConfig>(json, JsonOptions);

            if (config != null)
            {
                // The JSON is parsed a second time because the deserialized object can't show
                // whether bindAddress was absent or just held its default. The key test is exact
                // and case-sensitive, matching the camelCase name.
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("bindAddress", out _))
                {
                    config.BindAddress = "127.0.0.1";
                }
            }

            timer.Complete();
            return config;
        }
        catch (Exception ex)
        {
            // Errors are swallowed here, so callers get the same null as for a missing file.
            timer.Fail(ex);
            Serilog.Log.Error(ex, "Erro ao carregar config de {Path}", LogSanitizer.SanitizePath(configPath));
            return null;
        }
    }

    public async Task SaveAsync(string instanceFolder, ServerConfig config)
    {
        using var timer = _actionLog.BeginAction(
            "SaveAsync",
            "ConfigRepository");

        var configPath = GetConfigPath(instanceFolder);
        try
        {
            // Creates the folder when absent; the file itself is overwritten whole.
            Directory.CreateDirectory(instanceFolder);
            var json = JsonSerializer.Serialize(config, JsonOptions);
            await File.WriteAllTextAsync(configPath, json);
            Serilog.Log.Information("Config salva em {Path}", LogSanitizer.SanitizePath(configPath));
            timer.Complete();
        }
        catch (Exception ex)
        {
            timer.Fail(ex);
            Serilog.Log.Error(ex, "Erro ao salvar config em {Path}", LogSanitizer.SanitizePath(configPath));
            throw;
        }
    }

    /// <summary>
    /// Checks only that the file exists, not that it parses.
    /// </summary>
    public bool ConfigExists(string instanceFolder)
    {
        return File.Exists(GetConfigPath(instanceFolder));
    }
}
