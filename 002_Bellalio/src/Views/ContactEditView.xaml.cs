/*
 * Code-behind for a contact edit form that handles keyboard navigation and filters two text
 * fields. Enter and Tab move focus through the form, and on the save button they run the view
 * model's save command instead. The phone field takes only digits. Typing and pasting both lead to
 * one TextChanged handler that strips non-digits, keeps at most nine and applies the mask. A flag
 * stops that handler from reacting to its own write. The name field accepts only letters and
 * whitespace.
 */
namespace Bellalio.Views
{
    using System;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Controls;
    using Bellalio.ViewModels;

    /// <summary>
    /// Lógica de interacción para ContactEditView.xaml
    /// </summary>
    public partial class ContactEditView : UserControl
    {
        /// <summary>
        /// Set while the mask handler writes Text, so the TextChanged event raised by that write is
        /// ignored instead of reformatting again.
        /// </summary>
        private bool _isApplyingPhoneMask = false;

        public ContactEditView()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
            this.PreviewKeyDown += OnPreviewKeyDown;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Puts the caret in the name field when the view is first shown.
            this.NameField?.Focus();
        }

        private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Both keys move to the next element in tab order, and marking the event handled
            // suppresses the default Enter or Tab behaviour.
            if (e.Key is Key.Enter or Key.Tab)
            {
                var current = Keyboard.FocusedElement as UIElement;
                if (current != null)
                {
                    // Enter or Tab on the save button runs the save instead of moving focus; if
                    // the command cannot run, focus stays where it is.
                    if (current == SaveButton)
                    {
                        // If the data context is not this view model, the save button falls
                        // through to the plain focus move below.
                        if (this.DataContext is ContactEditViewModel viewModel)
                        {
                            if (viewModel.SaveCommand.CanExecute(null))
                            {
                                await viewModel.SaveCommand.ExecuteAsync(null);
                            }
                            e.Handled = true;
                            return;
                        }
                    }

                    current.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    e.Handled = true;
                }
            }
        }

        private void PhoneField_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects the whole typed chunk unless every character is a digit; TextChanged still
            // strips anything that reaches the text another way.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
        }

        /// <summary>
        /// Replaces the default paste: the built-in command is always cancelled, and only the
        /// digits of the clipboard text are spliced over the current selection. Assigning Text then
        /// fires TextChanged, which truncates and masks the result.
        /// </summary>
        private void PhoneField_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            string pastedText = (string)e.DataObject.GetData(DataFormats.Text);
            e.CancelCommand();

            if (!(sender is TextBox textBox))
            {
                return;
            }

            var pastedDigits = new string((pastedText ?? string.Empty).Where(char.IsDigit).ToArray());
            if (pastedDigits.Length == 0)
            {
                return;
            }

            int selectionStart = textBox.SelectionStart;
            int selectionLength = textBox.SelectionLength;

            // Math.Min clamps both cut points to the text length. Example: text "1234" with the
            // caret at 2 and pasted "9a8" gives "12" + "98" + "34" = "129834", which TextChanged
            // turns into "1298-34".
            string prefix = textBox.Text.Substring(0, Math.Min(selectionStart, textBox.Text.Length));
            string suffix = textBox.Text.Substring(Math.Min(selectionStart + selectionLength, textBox.Text.Length));

            textBox.Text = prefix + pastedDigits + suffix;
        }

        private void PhoneField_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isApplyingPhoneMask || !(sender is TextBox textBox)) return;

            var digits = new string(textBox.Text.Where(char.IsDigit).ToArray());

            // Digits past the ninth are dropped, so ten digits keep only the first nine.
            if (digits.Length > 9) digits = digits.Substring(0, 9);

            string formatted = FormatPhone(digits);

            if (textBox.Text != formatted)
            {
                _isApplyingPhoneMask = true;
                try
                {
                    textBox.Text = formatted;
                    // The caret goes to the end because the mask may add or remove separators
                    // before it.
                    textBox.CaretIndex = formatted.Length;
                }
                finally
                {
                    _isApplyingPhoneMask = false;
                }
            }
        }

        /// <summary>
        /// Masks up to nine digits. Exactly nine become "1.2345-6789" from "123456789". Five to
        /// eight split after the fourth, so "123456" becomes "1234-56". Four or fewer pass through
        /// unchanged, and empty gives an empty string.
        /// </summary>
        private static string FormatPhone(string digits)
        {
            if (string.IsNullOrEmpty(digits)) return string.Empty;

            if (digits.Length == 9)
                return $"{digits.Substring(0, 1)}.{digits.Substring(1, 4)}-{digits.Substring(5, 4)}";

            if (digits.Length <= 4) return digits;

            return digits.Substring(0, 4) + "-" + digits.Substring(4);
        }

        // Nombre: solo letras y espacios
        private static readonly Regex NameRegex = new Regex(@"^[A-Za-zÀ-ÖØ-öø-ÿ\s]+$");

        private void NameField_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text passes only when every character is a letter in the listed ranges or
            // whitespace.
            e.Handled = !NameRegex.IsMatch(e.Text);
        }

        private void NameField_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                var pasted = (string)e.DataObject.GetData(DataFormats.Text);
                // The paste is all or nothing: one disallowed character cancels it entirely, and
                // empty text also fails because the pattern needs at least one character.
                if (!NameRegex.IsMatch(pasted))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }
    }
}
