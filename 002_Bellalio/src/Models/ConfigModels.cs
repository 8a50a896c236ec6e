/*
 * Two enums: the action taken after an error, and sending outcomes.
 */
namespace Bellalio.Models;

public enum ErrorAction
{
    Retry,
    Skip,
    Pause,
    Stop
}

public enum SendingStatus
{
    Pending,
    Sent,
    Failed,
    Skipped
}
