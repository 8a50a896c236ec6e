/*
 * Lifecycle states of a server, from installation through pairing to crash.
 */
namespace Bellalio.Models;

public enum ServerStatus
{
    Stopped,
    Installing,
    Starting,
    Running,
    WaitingForPairing,
    Stopping,
    Error,
    Online,
    Crashed
}
