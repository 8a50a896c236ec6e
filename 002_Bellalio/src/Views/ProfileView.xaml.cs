/*
 * Makes the e-mail, DDD and phone fields read-only in practice. While the view is loaded, a
 * preview CanExecute handler on each field refuses clipboard, select-all and undo/redo commands.
 * The key-down and left-click preview handlers mark every event handled, so no typing or click
 * reaches the fields.
 */
using System.Windows;
using System.Windows.Input;

namespace Bellalio.Views;

public partial class ProfileView : System.Windows.Controls.UserControl
{
    public ProfileView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        CommandManager.AddPreviewCanExecuteHandler(EmailField, OnBlockedFieldCanExecute);
        CommandManager.AddPreviewCanExecuteHandler(DddField, OnBlockedFieldCanExecute);
        CommandManager.AddPreviewCanExecuteHandler(FoneField, OnBlockedFieldCanExecute);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Removing the handlers on Unloaded keeps a view that is loaded again from registering
        // them twice.
        CommandManager.RemovePreviewCanExecuteHandler(EmailField, OnBlockedFieldCanExecute);
        CommandManager.RemovePreviewCanExecuteHandler(DddField, OnBlockedFieldCanExecute);
        CommandManager.RemovePreviewCanExecuteHandler(FoneField, OnBlockedFieldCanExecute);
    }

    private void OnBlockedFieldCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        if (e.Command == ApplicationCommands.Copy
            || e.Command == ApplicationCommands.Cut
            || e.Command == ApplicationCommands.Paste
            || e.Command == ApplicationCommands.SelectAll
            || e.Command == ApplicationCommands.Undo
            || e.Command == ApplicationCommands.Redo)
        {
            // Setting Handled stops the query before the text box's own command bindings answer,
            // so these commands stay disabled from both shortcuts and menus.
            e.CanExecute = false;
            e.Handled = true;
        }
    }

    private void BlockedField_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        e.Handled = true;
    }

    private void BlockedField_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }
}
