/*
 * A logging contract for the lifecycle of an action: started, completed, failed (with an exception
 * or a text reason) and cancelled. Each entry carries action and source, with optional instance id
 * and details.
 */
namespace Bellalio.Services;

public interface IActionLogService
{
    void LogActionStarted(string action, string source,
        string? instanceId = null, string? details = null);

    void LogActionCompleted(string action, string source,
        string? instanceId = null, string? details = null, long? durationMs = null);

    void LogActionFailed(string action, string source, Exception ex,
        string? instanceId = null, string? details = null, long? durationMs = null);

    void LogActionFailed(string action, string source, string reason,
        string? instanceId = null, string? details = null, long? durationMs = null);

    void LogActionCancelled(string action, string source,
        string? instanceId = null, string? details = null, long? durationMs = null);

    /// <summary>
    /// Returns an ActionLogTimer, whereas every other member returns nothing.
    /// </summary>
    ActionLogTimer BeginAction(string action, string source,
        string? instanceId = null, string? details = null);
}
