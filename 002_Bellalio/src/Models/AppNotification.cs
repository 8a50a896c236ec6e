/*
 * Plain data holder for one bell notification, with no behaviour of its own; its text fields start
 * empty rather than null.
 */
namespace Bellalio.Models;

/// <summary>
/// Notificação exibida no sino da janela principal.
/// </summary>
public class AppNotification
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public AppNotificationKind Kind { get; set; }
    public string ActionKey { get; set; } = string.Empty;
    /// <summary>
    /// Both version fields are nullable and stay null unless a caller sets them.
    /// </summary>
    public string? CurrentVersion { get; set; }
    public string? TargetVersion { get; set; }
}
