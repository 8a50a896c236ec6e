/*
 * A status bar user control that only exposes four string dependency properties: AccountInfo,
 * VersionA, VersionB and ScreenCode. Each defaults to empty and has no change callback, so nothing
 * in this class reacts to new values. Whatever the bar shows comes from its markup binding to
 * these properties.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bellalio.Controls;

public partial class StatusBarControl : UserControl
{
    public static readonly DependencyProperty AccountInfoProperty =
        DependencyProperty.Register(
            nameof(AccountInfo),
            typeof(string),
            typeof(StatusBarControl),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// VersionA and VersionB are independent strings, and nothing here joins, formats or compares
    /// them.
    /// </summary>
    public static readonly DependencyProperty VersionAProperty =
        DependencyProperty.Register(
            nameof(VersionA),
            typeof(string),
            typeof(StatusBarControl),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty VersionBProperty =
        DependencyProperty.Register(
            nameof(VersionB),
            typeof(string),
            typeof(StatusBarControl),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Registered on StatusBarControl itself, separately from ScreenCodeControl's property of the
    /// same name, so setting one never sets the other.
    /// </summary>
    public static readonly DependencyProperty ScreenCodeProperty =
        DependencyProperty.Register(
            nameof(ScreenCode),
            typeof(string),
            typeof(StatusBarControl),
            new PropertyMetadata(string.Empty));

    public string AccountInfo
    {
        get => (string)GetValue(AccountInfoProperty);
        set => SetValue(AccountInfoProperty, value);
    }

    public string VersionA
    {
        get => (string)GetValue(VersionAProperty);
        set => SetValue(VersionAProperty, value);
    }

    public string VersionB
    {
        get => (string)GetValue(VersionBProperty);
        set => SetValue(VersionBProperty, value);
    }

    public string ScreenCode
    {
        get => (string)GetValue(ScreenCodeProperty);
        set => SetValue(ScreenCodeProperty, value);
    }

    public StatusBarControl()
    {
        InitializeComponent();
    }
}
