/*
 * A user control that exposes one string dependency property, ScreenCode, which defaults to empty.
 * Bindings and the control's own markup can use it, and setting it runs no callback.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bellalio.Controls;

public partial class ScreenCodeControl : UserControl
{
    public static readonly DependencyProperty ScreenCodeProperty =
        DependencyProperty.Register(
            nameof(ScreenCode),
            typeof(string),
            typeof(ScreenCodeControl),
            new PropertyMetadata(string.Empty));

    public string ScreenCode
    {
        get => (string)GetValue(ScreenCodeProperty);
        set => SetValue(ScreenCodeProperty, value);
    }

    public ScreenCodeControl()
    {
        InitializeComponent();
    }
}
