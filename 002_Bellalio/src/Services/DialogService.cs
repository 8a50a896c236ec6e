/*
 * Builds and shows modal WPF dialogs for the rest of the app: plain Yes/No and OK message boxes, a
 * confirmation that succeeds only when the user types SIM, a list-deletion dialog with two
 * mutually exclusive options, a Node.js prerequisite prompt and an operating-system
 * incompatibility notice. Each custom dialog looks up its brushes and styles through FindBrushSafe
 * and FindStyleSafe and builds its controls in code. It attaches itself to the application's main
 * window when one exists, then blocks in ShowDialog until a button handler closes it. Handlers
 * pass the choice back through DialogResult and, where more than yes or no is needed, through the
 * window's Tag. An exception while building or showing a custom dialog is logged and, where a
 * value is returned, becomes the negative answer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Serilog;

namespace Bellalio.Services;

public class DialogService : IDialogService
{
    /// <summary>
    /// Action-log service supplied by the caller, or a new ActionLogService created in the
    /// constructor when none is passed, so the field is never null after construction.
    /// </summary>
    private readonly IActionLogService _actionLog;

    public DialogService(IActionLogService? actionLogService = null)
    {
        _actionLog = actionLogService ?? new ActionLogService();
    }

    /// <summary>
    /// Shows a standard Yes/No message box with a warning icon and blocks until it is answered;
    /// only the Yes button yields true, so any other result counts as a refusal.
    /// </summary>
    public bool Confirm(string title, string message)
    {
        var result = MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Asks for confirmation by making the user type SIM. Returns true only when Confirmar is
    /// clicked with that text, ignoring surrounding spaces. Cancelar, closing the window, a wrong
    /// entry or an exception all return false. The screenCode is shown as small selectable text in
    /// the bottom-right corner.
    /// </summary>
    public bool ConfirmWithSimInput(string title, string message, string screenCode)
    {
        try
        {
            // Theme resources are looked up once, before any control is built; each one falls back
            // to a fixed color or to null, so the dialog still builds when the application's
            // resource dictionaries lack the key.
            var backgroundBrush = FindBrushSafe("BackgroundBrush", "#1E222D");
            var textPrimaryBrush = FindBrushSafe("TextPrimaryBrush", "#F4F7FB");
            var surfaceBrush = FindBrushSafe("SurfaceBrush", "#282E3D");
            var ghostButtonStyle = FindStyleSafe("GhostButton");
            var primaryButtonStyle = FindStyleSafe("PrimaryButton");

            // Width is fixed while height follows the content, bounded below by 280 and above by
            // 85% of the desktop work area; for example, a 1040-pixel work area caps the window at
            // 884 pixels.
            var window = new Window
            {
                Title = title,
                Width = 450,
                SizeToContent = SizeToContent.Height,
                MinHeight = 280,
                MaxHeight = SystemParameters.WorkArea.Height * 0.85,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Background = backgroundBrush
            };

            // Owning the dialog by the main window keeps it above that window; when there is no
            // running Application or no main window, the dialog opens unowned, centered on screen.
            var mainWindow = Application.Current?.MainWindow;
            if (mainWindow is not null && mainWindow != window)
            {
                window.Owner = mainWindow;
            }

            // The 32-pixel bottom margin leaves room under the buttons for the screen-code box,
            // which the grid overlays in the lower-right corner.
            var panel = new StackPanel { Margin = new Thickness(24, 24, 24, 32) };

            var messageText = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = textPrimaryBrush,
                Margin = new Thickness(0, 0, 0, 16)
            };
            panel.Children.Add(messageText);

            var inputLabel = new TextBlock
            {
                Text = "Digite SIM para confirmar:",
                FontSize = 12,
                Foreground = textPrimaryBrush,
                Margin = new Thickness(0, 0, 0, 6)
            };
            panel.Children.Add(inputLabel);

            // Upper casing and the three-character limit shape what can be typed, but the confirm
            // check still trims and compares case-insensitively, so it does not depend on these
            // settings. Without the ModernTextBox resource, an empty TextBox style is used.
            var simTextBox = new TextBox
            {
                Style = FindStyleSafe("ModernTextBox") ?? new Style(typeof(TextBox)),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = FindBrushSafe("AccentBrush", "#38BDF8"),
                MaxLength = 3,
                CharacterCasing = CharacterCasing.Upper,
                Margin = new Thickness(0, 0, 0, 20),
                TextAlignment = TextAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(simTextBox);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // Cancelar reports a refusal by setting DialogResult to false, which ShowDialog then
            // returns.
            var cancelButton = new Button
            {
                Content = "Cancelar",
                Padding = new Thickness(18, 8, 18, 8),
                Margin = new Thickness(0, 0, 12, 0)
            };
            if (ghostButtonStyle is not null)
            {
                cancelButton.Style = ghostButtonStyle;
            }
            cancelButton.Click += (s, e) => { window.DialogResult = false; window.Close(); };
            buttonPanel.Children.Add(cancelButton);

            var confirmButton = new Button
            {
                Content = "Confirmar",
                Padding = new Thickness(18, 8, 18, 8)
            };
            if (primaryButtonStyle is not null)
            {
                confirmButton.Style = primaryButtonStyle;
            }
            // Confirmar is always enabled, and clicking it closes the dialog in either case; the
            // typed text decides the result. A wrong entry such as SI therefore ends the dialog
            // with false instead of keeping it open.
            confirmButton.Click += (s, e) =>
            {
                var inputValid = string.Equals(simTextBox.Text.Trim(), "SIM", StringComparison.OrdinalIgnoreCase);
                window.DialogResult = inputValid;
                window.Close();
            };
            buttonPanel.Children.Add(confirmButton);

            panel.Children.Add(buttonPanel);

            // The panel and the code box share the grid's single cell, so the code box, aligned
            // bottom-right, overlays the panel instead of taking its own row.
            var grid = new Grid();
            grid.Children.Add(panel);

            var textHintBrush = FindBrushSafe("TextHintBrush", "#8994AA");
            // The box is read-only but focusable and shows an I-beam cursor, so the screen code
            // can be selected and copied; the tooltip repeats it.
            var screenCodeText = new TextBox
            {
                Text = screenCode,
                IsReadOnly = true,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10,
                Foreground = textHintBrush,
                CaretBrush = textHintBrush,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Padding = new Thickness(2, 1, 2, 1),
                Margin = new Thickness(0, 0, 8, 6),
                MinWidth = 0,
                Cursor = System.Windows.Input.Cursors.IBeam,
                Focusable = true,
                ToolTip = screenCode
            };
            // A z-index of 100 draws the code box above the panel where the two overlap.
            Panel.SetZIndex(screenCodeText, 100);
            // Gives screen readers a name for the code box, which has no visible label of its own.
            System.Windows.Automation.AutomationProperties.SetName(screenCodeText, "Código da tela");
            grid.Children.Add(screenCodeText);

            window.Content = grid;

            // ShowDialog returns true only when a handler set DialogResult to true; comparing with
            // true maps every other outcome, including closing the window, to false.
            var result = window.ShowDialog();
            return result == true;
        }
        catch (Exception ex)
        {
            // A failure in resource lookup or window creation is logged and reported as a refusal,
            // the same answer as Cancelar.
            Log.Error(ex, "Falha ao exibir diálogo de confirmação com entrada SIM");
            return false;
        }
    }

    /// <summary>
    /// Lets the user choose how to delete a list: contacts only, or contacts and the list.
    /// DeleteContactsOnly or DeleteContactsAndList comes back only when Confirmar is clicked with
    /// one box checked and SIM typed. Every other way out, including an exception, yields Cancel.
    /// </summary>
    public ListDeleteOptionResult ShowListDeleteOptions(string title, string message, string screenCode)
    {
        try
        {
            var backgroundBrush = FindBrushSafe("BackgroundBrush", "#1E222D");
            var textPrimaryBrush = FindBrushSafe("TextPrimaryBrush", "#F4F7FB");
            var accentBrush = FindBrushSafe("AccentBrush", "#38BDF8");
            var errorBrush = FindBrushSafe("ErrorBrush", "#F87171");
            var ghostButtonStyle = FindStyleSafe("GhostButton");
            var primaryButtonStyle = FindStyleSafe("PrimaryButton");
            var checkBoxStyle = FindStyleSafe("ContentModernCheckBox");
            var modernTextBoxStyle = FindStyleSafe("ModernTextBox");
            var textHintBrush = FindBrushSafe("TextHintBrush", "#8994AA");

            // Uses the same sizing rules as the SIM dialog, but the window is slightly wider and
            // has a 320-pixel minimum height to fit the warning and the two checkboxes.
            var window = new Window
            {
                Title = title,
                Width = 460,
                SizeToContent = SizeToContent.Height,
                MinHeight = 320,
                MaxHeight = SystemParameters.WorkArea.Height * 0.85,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Background = backgroundBrush
            };

            var mainWindow = Application.Current?.MainWindow;
            if (mainWindow is not null && mainWindow != window)
            {
                window.Owner = mainWindow;
            }

            var panel = new StackPanel { Margin = new Thickness(24, 24, 24, 32) };

            var messageText = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = textPrimaryBrush,
                Margin = new Thickness(0, 0, 0, 8)
            };
            panel.Children.Add(messageText);

            var warningText = new TextBlock
            {
                Text = "A exclusão é permanente e não poderá ser desfeita.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = errorBrush,
                Margin = new Thickness(0, 0, 0, 16)
            };
            panel.Children.Add(warningText);

            // These two checkboxes behave like a radio pair: the Checked handlers below clear the
            // other box, so at most one is checked at a time, while both may be unchecked.
            var chkContactsOnly = new System.Windows.Controls.CheckBox
            {
                Content = "Excluir todos os contatos da lista",
                FontSize = 13,
                Foreground = textPrimaryBrush,
                Margin = new Thickness(0, 0, 0, 8)
            };
            if (checkBoxStyle is not null)
            {
                chkContactsOnly.Style = checkBoxStyle;
            }
            panel.Children.Add(chkContactsOnly);

            // The broader option, which also removes the list itself, is drawn with the error
            // brush.
            var chkAll = new System.Windows.Controls.CheckBox
            {
                Content = "Excluir contatos e lista",
                FontSize = 13,
                Foreground = errorBrush,
                Margin = new Thickness(0, 0, 0, 16)
            };
            if (checkBoxStyle is not null)
            {
                chkAll.Style = checkBoxStyle;
            }
            panel.Children.Add(chkAll);

            // This handler is registered before the state-update handlers, so when one box is
            // checked the other is cleared first. That clearing raises the other box's Unchecked
            // event, which recalculates the confirm button too.
            chkContactsOnly.Checked += (s, e) =>
            {
                if (chkAll.IsChecked == true) chkAll.IsChecked = false;
            };

            chkAll.Checked += (s, e) =>
            {
                if (chkContactsOnly.IsChecked == true) chkContactsOnly.IsChecked = false;
            };

            var inputLabel = new TextBlock
            {
                Text = "Digite SIM para confirmar:",
                FontSize = 12,
                Foreground = textPrimaryBrush,
                Margin = new Thickness(0, 0, 0, 6)
            };
            panel.Children.Add(inputLabel);

            var simTextBox = new TextBox
            {
                Style = modernTextBoxStyle ?? new Style(typeof(TextBox)),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = accentBrush,
                MaxLength = 3,
                CharacterCasing = CharacterCasing.Upper,
                Margin = new Thickness(0, 0, 0, 20),
                TextAlignment = TextAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(simTextBox);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var cancelButton = new Button
            {
                Content = "Cancelar",
                Padding = new Thickness(18, 8, 18, 8),
                Margin = new Thickness(0, 0, 12, 0)
            };
            if (ghostButtonStyle is not null)
            {
                cancelButton.Style = ghostButtonStyle;
            }
            cancelButton.Click += (s, e) => { window.DialogResult = false; window.Close(); };
            buttonPanel.Children.Add(cancelButton);

            // The button starts disabled and only UpdateConfirmButtonState enables it, so it
            // cannot be clicked until both conditions hold.
            var confirmButton = new Button
            {
                Content = "Confirmar",
                Padding = new Thickness(18, 8, 18, 8),
                IsEnabled = false
            };
            if (primaryButtonStyle is not null)
            {
                confirmButton.Style = primaryButtonStyle;
            }

            // Recomputes the confirm button from both inputs: it is enabled only when the trimmed
            // text equals SIM, ignoring case, and one of the two options is checked. For example,
            // SIM with no box checked keeps it disabled; checking Excluir contatos e lista then
            // enables it.
            void UpdateConfirmButtonState()
            {
                var inputValid = string.Equals(simTextBox.Text.Trim(), "SIM", StringComparison.OrdinalIgnoreCase);
                var optionSelected = chkContactsOnly.IsChecked == true || chkAll.IsChecked == true;
                confirmButton.IsEnabled = inputValid && optionSelected;
            }

            // Every change to either input re-runs the check, unchecking included, so removing the
            // option or editing the text disables the button again.
            simTextBox.TextChanged += (s, e) => UpdateConfirmButtonState();

            chkContactsOnly.Checked += (s, e) => UpdateConfirmButtonState();
            chkContactsOnly.Unchecked += (s, e) => UpdateConfirmButtonState();
            chkAll.Checked += (s, e) => UpdateConfirmButtonState();
            chkAll.Unchecked += (s, e) => UpdateConfirmButtonState();

            // Turns the checked box into the result and stores it in Tag, because DialogResult can
            // only carry true or false. The delete-both option is tested first, and the Cancel
            // branch covers the case where neither box is checked.
            confirmButton.Click += (s, e) =>
            {
                if (chkAll.IsChecked == true)
                {
                    window.Tag = ListDeleteOptionResult.DeleteContactsAndList;
                }
                else if (chkContactsOnly.IsChecked == true)
                {
                    window.Tag = ListDeleteOptionResult.DeleteContactsOnly;
                }
                else
                {
                    window.Tag = ListDeleteOptionResult.Cancel;
                }

                // DialogResult true marks the Tag as a real choice; the Tag is read back after
                // ShowDialog returns.
                window.DialogResult = true;
                window.Close();
            };
            buttonPanel.Children.Add(confirmButton);

            panel.Children.Add(buttonPanel);

            var grid = new Grid();
            grid.Children.Add(panel);

            var screenCodeText = new TextBox
            {
                Text = screenCode,
                IsReadOnly = true,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10,
                Foreground = textHintBrush,
                CaretBrush = textHintBrush,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Padding = new Thickness(2, 1, 2, 1),
                Margin = new Thickness(0, 0, 8, 6),
                MinWidth = 0,
                Cursor = System.Windows.Input.Cursors.IBeam,
                Focusable = true,
                ToolTip = screenCode
            };
            Panel.SetZIndex(screenCodeText, 100);
            System.Windows.Automation.AutomationProperties.SetName(screenCodeText, "Código da tela");
            grid.Children.Add(screenCodeText);

            window.Content = grid;

            var result = window.ShowDialog();

            // An option is returned only when the dialog ended through Confirmar and the Tag holds
            // one. Closing the window or clicking Cancelar leaves the result not true, which gives
            // Cancel.
            if (result == true && window.Tag is ListDeleteOptionResult option)
            {
                return option;
            }

            return ListDeleteOptionResult.Cancel;
        }
        catch (Exception ex)
        {
            // An exception anywhere in building or showing the dialog is logged and returns
            // Cancel, the same answer as a user refusal.
            Log.Error(ex, "Falha ao exibir diálogo de exclusão de lista com opções");
            return ListDeleteOptionResult.Cancel;
        }
    }

    public void ShowMessage(string title, string message)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Prompts about the Node.js prerequisite and returns Recheck, Install or Cancel. The install
    /// button appears only when isInstallerAvailable is true, and the screen code here is a fixed
    /// literal rather than a parameter.
    /// </summary>
    public NodePrerequisiteResult ShowNodePrerequisiteDialog(string title, string message, bool isInstallerAvailable)
    {
        try
        {
            var backgroundBrush = FindBrushSafe("BackgroundBrush", "#1E222D");
            var textPrimaryBrush = FindBrushSafe("TextPrimaryBrush", "#F4F7FB");
            var ghostButtonStyle = FindStyleSafe("GhostButton");
            var primaryButtonStyle = FindStyleSafe("PrimaryButton");

            // Unlike the SIM dialogs, this window has a fixed size of 450 by 280 instead of
            // following its content.
            var window = new Window
            {
                Title = title,
                Width = 450,
                Height = 280,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Background = backgroundBrush
            };

            var mainWindow = Application.Current?.MainWindow;
            if (mainWindow is not null && mainWindow != window)
            {
                window.Owner = mainWindow;
            }

            var panel = new StackPanel { Margin = new Thickness(24) };

            var messageText = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = textPrimaryBrush,
                Margin = new Thickness(0, 0, 0, 24)
            };
            panel.Children.Add(messageText);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var recheckButton = new Button
            {
                Content = "Verificar novamente",
                Padding = new Thickness(18, 8, 18, 8),
                Margin = new Thickness(0, 0, 12, 0)
            };
            if (ghostButtonStyle is not null)
            {
                recheckButton.Style = ghostButtonStyle;
            }
            // Recheck is stored in Tag even though DialogResult is false. The Tag is read before
            // DialogResult after the dialog closes, so Recheck still reaches the caller.
            recheckButton.Click += (s, e) =>
            {
                window.Tag = NodePrerequisiteResult.Recheck;
                window.DialogResult = false;
                window.Close();
            };
            buttonPanel.Children.Add(recheckButton);

            var cancelButton = new Button
            {
                Content = "Cancelar",
                Padding = new Thickness(18, 8, 18, 8),
                Margin = new Thickness(0, 0, 12, 0)
            };
            if (ghostButtonStyle is not null)
            {
                cancelButton.Style = ghostButtonStyle;
            }
            // Cancelar leaves Tag unset, so the result falls through to DialogResult false and
            // becomes Cancel.
            cancelButton.Click += (s, e) =>
            {
                window.DialogResult = false;
                window.Close();
            };
            buttonPanel.Children.Add(cancelButton);

            // Without an installer, only the recheck and cancel buttons exist; nothing then sets
            // Install or a true DialogResult, so the dialog cannot return Install.
            if (isInstallerAvailable)
            {
                var installButton = new Button
                {
                    Content = "Instalar Node.js",
                    Padding = new Thickness(18, 8, 18, 8)
                };
                if (primaryButtonStyle is not null)
                {
                    installButton.Style = primaryButtonStyle;
                }
                installButton.Click += (s, e) =>
                {
                    window.Tag = NodePrerequisiteResult.Install;
                    window.DialogResult = true;
                    window.Close();
                };
                buttonPanel.Children.Add(installButton);
            }

            panel.Children.Add(buttonPanel);

            // Two auto-height rows stack the content panel above the screen-code box instead of
            // overlaying it as the SIM dialogs do.
            var panelGrid = new Grid();
            panelGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panelGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(panel, 0);
            panelGrid.Children.Add(panel);

            // This code box uses the primary text brush and has no caret brush, tooltip or
            // automation name, unlike the screen-code boxes of the SIM dialogs.
            var screenCodeText = new TextBox
            {
                Text = "SCR3A",
                IsReadOnly = true,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10,
                Foreground = textPrimaryBrush,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(2, 1, 2, 1),
                MinWidth = 0,
                Cursor = System.Windows.Input.Cursors.IBeam,
                Focusable = true
            };
            Grid.SetRow(screenCodeText, 1);
            panelGrid.Children.Add(screenCodeText);

            window.Content = panelGrid;

            var result = window.ShowDialog();

            // Tag takes precedence over DialogResult: Recheck and Install come from the Tag. With
            // no Tag, a true result maps to Install and anything else, such as closing the window,
            // maps to Cancel.
            if (window.Tag is NodePrerequisiteResult tag)
            {
                return tag;
            }

            return result == true ? NodePrerequisiteResult.Install : NodePrerequisiteResult.Cancel;
        }
        catch (Exception ex)
        {
            // Errors while building or showing the prompt are logged and reported as Cancel.
            Log.Error(ex, "Falha ao exibir diálogo de pré-requisito");
            return NodePrerequisiteResult.Cancel;
        }
    }

    /// <summary>
    /// Shows a blocking notice that the detected operating system does not meet the minimum,
    /// listing the values carried by result. It returns nothing and offers only a close button.
    /// Errors are logged and swallowed, so the caller continues either way.
    /// </summary>
    public void ShowOsIncompatibilityDialog(OperatingSystemCompatibilityResult result)
    {
        try
        {
            var backgroundBrush = FindBrushSafe("BackgroundBrush", "#1E222D");
            var textPrimaryBrush = FindBrushSafe("TextPrimaryBrush", "#F4F7FB");
            var surfaceBrush = FindBrushSafe("SurfaceBrush", "#282E3D");
            var errorBrush = FindBrushSafe("ErrorBrush", "#F87171");
            var primaryButtonStyle = FindStyleSafe("PrimaryButton");

            var window = new Window
            {
                Title = "Sistema Operacional Incompatível",
                Width = 520,
                Height = 380,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Background = backgroundBrush
            };

            var mainWindow = Application.Current?.MainWindow;
            if (mainWindow is not null && mainWindow != window)
            {
                window.Owner = mainWindow;
            }

            var panel = new StackPanel { Margin = new Thickness(24) };

            var titleText = new TextBlock
            {
                Text = "Sistema Operacional Incompatível",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = errorBrush,
                Margin = new Thickness(0, 0, 0, 16)
            };
            panel.Children.Add(titleText);

            var subtitle = new TextBlock
            {
                Text = "O sistema operacional detectado não atende aos requisitos mínimos para execução do Bellalio.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = textPrimaryBrush,
                Margin = new Thickness(0, 0, 0, 20)
            };
            panel.Children.Add(subtitle);

            var infoPanel = new StackPanel
            {
                Background = surfaceBrush,
                Margin = new Thickness(0, 0, 0, 20)
            };
            // Each detail line reads one property of result; the first and last lines get extra
            // top and bottom margin to pad the surface-colored box. IsServer chooses between the
            // Servidor and Desktop labels.
            infoPanel.Children.Add(new TextBlock { Text = $"Sistema detectado: {result.DetectedName}", FontSize = 12, Foreground = textPrimaryBrush, Margin = new Thickness(12, 10, 12, 4) });
            infoPanel.Children.Add(new TextBlock { Text = $"Versão: {result.DetectedVersion} (Build {result.DetectedBuild})", FontSize = 12, Foreground = textPrimaryBrush, Margin = new Thickness(12, 0, 12, 4) });
            infoPanel.Children.Add(new TextBlock { Text = $"Tipo: {(result.IsServer ? "Servidor" : "Desktop")}", FontSize = 12, Foreground = textPrimaryBrush, Margin = new Thickness(12, 0, 12, 4) });
            infoPanel.Children.Add(new TextBlock { Text = $"Mínimo exigido: {result.MinimumSupportedVersion}", FontSize = 12, Foreground = textPrimaryBrush, Margin = new Thickness(12, 0, 12, 10) });
            panel.Children.Add(infoPanel);

            var buttonPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var closeButton = new Button
            {
                Content = "Fechar",
                Padding = new Thickness(24, 8, 24, 8)
            };
            if (primaryButtonStyle is not null)
            {
                closeButton.Style = primaryButtonStyle;
            }
            // Closes without setting DialogResult, since this dialog reports nothing back.
            closeButton.Click += (s, e) => window.Close();
            buttonPanel.Children.Add(closeButton);

            panel.Children.Add(buttonPanel);

            var panelGrid = new Grid();
            panelGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panelGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(panel, 0);
            panelGrid.Children.Add(panel);

            var screenCodeText = new TextBox
            {
                Text = "SCRU",
                IsReadOnly = true,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10,
                Foreground = textPrimaryBrush,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(2, 1, 2, 1),
                MinWidth = 0,
                Cursor = System.Windows.Input.Cursors.IBeam,
                Focusable = true
            };
            Grid.SetRow(screenCodeText, 1);
            panelGrid.Children.Add(screenCodeText);

            window.Content = panelGrid;

            // Blocks until the window closes; the return value is not used because there is no
            // choice to report.
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Falha ao exibir diálogo de incompatibilidade do sistema operacional");
        }
    }

    /// <summary>
    /// Resolves a brush from the application resources and falls back to one parsed from
    /// fallbackHex. FindResource throws when the key is missing, and that case is logged as a
    /// warning. A missing Application or a resource of another type also falls back, but without
    /// logging.
    /// </summary>
    private static Brush FindBrushSafe(string resourceName, string fallbackHex)
    {
        try
        {
            if (Application.Current?.FindResource(resourceName) is Brush brush)
            {
                return brush;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Recurso de brush '{ResourceName}' não encontrado; usando fallback", resourceName);
        }

        // BrushConverter parses the hex string into a solid brush. Every caller passes a fixed
        // literal, so the null-forgiving cast relies on those literals being valid color strings.
        return (Brush)new BrushConverter().ConvertFromString(fallbackHex)!;
    }

    /// <summary>
    /// Returns the named style, or null when the key is missing (logged), when there is no running
    /// Application, or when the resource is not a Style. Callers then keep the control's default
    /// style.
    /// </summary>
    private static Style? FindStyleSafe(string resourceName)
    {
        try
        {
            return Application.Current?.FindResource(resourceName) as Style;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Recurso de estilo '{ResourceName}' não encontrado", resourceName);
            return null;
        }
    }
}
