/*
 * Shows a status message as a banner whose icon and brushes follow a severity string. A change to
 * either StatusText or StatusSeverity runs OnStatusChanged, which calls UpdateVisuals to look the
 * theme brushes up again and reapply text, icon and colors. The constructor calls it once so the
 * defaults take effect before any binding changes them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bellalio.Controls;

public partial class StatusBannerControl : UserControl
{
    public static readonly DependencyProperty StatusTextProperty =
        DependencyProperty.Register(
            nameof(StatusText),
            typeof(string),
            typeof(StatusBannerControl),
            new PropertyMetadata(string.Empty, OnStatusChanged));

    public static readonly DependencyProperty StatusSeverityProperty =
        DependencyProperty.Register(
            nameof(StatusSeverity),
            typeof(string),
            typeof(StatusBannerControl),
            new PropertyMetadata("info", OnStatusChanged));

    public string StatusText
    {
        get => (string)GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    public string StatusSeverity
    {
        get => (string)GetValue(StatusSeverityProperty);
        set => SetValue(StatusSeverityProperty, value);
    }

    public StatusBannerControl()
    {
        InitializeComponent();
        // Must come after InitializeComponent, because UpdateVisuals writes to the named elements
        // that this call creates.
        UpdateVisuals();
    }

    private static void OnStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StatusBannerControl control)
            control.UpdateVisuals();
    }

    private void UpdateVisuals()
    {
        // The value is lowercased before matching, so "Error" picks the error look, while null,
        // "info" and any unknown string such as "critical" fall to the info look. FindResource
        // throws when a key is missing from application resources, so every brush key named here
        // must exist.
        var (icon, foreground, background, border) = StatusSeverity?.ToLowerInvariant() switch
        {
            "success" => ("IconCheck", (Brush)Application.Current.FindResource("SuccessBrush"), (Brush)Application.Current.FindResource("StatusSuccessSoftBrush"), (Brush)Application.Current.FindResource("StatusSuccessBrush")),
            "warning" => ("IconWarning", (Brush)Application.Current.FindResource("WarningBrush"), (Brush)Application.Current.FindResource("StatusWarningSoftBrush"), (Brush)Application.Current.FindResource("StatusWarningBrush")),
            "error" => ("IconError", (Brush)Application.Current.FindResource("ErrorBrush"), (Brush)Application.Current.FindResource("StatusErrorSoftBrush"), (Brush)Application.Current.FindResource("StatusErrorBrush")),
            _ => ("IconInfo", (Brush)Application.Current.FindResource("InfoBrush"), (Brush)Application.Current.FindResource("StatusInfoSoftBrush"), (Brush)Application.Current.FindResource("StatusInfoBrush"))
        };

        BannerIcon.Icon = icon;
        BannerIcon.Foreground = foreground;
        TextBlock.Text = StatusText;
        BannerRoot.Background = background;
        BannerRoot.BorderBrush = border;
        // Null, empty or whitespace text collapses the banner, which takes it out of the layout
        // entirely instead of leaving blank space.
        BannerRoot.Visibility = string.IsNullOrWhiteSpace(StatusText) ? Visibility.Collapsed : Visibility.Visible;
    }
}
