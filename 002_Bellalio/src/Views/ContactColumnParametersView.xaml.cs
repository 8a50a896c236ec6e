using System.Windows.Controls;
using System.Windows.Input;

namespace Bellalio.Views;

public partial class ContactColumnParametersView : UserControl
{
    public ContactColumnParametersView()
    {
        InitializeComponent();
        // PreviewKeyDown on the control sees Enter from any child field before that field handles
        // it.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// Enter move o foco para o próximo campo, como num painel de formulário.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        var request = new TraversalRequest(FocusNavigationDirection.Next);
        if (Keyboard.FocusedElement is System.Windows.UIElement focused)
        {
            focused.MoveFocus(request);
        }
        // Enter is consumed even when nothing is focused, so the fields never receive it.
        e.Handled = true;
    }
}
