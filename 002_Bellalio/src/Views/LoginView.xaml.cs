/*
 * Runs the login screen's code-behind: it connects the view model, password boxes, masked input
 * fields, keyboard navigation, window chrome and a legal-document dialog. OnLoaded resolves the
 * view model from the DataContext and subscribes to its events and to every PasswordBox, and
 * OnUnloaded removes those subscriptions. PasswordBox.Password is pushed into the view model on
 * each change and copied back when a visibility flag turns off. Text fields are filtered to digits
 * or stripped of spaces, then reformatted in place. One shared flag, _isApplyingCodeMask, stops
 * those rewrites from re-entering their own TextChanged handlers.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bellalio.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Bellalio.Views;

public partial class LoginView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Set in OnLoaded and cleared in OnUnloaded, so a null here means the control is unloaded or
    /// its DataContext held no usable view model; every handler checks it before writing.
    /// </summary>
    private LoginViewModel? _vm;
    /// <summary>
    /// Resolved only once (??=) and kept across unloads; it stays null when App.Services is null or
    /// has no registration, and the legal-document buttons then show a fallback text.
    /// </summary>
    private Bellalio.Services.ILegalDocumentService? _legalDocumentService;
    /// <summary>
    /// Kept only so OnUnloaded can remove the StateChanged handler from the same window it was
    /// added to.
    /// </summary>
    private System.Windows.Window? _hostWindow;
    /// <summary>
    /// Shared re-entrancy guard for every handler here that rewrites a TextBox's Text. Setting Text
    /// raises TextChanged again, and the flag makes that nested call return at once.
    /// </summary>
    private bool _isApplyingCodeMask;

    public LoginView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Loaded can fire more than once when the control is re-added to a visual tree, so the
    /// subscriptions here are balanced by OnUnloaded to avoid stacking duplicate handlers.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A parent MainViewModel is swapped for its LoginViewModel so the XAML bindings resolve
        // against the login model. After the first load the DataContext is already a
        // LoginViewModel, so later loads take the else branch.
        if (DataContext is MainViewModel mainVm)
        {
            _vm = mainVm.LoginViewModel;
            DataContext = _vm;
        }
        else
        {
            _vm = DataContext as LoginViewModel;
        }

        // The PasswordBox handlers are attached only when a view model exists, since they have
        // nowhere to write otherwise.
        if (_vm is not null)
        {
            _vm.AuthenticationSucceeded += OnAuthenticationSucceeded;
            _vm.LoginCredentialsCleared += OnLoginCredentialsCleared;
            _vm.PropertyChanged += OnPropertyChanged;

            LoginPasswordBox.PasswordChanged += OnPasswordBoxChanged;
            RegisterPasswordBox.PasswordChanged += OnRegisterPasswordBoxChanged;
            RegisterConfirmPasswordBox.PasswordChanged += OnRegisterConfirmPasswordBoxChanged;
            ForgotNewPasswordBox.PasswordChanged += OnForgotNewPasswordChanged;
            ForgotConfirmPasswordBox.PasswordChanged += OnForgotConfirmPasswordChanged;
        }

        _legalDocumentService ??= App.Services?.GetService<Bellalio.Services.ILegalDocumentService>();

        // The host window is captured here and not in the constructor, because the control has no
        // parent window until it is loaded.
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow is not null)
        {
            _hostWindow.StateChanged += OnHostWindowStateChanged;
            // Syncs the maximize glyph and tooltip with the window's state at load time, since
            // StateChanged reports only later changes.
            UpdateMaximizeChrome();
        }

        // Focus is queued at Input priority so the request runs after the current loading pass,
        // when the email field can take keyboard focus.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Func<bool?>(() => LoginEmailField?.Focus()));
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_vm is not null)
        {
            _vm.AuthenticationSucceeded -= OnAuthenticationSucceeded;
            _vm.LoginCredentialsCleared -= OnLoginCredentialsCleared;
            _vm.PropertyChanged -= OnPropertyChanged;
            _vm = null;
        }

        // These removals run even when _vm was null at load; removing a handler that was never
        // added has no effect.
        LoginPasswordBox.PasswordChanged -= OnPasswordBoxChanged;
        RegisterPasswordBox.PasswordChanged -= OnRegisterPasswordBoxChanged;
        RegisterConfirmPasswordBox.PasswordChanged -= OnRegisterConfirmPasswordBoxChanged;
        ForgotNewPasswordBox.PasswordChanged -= OnForgotNewPasswordChanged;
        ForgotConfirmPasswordBox.PasswordChanged -= OnForgotConfirmPasswordChanged;

        if (_hostWindow is not null)
        {
            _hostWindow.StateChanged -= OnHostWindowStateChanged;
            _hostWindow = null;
        }
    }

    /// <summary>
    /// PasswordBox.Password cannot be data-bound, so each keystroke is copied into the view model
    /// by hand.
    /// </summary>
    private void OnPasswordBoxChanged(object sender, RoutedEventArgs e)
    {
        if (_vm is not null)
            _vm.LoginPassword = LoginPasswordBox.Password;
    }

    /// <summary>
    /// Spaces are stripped before the value reaches the view model. Setting Password inside the
    /// strip raises PasswordChanged again, but that pass finds no space and returns early.
    /// </summary>
    private void OnRegisterPasswordBoxChanged(object sender, RoutedEventArgs e)
    {
        if (RegisterPasswordBox is null)
            return;

        StripPasswordBoxSpaces(RegisterPasswordBox);

        if (_vm is not null)
            _vm.RegisterPassword = RegisterPasswordBox.Password;
    }

    private void OnRegisterConfirmPasswordBoxChanged(object sender, RoutedEventArgs e)
    {
        if (RegisterConfirmPasswordBox is null)
            return;

        StripPasswordBoxSpaces(RegisterConfirmPasswordBox);

        if (_vm is not null)
            _vm.RegisterConfirmPassword = RegisterConfirmPasswordBox.Password;
    }

    /// <summary>
    /// The IndexOf check makes a space-free value return without touching Password, which also ends
    /// the re-entry from the setter. Example: "ab c" becomes "abc".
    /// </summary>
    private static void StripPasswordBoxSpaces(System.Windows.Controls.PasswordBox passwordBox)
    {
        var value = passwordBox.Password;
        if (value.IndexOf(' ') < 0)
            return;

        passwordBox.Password = value.Replace(" ", string.Empty);
    }

    private void RegisterVisiblePasswordField_TextChanged(object sender, TextChangedEventArgs e)
    {
        StripSpacesInTextBox(sender as System.Windows.Controls.TextBox);
    }

    private void RegisterVisibleConfirmPasswordField_TextChanged(object sender, TextChangedEventArgs e)
    {
        StripSpacesInTextBox(sender as System.Windows.Controls.TextBox);
    }

    /// <summary>
    /// Used for the visible (plain-text) password fields, and it shares the mask guard so the Text
    /// assignment below does not call back into itself.
    /// </summary>
    private void StripSpacesInTextBox(System.Windows.Controls.TextBox? textBox)
    {
        if (_isApplyingCodeMask || textBox is null)
            return;

        var value = textBox.Text.Replace(" ", string.Empty);
        if (textBox.Text == value)
            return;

        _isApplyingCodeMask = true;
        try
        {
            // The caret is pulled back by the number of removed characters so it stays near where
            // the user typed. Example: text "ab c" with the caret at 4 becomes "abc" with the
            // caret at 3, and Math.Max keeps it from going below 0.
            var caret = textBox.CaretIndex;
            var removed = textBox.Text.Length - value.Length;
            textBox.Text = value;
            textBox.CaretIndex = Math.Max(0, caret - removed);
        }
        finally
        {
            _isApplyingCodeMask = false;
        }
    }

    private void OnForgotNewPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_vm is not null)
            _vm.ForgotNewPassword = ForgotNewPasswordBox.Password;
    }

    private void OnForgotConfirmPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_vm is not null)
            _vm.ForgotConfirmPassword = ForgotConfirmPasswordBox.Password;
    }

    /// <summary>
    /// Reacts only to the three visibility flags. When a flag turns false the masked PasswordBox
    /// shows again, and the view model's value is copied into it so it shows what was typed in the
    /// plain field.
    /// </summary>
    private void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_vm is null)
            return;

        if (e.PropertyName == nameof(LoginViewModel.IsPasswordVisible))
        {
            // The inequality check avoids setting Password when the values already match, because
            // the setter would raise PasswordChanged and write the same value back.
            if (!_vm.IsPasswordVisible && LoginPasswordBox.Password != _vm.LoginPassword)
                LoginPasswordBox.Password = _vm.LoginPassword;
        }
        else if (e.PropertyName == nameof(LoginViewModel.IsRegisterPasswordVisible))
        {
            if (!_vm.IsRegisterPasswordVisible)
            {
                if (RegisterPasswordBox.Password != _vm.RegisterPassword)
                    RegisterPasswordBox.Password = _vm.RegisterPassword;
                if (RegisterConfirmPasswordBox.Password != _vm.RegisterConfirmPassword)
                    RegisterConfirmPasswordBox.Password = _vm.RegisterConfirmPassword;
            }
        }
        else if (e.PropertyName == nameof(LoginViewModel.IsForgotPasswordVisible))
        {
            if (!_vm.IsForgotPasswordVisible)
            {
                if (ForgotNewPasswordBox.Password != _vm.ForgotNewPassword)
                    ForgotNewPasswordBox.Password = _vm.ForgotNewPassword;
                if (ForgotConfirmPasswordBox.Password != _vm.ForgotConfirmPassword)
                    ForgotConfirmPasswordBox.Password = _vm.ForgotConfirmPassword;
            }
        }
    }

    private void OnAuthenticationSucceeded(Bellalio.Models.AccountData account)
    {
    }

    /// <summary>
    /// Clear raises PasswordChanged, so the login and register password values in the view model
    /// are emptied through the handlers above. The forgot-password boxes are not cleared here.
    /// </summary>
    private void OnLoginCredentialsCleared()
    {
        LoginPasswordBox.Clear();
        RegisterPasswordBox.Clear();
        RegisterConfirmPasswordBox.Clear();

        // Deferred at Input priority for the same reason as in OnLoaded, so focus lands after the
        // clear has been processed.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Func<bool?>(() => LoginEmailField?.Focus()));
    }

    /// <summary>
    /// Enter moves focus to whichever login password field is currently shown, using
    /// IsPasswordVisible to choose between the plain TextBox and the PasswordBox. Setting Handled
    /// stops the key from also reaching default handling.
    /// </summary>
    private void LoginEmailField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (_vm?.IsPasswordVisible == true)
                LoginVisiblePasswordField?.Focus();
            else
                LoginPasswordBox?.Focus();
        }
    }

    /// <summary>
    /// Enter only moves focus to the login button here; a second Enter on the focused button is
    /// what triggers it.
    /// </summary>
    private void LoginPasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            LoginButton?.Focus();
        }
    }

    private void LoginPasswordVisibleField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            LoginButton?.Focus();
        }
    }

    private void EmailVerificationCode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            EmailValidateCodeButton?.Focus();
        }
    }

    private void WhatsAppVerificationCode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            FoneValidateCodeButton?.Focus();
        }
    }

    /// <summary>
    /// Rejects any typed text that contains a non-digit, so letters and separators never enter a
    /// code field by typing. The dots come only from the mask.
    /// </summary>
    private void CodeField_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = e.Text.Length == 0 || !e.Text.All(char.IsDigit);
    }

    /// <summary>
    /// The default paste is always cancelled, and a filtered version is inserted instead. Non-text
    /// clipboard data is dropped, and a null string falls back to empty.
    /// </summary>
    private void CodeField_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(typeof(string)))
        {
            e.CancelCommand();
            return;
        }

        var pasted = (string)e.DataObject.GetData(typeof(string))! ?? string.Empty;
        e.CancelCommand();

        if (sender is not System.Windows.Controls.TextBox textBox)
            return;

        // Only the digits of the pasted text are kept. Example: pasting "12-34" into an empty
        // field inserts "1234". Text with no digits leaves the field unchanged.
        var digits = new string(pasted.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
            return;

        var selectionStart = textBox.SelectionStart;
        var selectionLength = textBox.SelectionLength;
        // The pasted digits replace the current selection. Assigning Text raises TextChanged, so a
        // field with a mask handler reformats the result right after.
        var prefix = textBox.Text.Substring(0, selectionStart);
        var suffix = textBox.Text.Substring(selectionStart + selectionLength);

        textBox.Text = prefix + digits + suffix;
    }

    /// <summary>
    /// Email codes keep at most 4 digits in pairs, so "1234" shows as "12.34"; WhatsApp codes keep
    /// 6 in triples, so "123456" shows as "123.456".
    /// </summary>
    private void EmailVerificationCodeField_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyCodeMask(sender as System.Windows.Controls.TextBox, maxDigits: 4, groupSize: 2);
    }

    private void WhatsAppVerificationCodeField_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyCodeMask(sender as System.Windows.Controls.TextBox, maxDigits: 6, groupSize: 3);
    }

    /// <summary>
    /// Rebuilds the text from its digits on every change, so dots the user types or deletes are
    /// recomputed and extra digits beyond maxDigits are dropped. Example: typing a fifth digit into
    /// "12.34" yields "12345", which is cut back to "12.34".
    /// </summary>
    private void ApplyCodeMask(System.Windows.Controls.TextBox? textBox, int maxDigits, int groupSize)
    {
        if (_isApplyingCodeMask || textBox is null)
            return;

        var digits = new string(textBox.Text.Where(char.IsDigit).ToArray());
        if (digits.Length > maxDigits)
            digits = digits.Substring(0, maxDigits);

        var formatted = FormatCode(digits, groupSize);
        // Returning when the text already matches avoids a rewrite; the nested TextChanged from
        // the assignment below ends here or at the guard.
        if (textBox.Text == formatted)
            return;

        _isApplyingCodeMask = true;
        try
        {
            var caretIndex = textBox.CaretIndex;
            textBox.Text = formatted;
            // Math.Max(caretIndex, formatted.Length) is never below formatted.Length, so the Min
            // makes the result formatted.Length and the caret always lands at the end of the text.
            textBox.CaretIndex = Math.Min(formatted.Length, Math.Max(caretIndex, formatted.Length));
        }
        finally
        {
            _isApplyingCodeMask = false;
        }
    }

    /// <summary>
    /// Splits the digits into fixed-size groups from the left and joins them with dots, and the
    /// last group may be shorter. Example: "12345" with size 2 gives "12", "34", "5", so "12.34.5".
    /// An empty input, or a size of zero or less, returns the input unchanged.
    /// </summary>
    private static string FormatCode(string digits, int groupSize)
    {
        if (string.IsNullOrEmpty(digits) || groupSize <= 0)
            return digits;

        var groups = new System.Collections.Generic.List<string>();
        for (var i = 0; i < digits.Length; i += groupSize)
        {
            var length = Math.Min(groupSize, digits.Length - i);
            groups.Add(digits.Substring(i, length));
        }

        return string.Join('.', groups);
    }

    /// <summary>
    /// Enter goes to the code field once it is visible, meaning a code was already requested;
    /// otherwise focus goes to the send-code button.
    /// </summary>
    private void ValidationEmailField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (EmailVerificationCodeField?.IsVisible == true)
                EmailVerificationCodeField.Focus();
            else
                EmailSendCodeButton?.Focus();
        }
    }

    private void ValidationFoneField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (WhatsAppVerificationCodeField?.IsVisible == true)
                WhatsAppVerificationCodeField.Focus();
            else
                FoneSendCodeButton?.Focus();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Window.GetWindow(this)?.Close();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window is not null)
            window.WindowState = System.Windows.WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window is null)
            return;

        // Toggles the state: maximized goes back to Normal, and any other state, minimized
        // included, goes to Maximized. StateChanged then updates the chrome.
        window.WindowState = window.WindowState == System.Windows.WindowState.Maximized
            ? System.Windows.WindowState.Normal
            : System.Windows.WindowState.Maximized;
    }

    private void OnHostWindowStateChanged(object? sender, System.EventArgs e)
    {
        UpdateMaximizeChrome();
    }

    /// <summary>
    /// The icon glyph and tooltip follow the host window's current state, and each control is
    /// null-checked before use.
    /// </summary>
    private void UpdateMaximizeChrome()
    {
        if (_hostWindow is null)
            return;

        var isMaximized = _hostWindow.WindowState == System.Windows.WindowState.Maximized;

        if (MaximizeIcon is not null)
            MaximizeIcon.Text = isMaximized ? "❒" : "□";

        if (MaximizeButton is not null)
            MaximizeButton.ToolTip = isMaximized ? "Restaurar" : "Maximizar";
    }

    /// <summary>
    /// DragMove throws unless the left button is down, hence the check. It lets the login panel
    /// drag the window in place of a title bar.
    /// </summary>
    private void LoginPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            var window = Window.GetWindow(this);
            window?.DragMove();
        }
    }

    /// <summary>
    /// Same digit-only typing filter as the code fields, applied to the phone field.
    /// </summary>
    private void RegisterFone_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = e.Text.Length == 0 || !e.Text.All(char.IsDigit);
    }

    /// <summary>
    /// Same digit-only paste as CodeField_Pasting; RegisterFoneField_TextChanged then reformats the
    /// spliced text.
    /// </summary>
    private void RegisterFone_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(typeof(string)))
        {
            e.CancelCommand();
            return;
        }

        var pasted = (string)e.DataObject.GetData(typeof(string))! ?? string.Empty;
        e.CancelCommand();

        if (sender is not System.Windows.Controls.TextBox textBox)
            return;

        var digits = new string(pasted.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
            return;

        var selectionStart = textBox.SelectionStart;
        var selectionLength = textBox.SelectionLength;
        var prefix = textBox.Text.Substring(0, selectionStart);
        var suffix = textBox.Text.Substring(selectionStart + selectionLength);

        textBox.Text = prefix + digits + suffix;
    }

    /// <summary>
    /// Keeps at most 9 digits, formats them with FormatFone and moves the caret to the end. It
    /// shares the mask guard so its own Text assignment does not re-run it.
    /// </summary>
    private void RegisterFoneField_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isApplyingCodeMask || sender is not System.Windows.Controls.TextBox textBox)
            return;

        var digits = new string(textBox.Text.Where(char.IsDigit).ToArray());
        if (digits.Length > 9)
            digits = digits.Substring(0, 9);

        var formatted = FormatFone(digits);

        if (textBox.Text == formatted)
            return;

        _isApplyingCodeMask = true;
        try
        {
            textBox.Text = formatted;
            textBox.CaretIndex = formatted.Length;
        }
        finally
        {
            _isApplyingCodeMask = false;
        }
    }

    /// <summary>
    /// Exactly 9 digits split as 1, 4 and 4: "912345678" gives "9.1234.5678". From 5 to 8 digits
    /// one dot goes after the fourth: "12345" gives "1234.5". Four or fewer digits are returned as
    /// is.
    /// </summary>
    private static string FormatFone(string digits)
    {
        if (string.IsNullOrEmpty(digits))
            return string.Empty;

        if (digits.Length == 9)
            return $"{digits.Substring(0, 1)}.{digits.Substring(1, 4)}.{digits.Substring(5, 4)}";

        if (digits.Length <= 4)
            return digits;

        return digits.Substring(0, 4) + "." + digits.Substring(4);
    }

    /// <summary>
    /// The Enter chain for the registration step runs CNPJ, razão social, nome fantasia, email,
    /// DDD, phone, terms checkbox and then the next-step button.
    /// </summary>
    private void RegisterCnpjField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            RegisterRazaoSocialField?.Focus();
        }
    }

    private void RegisterRazaoSocialField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            RegisterNomeFantasiaField?.Focus();
        }
    }

    private void RegisterNomeFantasiaField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            RegisterEmailField?.Focus();
        }
    }

    private void RegisterEmailField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            RegisterDddField?.Focus();
        }
    }

    /// <summary>
    /// Removes every space from the registration email while typing, with the same caret adjustment
    /// as StripSpacesInTextBox.
    /// </summary>
    private void RegisterEmailField_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isApplyingCodeMask || sender is not System.Windows.Controls.TextBox textBox)
            return;

        var value = textBox.Text.Replace(" ", string.Empty);
        if (textBox.Text == value)
            return;

        _isApplyingCodeMask = true;
        try
        {
            var caret = textBox.CaretIndex;
            var removed = textBox.Text.Length - value.Length;
            textBox.Text = value;
            textBox.CaretIndex = Math.Max(0, caret - removed);
        }
        finally
        {
            _isApplyingCodeMask = false;
        }
    }

    private void RegisterDddField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            RegisterFoneField?.Focus();
        }
    }

    private void RegisterFoneField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            RegisterTermsCheckBox?.Focus();
        }
    }

    private void RegisterTermsCheckBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter toggles the checkbox before moving on; a null IsChecked counts as unchecked
            // and becomes true.
            RegisterTermsCheckBox.IsChecked = !(RegisterTermsCheckBox.IsChecked == true);
            RegisterStepNextButton?.Focus();
        }
    }

    private void RegisterPasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            RegisterConfirmPasswordBox?.Focus();
        }
    }

    private void RegisterVisiblePasswordField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            RegisterVisibleConfirmPasswordField?.Focus();
        }
    }

    private void RegisterConfirmPasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            RegisterStepNextButton?.Focus();
        }
    }

    private void RegisterVisibleConfirmPasswordField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            RegisterStepNextButton?.Focus();
        }
    }

    /// <summary>
    /// The visible-or-masked choice follows IsForgotPasswordVisible, so with the flag on, Enter
    /// from the new-password box jumps to the plain confirm field.
    /// </summary>
    private void ForgotNewPasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (_vm?.IsForgotPasswordVisible == true)
                ForgotVisibleConfirmPasswordField?.Focus();
            else
                ForgotConfirmPasswordBox?.Focus();
        }
    }

    private void ForgotVisibleNewPasswordField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (_vm?.IsForgotPasswordVisible == true)
                ForgotVisibleConfirmPasswordField?.Focus();
            else
                ForgotConfirmPasswordBox?.Focus();
        }
    }

    private void ForgotConfirmPasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ForgotResetPasswordButton?.Focus();
        }
    }

    private void ForgotVisibleConfirmPasswordField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ForgotResetPasswordButton?.Focus();
        }
    }

    private void ForgotEmailField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ForgotSendCodeButton?.Focus();
        }
    }

    private void ForgotCodeField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ForgotVerifyCodeButton?.Focus();
        }
    }

    private void OpenTermsOfUse(object sender, RoutedEventArgs e)
    {
        ShowLegalDocument("Termos de Uso", _legalDocumentService?.LoadTermsOfUse());
    }

    private void OpenPrivacyPolicy(object sender, RoutedEventArgs e)
    {
        ShowLegalDocument("Política de Privacidade", _legalDocumentService?.LoadPrivacyPolicy());
    }

    /// <summary>
    /// Builds and shows a modal dialog in code. ShowDialog blocks until it closes, and a null
    /// content shows a fallback notice.
    /// </summary>
    private static void ShowLegalDocument(string title, string? content)
    {
        // FindResource throws when a key is missing, so these three brushes must exist in the
        // application resources; the button style uses TryFindResource and is optional.
        var backgroundBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("BackgroundBrush");
        var foregroundBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("TextPrimaryBrush");
        var primaryButtonStyle = System.Windows.Application.Current.TryFindResource("PrimaryButton") as System.Windows.Style;

        var textBlock = new System.Windows.Controls.TextBlock
        {
            Text = content ?? "Documento não disponível. Contate o suporte.",
            FontSize = 13,
            Foreground = foregroundBrush,
            TextWrapping = System.Windows.TextWrapping.Wrap
        };

        // The text scrolls within 60% of the work area's height, and the window itself is capped
        // at 85%, leaving room for the title and button.
        var scrollViewer = new System.Windows.Controls.ScrollViewer
        {
            Content = textBlock,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Padding = new System.Windows.Thickness(4),
            MaxHeight = System.Windows.SystemParameters.WorkArea.Height * 0.6
        };

        var closeButton = new System.Windows.Controls.Button
        {
            Content = "Fechar",
            Padding = new System.Windows.Thickness(16, 8, 16, 8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 14, 0, 0)
        };

        if (primaryButtonStyle is not null)
            closeButton.Style = primaryButtonStyle;

        // Read-only but focusable, so the screen code can be selected and copied without being
        // edited.
        var screenCodeText = new System.Windows.Controls.TextBox
        {
            Text = "SCR2A",
            IsReadOnly = true,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new System.Windows.Thickness(0),
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 10,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("TextHintBrush"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Padding = new System.Windows.Thickness(2, 1, 2, 1),
            MinWidth = 0,
            Cursor = System.Windows.Input.Cursors.IBeam,
            Focusable = true
        };

        var titleText = new System.Windows.Controls.TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("PrimaryBrush"),
            Margin = new System.Windows.Thickness(0, 0, 0, 12)
        };

        var panel = new System.Windows.Controls.StackPanel
        {
            Margin = new System.Windows.Thickness(24)
        };

        panel.Children.Add(titleText);
        panel.Children.Add(scrollViewer);
        panel.Children.Add(closeButton);

        // Two auto-height rows: row 0 holds the stacked title, text and button.
        var grid = new System.Windows.Controls.Grid();
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        System.Windows.Controls.Grid.SetRow(panel, 0);
        grid.Children.Add(panel);
        // Row 1 puts the screen code below the title, text and button.
        System.Windows.Controls.Grid.SetRow(screenCodeText, 1);
        grid.Children.Add(screenCodeText);

        // SizeToContent.Height lets the window grow with the text up to MaxHeight. It is owned by
        // the application's main window and centred on it, and its fixed width of 620 does not
        // resize.
        var legalWindow = new System.Windows.Window
        {
            Title = title,
            Width = 620,
            SizeToContent = System.Windows.SizeToContent.Height,
            MaxHeight = System.Windows.SystemParameters.WorkArea.Height * 0.85,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            WindowStyle = System.Windows.WindowStyle.ToolWindow,
            Owner = System.Windows.Application.Current.MainWindow,
            Background = backgroundBrush,
            Content = grid
        };

        // The lambda captures legalWindow, so the button closes this exact dialog and ShowDialog
        // then returns.
        closeButton.Click += (_, _) => legalWindow.Close();
        legalWindow.ShowDialog();
    }
}
