/*
 * Runs the main shell window. It binds the MainViewModel as data context, shows toasts raised by
 * the toast service and handles the custom title bar: minimize, maximize/restore, close and drag.
 * A toast request sets the colour, icon and text, makes the container visible and fades it in. A
 * three-second timer then fades it out, and the fade-out's completion collapses the container.
 * Closing while authenticated runs the profile menu's "sair" command instead of closing the
 * window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Bellalio.ViewModels;
using System.Windows.Threading;

namespace Bellalio;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Raises ToastRequested, which OnToastRequested handles.
    /// </summary>
    private readonly Services.IToastService _toastService;
    /// <summary>
    /// Counts three seconds from the moment a toast appears. Its Tick calls HideToast.
    /// </summary>
    private readonly DispatcherTimer _toastTimer;
    /// <summary>
    /// Both storyboards are built once in code with only the Opacity property set. They are pointed
    /// at ToastContainer before each Begin.
    /// </summary>
    private readonly Storyboard _fadeIn;
    private readonly Storyboard _fadeOut;

    public MainWindow(MainViewModel viewModel, Services.IToastService toastService)
    {
        InitializeComponent();

        DataContext = viewModel;
        _toastService = toastService;

        _toastService.ToastRequested += OnToastRequested;

        if (Config.AppConfig.IsDevelopment
            && Application.Current.Resources["SectionMenuBackgroundDevelopmentBrush"] is Brush developmentSectionMenuBrush)
        {
            SectionNavBorder.Background = developmentSectionMenuBrush;
        }

        _toastTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        // HideToast stops the timer, so each toast triggers only one fade-out.
        _toastTimer.Tick += (s, e) => HideToast();

        _fadeIn = CreateFadeAnimation(0, 1, TimeSpan.FromMilliseconds(200));
        _fadeOut = CreateFadeAnimation(1, 0, TimeSpan.FromMilliseconds(300));
        // Collapsing waits until the fade-out finishes, so the toast stays visible while it fades.
        _fadeOut.Completed += (s, e) => ToastContainer.Visibility = Visibility.Collapsed;

        // The status bar versions load asynchronously once the window is loaded, so construction
        // does not wait for them.
        Loaded += async (_, _) => await viewModel.LoadStatusBarVersionsAsync();
    }

    private void OnToastRequested(string message, Services.ToastType type)
    {
        // Maps the toast type to a resource key and glyph. Any other value falls back to the info
        // style.
        var (brushKey, icon) = type switch
        {
            Services.ToastType.Success => ("SuccessBrush", "✓"),
            Services.ToastType.Error => ("ErrorBrush", "✕"),
            Services.ToastType.Warning => ("WarningBrush", "⚠"),
            _ => ("InfoBrush", "ℹ")
        };

        // All four brush keys must exist in the application resources, because FindResource throws
        // when a key is missing.
        var background = (Brush)Application.Current.FindResource(brushKey);

        // Invoke runs the control updates on the window's dispatcher thread, whichever thread
        // raised the event.
        Dispatcher.Invoke(() =>
        {
            ToastContainer.Background = background;
            ToastIcon.Text = icon;
            ToastMessage.Text = message;
            ToastContainer.Visibility = Visibility.Visible;
            // Stopping and then restarting the timer means a toast that arrives while another is
            // showing gets a full three seconds again.
            _toastTimer.Stop();

            Storyboard.SetTarget(_fadeIn, ToastContainer);
            _fadeIn.Begin();
            _toastTimer.Start();
        });
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);

        // Null during InitializeComponent, which trips OnStateChanged
        // before the UI elements have been instantiated.
        if (MaximizeIcon is not null)
        {
            MaximizeIcon.Text = WindowState == WindowState.Maximized ? "❒" : "□";
        }

        if (MaximizeButton is not null)
        {
            MaximizeButton.ToolTip = WindowState == WindowState.Maximized
                ? "Restaurar"
                : "Maximizar";
        }

        // A maximized window reaches past the screen edge by the frame width;
        // padding the title bar inward keeps the window controls inside the
        // visible work area.
        if (TitleBarBorder is not null)
        {
            TitleBarBorder.Padding = WindowState == WindowState.Maximized
                ? new Thickness(28, 8, 20, 0)
                : new Thickness(20, 0, 20, 0);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // When the user is logged in, the close button hands off to the profile menu command with
        // "sair" instead of closing. The popup is shut first so it does not stay open over the
        // window.
        if (DataContext is MainViewModel vm && vm.IsAuthenticated)
        {
            ProfilePopup.IsOpen = false;
            vm.ProfileMenuCommand.ExecuteAsync("sair");
            return;
        }

        Close();
    }

    private void ProfileButton_Click(object sender, RoutedEventArgs e)
    {
        ProfilePopup.IsOpen = !ProfilePopup.IsOpen;
        if (ProfilePopup.IsOpen)
        {
            ProfilePopup.Focus();
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        // Escape closes the open popup and is marked handled. When the popup is already closed,
        // Escape passes through untouched.
        if (e.Key == Key.Escape && ProfilePopup.IsOpen)
        {
            ProfilePopup.IsOpen = false;
            e.Handled = true;
        }
    }

    private void ProfileMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ProfilePopup.IsOpen = false;
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        // A press on any button in the title bar, including on its inner content, skips DragMove
        // so the button still receives its click.
        if (source is not null && FindVisualParent<System.Windows.Controls.Primitives.ButtonBase>(source) is not null)
        {
            return;
        }

        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Walks up the visual tree starting with child itself and returns the first element of type T,
    /// or null at the root. For example, a TextBlock inside a Button returns the Button.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        while (child is not null)
        {
            if (child is T parent)
            {
                return parent;
            }
            child = VisualTreeHelper.GetParent(child);
        }
        return null;
    }

    private void HideToast()
    {
        _toastTimer.Stop();
        Storyboard.SetTarget(_fadeOut, ToastContainer);
        _fadeOut.Begin();
    }

    /// <summary>
    /// Wraps one DoubleAnimation on Opacity in a storyboard with no target element. For example,
    /// (0, 1, 200 ms) fades in over 200 ms.
    /// </summary>
    private static Storyboard CreateFadeAnimation(double from, double to, TimeSpan duration)
    {
        var fadeAnimation = new DoubleAnimation(from, to, duration);
        Storyboard.SetTargetProperty(fadeAnimation, new PropertyPath(OpacityProperty));

        var storyboard = new Storyboard();
        storyboard.Children.Add(fadeAnimation);
        return storyboard;
    }
}
