/*
 * Sending lifecycle states, including transitional ones such as Pausing, plus named sending
 * profiles.
 */
namespace Bellalio.Models;

public enum SendingState
{
    Disabled,
    Ready,
    Validating,
    Sending,
    Paused,
    Finished,
    Error,
    Starting,
    Pausing,
    Canceling,
    CloseRequested
}

public enum SendingProfile
{
    Conservative,
    Balanced,
    Fast,
    Custom
}
