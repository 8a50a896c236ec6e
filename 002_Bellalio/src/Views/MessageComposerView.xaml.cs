using System.Windows;
using System.Windows.Controls;
using Bellalio.ViewModels;

namespace Bellalio.Views;

/// <summary>
/// Tela "Campanhas": mantém cursor e seleção da mensagem no view model, que insere negrito,
/// itálico, emojis e variáveis nessa posição.
/// </summary>
public partial class MessageComposerView : UserControl
{
    public MessageComposerView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MessageComposerViewModel vm)
            await vm.LoadCampaignsCommand.ExecuteAsync(null);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is MessageComposerViewModel vm)
        {
            // The caret is placed after the binding has pushed the new text into the box.
            vm.SetPendingCaret = index => Dispatcher.BeginInvoke(() =>
            {
                MessageTextBox.Focus();
                MessageTextBox.CaretIndex = Math.Min(index, MessageTextBox.Text.Length);
            });
        }
    }

    private void MessageTextBox_SelectionChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MessageComposerViewModel vm) return;
        vm.CursorPosition = MessageTextBox.CaretIndex;
        vm.SelectionStart = MessageTextBox.SelectionStart;
        vm.SelectionLength = MessageTextBox.SelectionLength;
    }
}
