/*
 * Manages logging for each instance by name: configure a logger, write entries, read recent lines
 * (100 by default) and remove the logger.
 */
namespace Bellalio.Services;

public interface IInstanceLogService
{
    void ConfigureInstanceLogger(string instanceName);
    void LogInstance(string instanceName, string level, string message);
    string[] GetRecentLogs(string instanceName, int lines = 100);
    /// <summary>
    /// Reads from a log folder path directly, unlike GetRecentLogs, which takes an instance name.
    /// </summary>
    string[] GetRecentLogsFromFolder(string logFolder, int lines = 100);
    string GetLogFolderPath(string instanceName);
    void RemoveLogger(string instanceName);
}
