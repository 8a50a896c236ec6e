namespace Bellalio.Services;

/// <summary>
/// Entries are keyed by instance folder, so a folder holds at most one managed process.
/// </summary>
public interface IManagedProcessStore
{
    void Register(string instanceFolder, ManagedNodeProcess process);
    ManagedNodeProcess? Get(string instanceFolder);
    ManagedNodeProcess? Unregister(string instanceFolder);
    bool Has(string instanceFolder);
    IReadOnlyDictionary<string, ManagedNodeProcess> GetAll();
    Task StopAllAsync();
}
