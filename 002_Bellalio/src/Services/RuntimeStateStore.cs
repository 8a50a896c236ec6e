using System.Text.Json;
using Bellalio.Helpers;
using Bellalio.Models;
using Serilog;

namespace Bellalio.Services;

/// <summary>
/// Grava runtime-state.json (processo node em execução) e instance-identity.json (lido pelo
/// servidor Node em GET /identity) na pasta da instância.
/// </summary>
public class RuntimeStateStore : IRuntimeStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public Task SaveStateAsync(string instanceFolder, InstanceRuntimeState state, CancellationToken cancellationToken = default)
        => WriteAsync(RuntimePaths.GetRuntimeStatePath(instanceFolder), state, cancellationToken);

    public Task<InstanceRuntimeState?> LoadStateAsync(string instanceFolder, CancellationToken cancellationToken = default)
        => ReadAsync<InstanceRuntimeState>(RuntimePaths.GetRuntimeStatePath(instanceFolder), cancellationToken);

    public Task ClearStateAsync(string instanceFolder, CancellationToken cancellationToken = default)
    {
        var path = RuntimePaths.GetRuntimeStatePath(instanceFolder);
        if (File.Exists(path))
            File.Delete(path);
        return Task.CompletedTask;
    }

    public Task SaveIdentityAsync(string instanceFolder, InstanceIdentity identity, CancellationToken cancellationToken = default)
        => WriteAsync(RuntimePaths.GetIdentityPath(instanceFolder), identity, cancellationToken);

    public Task<InstanceIdentity?> LoadIdentityAsync(string instanceFolder, CancellationToken cancellationToken = default)
        => ReadAsync<InstanceIdentity>(RuntimePaths.GetIdentityPath(instanceFolder), cancellationToken);

    private static async Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Grava em arquivo temporário e troca, para nunca deixar um JSON pela metade.
        var tempPath = path + ".tmp";
        await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(value, JsonOptions), cancellationToken);
        File.Move(tempPath, path, overwrite: true);
    }

    private static async Task<T?> ReadAsync<T>(string path, CancellationToken cancellationToken) where T : class
    {
        if (!File.Exists(path))
            return null;

        try
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken);
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
        catch (JsonException ex)
        {
            Log.Warning(ex, "Arquivo de estado inválido em {Path}", LogSanitizer.SanitizePath(path));
            return null;
        }
    }
}
