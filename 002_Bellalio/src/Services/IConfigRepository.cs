/*
 * Loads and saves a ServerConfig per instance folder. ConfigExists is the only synchronous member.
 */
using Bellalio.Models;

namespace Bellalio.Services;

public interface IConfigRepository
{
    Task<ServerConfig> LoadAsync(string instanceFolder);
    Task SaveAsync(string instanceFolder, ServerConfig config);
    bool ConfigExists(string instanceFolder);
}
