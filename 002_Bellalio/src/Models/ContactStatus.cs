/*
 * States a contact can hold, including duplicate and already sent.
 */
namespace Bellalio.Models;

public enum ContactStatus
{
    Valid,
    Invalid,
    Duplicate,
    Unverified,
    Blocked,
    AlreadySent
}
