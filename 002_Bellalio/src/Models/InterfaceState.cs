/*
 * Two enums: the states the interface can report, from loading and connectivity problems through
 * the outcomes of a send, and two kinds of app notification.
 */
namespace Bellalio.Models;

public enum InterfaceState
{
    Loading,
    NoInternet,
    InstanceDisconnected,
    NoInstances,
    NoContacts,
    NoContactsSelected,
    MessageNotFilled,
    ValidationError,
    SendStarted,
    SendPaused,
    SendCancelled,
    SendCompleted,
    SendPartiallyCompleted,
    UnexpectedError,
    SessionExpired,
    UpdateAvailable
}

public enum AppNotificationKind
{
    SubscriptionExpiration,
    NewVersion
}
