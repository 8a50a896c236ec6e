/*
 * A WPF user control exposing a bindable ScreenCode string, backed by a dependency property so
 * XAML bindings and styles can set it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bellalio.update.Controls;

public partial class ScreenCodeControl : UserControl
{
    /// <summary>
    /// The empty-string default means an unset control reads as empty, not null.
    /// </summary>
    public static readonly DependencyProperty ScreenCodeProperty =
        DependencyProperty.Register(
            nameof(ScreenCode),
            typeof(string),
            typeof(ScreenCodeControl),
            new PropertyMetadata(string.Empty));

    public ScreenCodeControl()
    {
        InitializeComponent();
    }

    public string ScreenCode
    {
        get => (string)GetValue(ScreenCodeProperty);
        set => SetValue(ScreenCodeProperty, value);
    }
}
