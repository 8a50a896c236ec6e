/*
 * Keeps the destination phone box to digits in a mask. Typed text containing a non-digit is
 * rejected. Pasted text is reduced to its digits and spliced over the selection. Every text change
 * strips the text to digits, keeps at most nine and reapplies FormatPhone. A flag ignores the
 * TextChanged caused by the handler's own write.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Bellalio.Views;

/// <summary>
/// Preview da mensagem com a máscara do celular no campo
/// "Telefone de destino": até 9 dígitos, exibidos como "9.XXXX-XXXX"
/// quando completos. A máscara é reaplicada conforme o operador digita.
/// </summary>
public partial class CampaignPreviewView : UserControl
{
    /// <summary>
    /// True only while TextChanged writes the formatted text, so the nested TextChanged returns at
    /// once.
    /// </summary>
    private bool _isApplyingPhoneMask;

    public CampaignPreviewView()
    {
        InitializeComponent();
    }

    private void DestinationPhone_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Setting Handled blocks the input, so a whole composition containing any non-digit is
        // dropped.
        e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
    }

    private void DestinationPhone_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        var pasted = (string?)e.DataObject.GetData(DataFormats.Text) ?? string.Empty;
        // The default paste is always cancelled and replaced by a manual splice of digits only.
        // For example, "(11) 98765" inserts "1198765".
        e.CancelCommand();

        if (sender is not TextBox textBox)
        {
            return;
        }

        var digits = new string(pasted.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return;
        }

        var selectionStart = textBox.SelectionStart;
        var selectionLength = textBox.SelectionLength;
        // Both cut points are clamped to the text length.
        var prefix = textBox.Text.Substring(0, Math.Min(selectionStart, textBox.Text.Length));
        var suffix = textBox.Text.Substring(Math.Min(selectionStart + selectionLength, textBox.Text.Length));
        // Assigning Text raises TextChanged, which truncates the result to nine digits and masks
        // it.
        textBox.Text = prefix + digits + suffix;
    }

    private void DestinationPhone_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isApplyingPhoneMask || sender is not TextBox textBox)
        {
            return;
        }

        var digits = new string(textBox.Text.Where(char.IsDigit).ToArray());
        if (digits.Length > 9)
        {
            digits = digits.Substring(0, 9);
        }

        var formatted = FormatPhone(digits);

        // An already formatted text is left alone. This also ends the cycle after the masked
        // assignment.
        if (textBox.Text == formatted)
        {
            return;
        }

        _isApplyingPhoneMask = true;
        try
        {
            textBox.Text = formatted;
            // The caret goes to the end because inserted separators shift positions.
            textBox.CaretIndex = formatted.Length;
        }
        finally
        {
            _isApplyingPhoneMask = false;
        }
    }

    /// <summary>
    /// Examples: "912345678" becomes "9.1234-5678", "123456" becomes "1234-56", and four or fewer
    /// digits are returned unchanged.
    /// </summary>
    private static string FormatPhone(string digits)
    {
        if (string.IsNullOrEmpty(digits))
        {
            return string.Empty;
        }

        if (digits.Length == 9)
        {
            return $"{digits.Substring(0, 1)}.{digits.Substring(1, 4)}-{digits.Substring(5, 4)}";
        }

        if (digits.Length <= 4)
        {
            return digits;
        }

        return digits.Substring(0, 4) + "-" + digits.Substring(4);
    }

    private void DestinationPhone_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter is consumed and moves focus to the next control.
            e.Handled = true;
            var request = new TraversalRequest(FocusNavigationDirection.Next);
            var focusedElement = Keyboard.FocusedElement as UIElement;
            focusedElement?.MoveFocus(request);
        }
    }
}
