/*
 * Collapses itself unless IsActive is true, so binding IsActive is enough to show or hide the
 * overlay. LoadingText holds the message and defaults to "Carregando...".
 */
using System.Windows;
using System.Windows.Controls;

namespace Bellalio.Controls;

public partial class LoadingOverlayControl : UserControl
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(
            nameof(IsActive),
            typeof(bool),
            typeof(LoadingOverlayControl),
            new PropertyMetadata(false, OnIsActiveChanged));

    public static readonly DependencyProperty LoadingTextProperty =
        DependencyProperty.Register(
            nameof(LoadingText),
            typeof(string),
            typeof(LoadingOverlayControl),
            new PropertyMetadata("Carregando..."));

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public string LoadingText
    {
        get => (string)GetValue(LoadingTextProperty);
        set => SetValue(LoadingTextProperty, value);
    }

    public LoadingOverlayControl()
    {
        InitializeComponent();
        // The IsActive callback does not run for the default false, so the constructor applies
        // that value directly and the overlay starts collapsed.
        UpdateVisibility();
    }

    private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is LoadingOverlayControl control)
        {
            control.UpdateVisibility();
        }
    }

    private void UpdateVisibility()
    {
        // This writes Visibility locally on the control, replacing any value set on it from
        // outside each time IsActive changes.
        Visibility = IsActive ? Visibility.Visible : Visibility.Collapsed;
    }
}
