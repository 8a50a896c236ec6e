/*
 * ActionLogService writes each stage of an action's lifecycle (started, completed, failed,
 * cancelled) as one structured line on the static Serilog logger. Each line is tagged with the
 * stage and shares the Action, Source, InstanceId and Details properties, so entries for the same
 * action can be matched. Optional values that are missing are logged as "-". BeginAction returns
 * an ActionLogTimer bound to this service.
 */
namespace Bellalio.Services;

using System;
using Serilog;

public class ActionLogService : IActionLogService
{
    public void LogActionStarted(string action, string source, string? instanceId = null, string? details = null)
    {
        Serilog.Log.Information("ACTION_STARTED | Action={Action} | Source={Source} | InstanceId={InstanceId} | Details={Details}",
            action, source, instanceId ?? "-", details ?? "-");
    }

    public void LogActionCompleted(string action, string source, string? instanceId = null, string? details = null, long? durationMs = null)
    {
        // The duration is turned into a string so that null can print as "-". As a result,
        // DurationMs is logged as text rather than a number.
        Serilog.Log.Information("ACTION_COMPLETED | Action={Action} | Source={Source} | InstanceId={InstanceId} | DurationMs={DurationMs} | Details={Details}",
            action, source, instanceId ?? "-", durationMs?.ToString() ?? "-", details ?? "-");
    }

    public void LogActionFailed(string action, string source, Exception ex, string? instanceId = null, string? details = null, long? durationMs = null)
    {
        // Passing ex to Serilog attaches the full exception, and ex.Message is also copied into
        // the Error property for quick reading.
        Serilog.Log.Error(ex, "ACTION_FAILED | Action={Action} | Source={Source} | InstanceId={InstanceId} | DurationMs={DurationMs} | Details={Details} | Error={Error}",
            action, source, instanceId ?? "-", durationMs?.ToString() ?? "-", details ?? "-", ex.Message);
    }

    /// <summary>
    /// This overload covers failures without an exception: it is still logged at Error level, with
    /// the reason text in place of exception details.
    /// </summary>
    public void LogActionFailed(string action, string source, string reason, string? instanceId = null, string? details = null, long? durationMs = null)
    {
        Serilog.Log.Error("ACTION_FAILED | Action={Action} | Source={Source} | InstanceId={InstanceId} | DurationMs={DurationMs} | Details={Details} | Reason={Reason}",
            action, source, instanceId ?? "-", durationMs?.ToString() ?? "-", details ?? "-", reason);
    }

    public void LogActionCancelled(string action, string source, string? instanceId = null, string? details = null, long? durationMs = null)
    {
        // Cancellations are logged at Warning level, below failures.
        Serilog.Log.Warning("ACTION_CANCELLED | Action={Action} | Source={Source} | InstanceId={InstanceId} | DurationMs={DurationMs} | Details={Details}",
            action, source, instanceId ?? "-", durationMs?.ToString() ?? "-", details ?? "-");
    }

    public ActionLogTimer BeginAction(string action, string source, string? instanceId = null, string? details = null)
    {
        // Each call creates a new timer that carries this service and the action's identifiers.
        return new ActionLogTimer(this, action, source, instanceId, details);
    }
}
