/*
 * Holds what a state view needs: a State, an optional description, and an optional action text
 * with the ActionCommand it goes with. HasDescription and HasActionText are read-only flags that
 * the change callbacks derive from Description and ActionText, so bindings can react to whether
 * each text is present. Only this class can write those flags, through the private keys.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bellalio.Models;

namespace Bellalio.Controls;

public partial class GlobalStateControl : UserControl
{
    /// <summary>
    /// This key is the only way to set the read-only property; outside code sees only
    /// HasDescriptionProperty.
    /// </summary>
    private static readonly DependencyPropertyKey HasDescriptionPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HasDescription),
            typeof(bool),
            typeof(GlobalStateControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasDescriptionProperty = HasDescriptionPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey HasActionTextPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HasActionText),
            typeof(bool),
            typeof(GlobalStateControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasActionTextProperty = HasActionTextPropertyKey.DependencyProperty;

    /// <summary>
    /// Unless it is set, the control starts in InterfaceState.Loading.
    /// </summary>
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(InterfaceState), typeof(GlobalStateControl),
            new PropertyMetadata(InterfaceState.Loading));

    /// <summary>
    /// The default null agrees with HasDescription's default false, which matters because the
    /// callback runs only when the value changes.
    /// </summary>
    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(GlobalStateControl),
            new PropertyMetadata(null, OnDescriptionChanged));

    public static readonly DependencyProperty ActionTextProperty =
        DependencyProperty.Register(nameof(ActionText), typeof(string), typeof(GlobalStateControl),
            new PropertyMetadata(null, OnActionTextChanged));

    public static readonly DependencyProperty ActionCommandProperty =
        DependencyProperty.Register(nameof(ActionCommand), typeof(ICommand), typeof(GlobalStateControl),
            new PropertyMetadata(null));

    public InterfaceState State
    {
        get => (InterfaceState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public string? Description
    {
        get => (string?)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public bool HasDescription => (bool)GetValue(HasDescriptionProperty);

    public bool HasActionText => (bool)GetValue(HasActionTextProperty);

    public string? ActionText
    {
        get => (string?)GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public ICommand? ActionCommand
    {
        get => (ICommand?)GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }

    public GlobalStateControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null and empty both count as absent. Setting Description to "" gives false and "Erro" gives
    /// true, while " " also gives true, because IsNullOrEmpty does not treat whitespace as empty.
    /// </summary>
    private static void OnDescriptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is GlobalStateControl control)
        {
            control.SetValue(HasDescriptionPropertyKey, !string.IsNullOrEmpty(e.NewValue as string));
        }
    }

    /// <summary>
    /// Same rule as for Description: ActionText " " still makes HasActionText true, because only
    /// null or empty counts as absent.
    /// </summary>
    private static void OnActionTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is GlobalStateControl control)
        {
            control.SetValue(HasActionTextPropertyKey, !string.IsNullOrEmpty(e.NewValue as string));
        }
    }
}
