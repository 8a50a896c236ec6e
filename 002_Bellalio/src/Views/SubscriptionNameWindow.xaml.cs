/*
 * Dialog that asks for a subscription name and, when more than one subscription is given, a choice
 * among them. Every path that writes the name box (typed keys, pasted text, list selection and the
 * initial value) goes through NormalizeName. The _isNormalizingText flag stops TextChanged from
 * reprocessing text the code sets itself. Callers read SubscriptionName and SelectedSubscriptionId
 * after the dialog returns true.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bellalio.Models;

namespace Bellalio.Views;

public partial class SubscriptionNameWindow : Window
{
    /// <summary>
    /// True only when more than one subscription was supplied; the list is then shown and a
    /// selection is required to confirm.
    /// </summary>
    private readonly bool _showSubscriptionList;
    private bool _isNormalizingText;

    public SubscriptionNameWindow(IReadOnlyList<SubscriptionData>? subscriptions = null, int? initialSubscriptionId = null, string? initialName = null)
    {
        InitializeComponent();
        _showSubscriptionList = subscriptions != null && subscriptions.Count > 1;

        if (_showSubscriptionList)
        {
            SubscriptionsList.ItemsSource = subscriptions;
            SubscriptionsList.Visibility = Visibility.Visible;
            if (initialSubscriptionId.HasValue)
            {
                var subscriptionToSelect = subscriptions!.FirstOrDefault(s => s.AssinaturaId == initialSubscriptionId.Value);
                if (subscriptionToSelect != null)
                    SubscriptionsList.SelectedItem = subscriptionToSelect;
            }

            // Auto-preenche o nome quando a seleção da lista muda
            SubscriptionsList.SelectionChanged += (_, _) =>
            {
                if (SubscriptionsList.SelectedItem is SubscriptionData selected)
                    SetNameText(selected.Nome ?? string.Empty);
            };

            // Ao abrir: preenche o texto com o nome da assinatura inicial ou o primeiro item
            var firstSelected = SubscriptionsList.SelectedItem as SubscriptionData;
            // The handler above was attached after the initial selection, so it did not fire for
            // it; the text is set here instead, preferring the selected item's name, then
            // initialName.
            SetNameText(firstSelected?.Nome ?? initialName ?? string.Empty);
        }
        else
        {
            SubscriptionsList.Visibility = Visibility.Collapsed;
            if (subscriptions != null && subscriptions.Count == 1)
            {
                // A single subscription is chosen implicitly; with null or an empty list,
                // SelectedSubscriptionId stays null.
                SelectedSubscriptionId = subscriptions[0].AssinaturaId;
            }
            SetNameText(initialName ?? string.Empty);
        }
    }

    public string SubscriptionName { get; private set; } = string.Empty;
    public int? SelectedSubscriptionId { get; private set; }

    private void SetNameText(string value)
    {
        _isNormalizingText = true;
        NameTextBox.Text = NormalizeName(value);
        NameTextBox.CaretIndex = NameTextBox.Text.Length;
        _isNormalizingText = false;
    }

    private static string NormalizeName(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var sb = new StringBuilder(value.Length);
        // Normaliza para MAIÚSCULAS e mantém somente letras (Unicode), dígitos, espaço e hífen
        foreach (var ch in value.ToUpperInvariant())
        {
            if (IsAllowedChar(ch))
                sb.Append(ch);
        }

        // Example: "ação-1 b!" yields "AÇÃO-1 B": letters are uppercased, the hyphen, digit and
        // space are kept, and the exclamation mark is dropped.
        return sb.ToString();
    }

    private static bool IsAllowedChar(char ch)
    {
        if (ch == ' ' || ch == '-')
            return true;

        // A-Z, 0-9 e letras Unicode maiúsculas, minúsculas ou sem caixa
        if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9'))
            return true;

        // Non-ASCII characters are judged by Unicode category, so accented and non-Latin letters
        // pass while punctuation, symbols and combining marks are dropped.
        var category = CharUnicodeInfo.GetUnicodeCategory(ch);
        return category == UnicodeCategory.UppercaseLetter ||
               category == UnicodeCategory.LowercaseLetter ||
               category == UnicodeCategory.OtherLetter;
    }

    private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isNormalizingText)
            return;

        var previousCaret = NameTextBox.CaretIndex;
        var sanitized = NormalizeName(NameTextBox.Text);
        // The text is rewritten only when normalization changed it, and the saved caret is clamped
        // to the new length.
        if (!string.Equals(NameTextBox.Text, sanitized, StringComparison.Ordinal))
        {
            _isNormalizingText = true;
            NameTextBox.Text = sanitized;
            NameTextBox.CaretIndex = Math.Min(previousCaret, sanitized.Length);
            _isNormalizingText = false;
        }
    }

    private void NameTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text))
            return;

        // Input that normalizes to nothing, such as "!", is blocked; allowed lowercase keys pass
        // here and are uppercased by TextChanged.
        e.Handled = NormalizeName(e.Text).Length == 0;
    }

    private void NameTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.SourceDataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText, true))
        {
            e.CancelCommand();
            return;
        }

        if (e.SourceDataObject.GetData(System.Windows.DataFormats.UnicodeText) is not string pasted || string.IsNullOrEmpty(pasted))
        {
            e.CancelCommand();
            return;
        }

        var sanitizedPaste = NormalizeName(pasted);
        if (string.IsNullOrEmpty(sanitizedPaste))
        {
            e.CancelCommand();
            return;
        }

        // The default paste is always cancelled; the cleaned text is inserted at the caret without
        // replacing any selection, and SetNameText then moves the caret to the end.
        e.CancelCommand();
        var caretIndex = NameTextBox.CaretIndex;
        var currentText = NameTextBox.Text ?? string.Empty;
        var newText = currentText.Insert(Math.Min(caretIndex, currentText.Length), sanitizedPaste);
        SetNameText(newText);
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (_showSubscriptionList)
        {
            if (SubscriptionsList.SelectedItem is not SubscriptionData selected)
            {
                System.Windows.MessageBox.Show("Selecione uma assinatura.", "Atenção", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            SelectedSubscriptionId = selected.AssinaturaId;
        }

        // The name is normalized again and trimmed; an empty name is still accepted.
        SubscriptionName = NormalizeName(NameTextBox.Text).Trim();
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
