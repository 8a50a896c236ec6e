/*
 * Keeps the sending-parameter text boxes to digits, and the time boxes to digits and colons up to
 * five characters, for both typing and paste. Escape anywhere in the view runs the view model's
 * cancel command.
 */
using Bellalio.ViewModels;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Bellalio.Views;

public partial class SendingParametersView : System.Windows.Controls.UserControl
{
    public SendingParametersView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is SendingParametersViewModel vm)
            {
                vm.CancelCommand.Execute(null);
            }

            // Escape is marked handled even without a view model, so it travels no further through
            // the tunnelling and bubbling key events.
            e.Handled = true;
        }
    }

    private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // One non-digit rejects the whole input, e.g. "1a". char.IsDigit also accepts Unicode
        // decimal digits from other scripts.
        e.Handled = e.Text.Any(character => !char.IsDigit(character));
    }

    private void NumericTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            var pastedText = (string)e.DataObject.GetData(typeof(string))!;
            if (pastedText.Any(character => !char.IsDigit(character)))
            {
                e.CancelCommand();
            }
        }
        else
        {
            // Pastes that carry no text are cancelled.
            e.CancelCommand();
        }
    }

    private void TimeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox textBox)
        {
            e.Handled = true;
            return;
        }

        // Only characters and length are checked, not the hour or minute values, so "99:99" is
        // accepted.
        if (e.Text.Any(character => !char.IsDigit(character) && character != ':'))
        {
            e.Handled = true;
            return;
        }

        // The limit counts the text as it would be with the input replacing the selection, capped at
        // 5 characters as in "08:30".
        var proposedText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, e.Text);
        if (proposedText.Length > 5)
        {
            e.Handled = true;
        }
    }

    private void TimeTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(typeof(string)))
        {
            e.CancelCommand();
            return;
        }

        var pastedText = (string)e.DataObject.GetData(typeof(string))!;
        // The paste is judged on its own text only, without the box's current content.
        if (string.IsNullOrEmpty(pastedText)
            || pastedText.Length > 5
            || pastedText.Any(c => !char.IsDigit(c) && c != ':'))
        {
            e.CancelCommand();
        }
    }
}
