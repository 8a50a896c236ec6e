/*
 * Lists six top-level app sections, from Connections to SendDashboard.
 */
namespace Bellalio.Models;

public enum AppSection
{
    Connections,
    MessageComposer,
    Recipients,
    SendSettings,
    Settings,
    SendDashboard
}
