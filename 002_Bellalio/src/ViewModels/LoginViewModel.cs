/*
 * Drives a login window with three modes: sign-in, a three-step registration, and a three-step
 * password recovery. All of them are bound through observable properties and relay commands that
 * the CommunityToolkit.Mvvm source generators produce. Sign-in authenticates the account, makes it
 * current, picks a subscription, and raises AuthenticationSucceeded only when that step applies
 * one or finds none valid. Registration checks company and contact data in step 1 and verifies the
 * e-mail and the fone with separately sent codes in step 2. Step 3 then creates the account from
 * the entered password. Each verification flow remembers the normalized address its code went to,
 * and any edit that no longer matches it throws the pending code away.
 */
using System.Text.RegularExpressions;
using System.Windows;
using Bellalio.Helpers;
using Bellalio.Models;
using Bellalio.Services;
using Bellalio.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bellalio.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// Opens a timed action around login, registration, the step-1 remote checks and password
    /// reset. Each caller disposes it through using, and marks it Complete on success or Fail in
    /// its catch.
    /// </summary>
    private readonly IActionLogService _actionLog;
    /// <summary>
    /// Used only by LoadDddListAsync to fill DddList.
    /// </summary>
    private readonly IDbCredentialService _dbCredentialService;
    private readonly IAccountService _accountService;
    private readonly IEmailVerificationService _emailVerification;
    private readonly IWhatsAppVerificationService _whatsAppVerification;
    /// <summary>
    /// Supplies CodeId to AuthenticateAsync during login, and both CodeId and PassId to
    /// CreateAccountAsync during registration.
    /// </summary>
    private readonly IComputerIdentityService _computerIdentity;
    /// <summary>
    /// Lists a account's subscriptions and decides which are valid. The constructor falls back to a
    /// new SubscriptionAccessService when none is injected, so this is never null.
    /// </summary>
    private readonly ISubscriptionAccessService _subscriptionAccessService;
    /// <summary>
    /// Optional. When it is null, the old-log cleanup after a subscription switch is skipped.
    /// </summary>
    private readonly ILogRetentionService? _logRetentionService;

    /// <summary>
    /// Raised with the account after LoginAsync accepts the subscription outcome (Applied or
    /// NoValidSubscription), and after CreateAccountAsync succeeds.
    /// </summary>
    public event Action<AccountData>? AuthenticationSucceeded;
    /// <summary>
    /// Raised as the last step of ClearLoginCredentials, so listeners see every field already
    /// reset.
    /// </summary>
    public event Action? LoginCredentialsCleared;

    /// <summary>
    /// Completion state of the post-login subscription step.
    /// Distinguishes a real "no valid subscription" outcome from users who cancel and
    /// from switch failures/inconsistent state: cancellation, switch failure and
    /// inconsistent state end the login, while only NoValidSubscription keeps the
    /// current account authenticated for the subscription-only area.
    /// </summary>
    private enum SubscriptionSelectionOutcome
    {
        /// <summary>The account has no valid subscription (real case).</summary>
        NoValidSubscription,
        /// <summary>The user cancelled the subscription selection/choice.</summary>
        SelectionCancelled,
        /// <summary>The subscription switch succeeded and the final state is consistent.</summary>
        Applied,
        /// <summary>The subscription switch failed or did not validate.</summary>
        SwitchFailed,
        /// <summary>The switch reported success but the final state is inconsistent.</summary>
        InconsistentState
    }

    // Login fields
    [ObservableProperty]
    private bool _isLoginTabSelected = true;
    /// <summary>
    /// ShowLoginForm is computed, so the generated setter cannot notify it; this handler raises
    /// that notification whenever the tab flag changes.
    /// </summary>
    partial void OnIsLoginTabSelectedChanged(bool value) => OnPropertyChanged(nameof(ShowLoginForm));

    [ObservableProperty]
    private bool _isRegisterTabSelected;
    /// <summary>
    /// Same reason as the login tab: ShowRegisterForm is computed from this flag and
    /// IsForgotPasswordMode.
    /// </summary>
    partial void OnIsRegisterTabSelectedChanged(bool value) => OnPropertyChanged(nameof(ShowRegisterForm));

    /// <summary>
    /// Trimmed and lower-cased before AuthenticateAsync, but validated raw by ValidateLoginFields.
    /// It is also copied into ForgotEmail when recovery opens, and set to the recovered address
    /// after a successful reset.
    /// </summary>
    [ObservableProperty]
    private string _loginEmail = string.Empty;

    /// <summary>
    /// Sent to AuthenticateAsync exactly as typed. Unlike the registration password, spaces are not
    /// stripped here.
    /// </summary>
    [ObservableProperty]
    private string _loginPassword = string.Empty;

    [ObservableProperty]
    private bool _isPasswordVisible;

    [ObservableProperty]
    private string _loginEmailError = string.Empty;

    [ObservableProperty]
    private bool _hasLoginEmailError;

    [ObservableProperty]
    private string _loginPasswordError = string.Empty;

    [ObservableProperty]
    private bool _hasLoginPasswordError;

    [ObservableProperty]
    private string _loginGeneralError = string.Empty;

    [ObservableProperty]
    private bool _hasLoginGeneralError;

    /// <summary>
    /// True only while LoginAsync is past field validation; its finally block clears it on every
    /// path.
    /// </summary>
    [ObservableProperty]
    private bool _isLoginLoading;

    /// <summary>
    /// Set to true only when AuthenticateAsync returns null. Subscription failures after a
    /// successful authentication never set it.
    /// </summary>
    [ObservableProperty]
    private bool _isLoginInvalid;

    // Register fields - Step 1
    [ObservableProperty]
    private string _registerCnpj = string.Empty;

    [ObservableProperty]
    private string _registerRazaoSocial = string.Empty;

    [ObservableProperty]
    private string _registerNomeFantasia = string.Empty;

    /// <summary>
    /// Filled only by OpenMunicipioSelection. Step 1 requires it to have a value, and
    /// CreateAccountAsync passes it to the account service.
    /// </summary>
    [ObservableProperty]
    private int? _registerMunicipioId;

    [ObservableProperty]
    private string _registerMunicipio = string.Empty;

    [ObservableProperty]
    private string _registerUf = string.Empty;

    /// <summary>
    /// The full record chosen in the municipio dialog. RegisterMunicipio, RegisterUf and
    /// RegisterMunicipioId are copied from it at the same moment.
    /// </summary>
    [ObservableProperty]
    private MunicipioData? _registerSelectedMunicipio;

    [ObservableProperty]
    private string _registerEmail = string.Empty;
    partial void OnRegisterEmailChanged(string value)
    {
        // ATENÇÃO: NÃO alterar o conteúdo de RegisterEmail aqui, NÃO chamar nenhum
        // mutador que reescreva o campo e NÃO usar tarefas assíncronas neste setter.
        // O padrão replace-and-retry gera um loop de eventos (cada reassinação
        // dispara o setter de novo) e trava/derruba a UI na digitação do Email e do DDD.
        if (IsEmailVerificationLoading)
        {
            // While a send or the post-verify re-check is awaiting, edits are ignored here.
            // ValidateRegisterEmailCodeAsync compares the field again once its await finishes.
            return;
        }

        // With no code pending there is nothing to invalidate. Once the e-mail is validated, edits
        // are not handled here either.
        if (!IsEmailCodeSent || IsEmailValidated)
        {
            return;
        }

        // The ?? guards against a null assignment, so the comparison below always gets a string.
        var current = (value ?? string.Empty).Trim().ToLowerInvariant();

        if (_sentRegisterEmail != null &&
            string.Equals(current, _sentRegisterEmail, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The user is editing an email other than the one the code was sent to.
        ResetEmailCodeState();
    }

    [ObservableProperty]
    private string _registerDdd = string.Empty;
    /// <summary>
    /// Builds the key from the new DDD and the current fone. It is then compared with the key the
    /// WhatsApp code was sent for.
    /// </summary>
    partial void OnRegisterDddChanged(string value)
    {
        // ATENÇÃO: NÃO alterar nenhum campo do Step 1 nem usar tarefas assíncronas
        // neste setter. Ver nota de OnRegisterEmailChanged (risco de loop).
        if (IsWhatsAppVerificationLoading)
        {
            return;
        }

        if (!IsFoneCodeSent || IsFoneValidated)
        {
            return;
        }

        // Example: DDD "11" with fone "98765-4321" gives the key "11987654321". A blank DDD gives
        // an empty key, which never matches a stored key.
        var current = BuildFoneKey(value, RegisterFone);

        if (_sentRegisterFoneKey != null &&
            string.Equals(current, _sentRegisterFoneKey, StringComparison.Ordinal))
        {
            return;
        }

        // The user is editing a DDD other than the one the code was sent to.
        ResetFoneCodeState();
    }

    [ObservableProperty]
    private string _registerFone = string.Empty;
    /// <summary>
    /// Same rule as the DDD handler, but the new fone value is combined with the current DDD.
    /// </summary>
    partial void OnRegisterFoneChanged(string value)
    {
        // ATENÇÃO: NÃO alterar nenhum campo do Step 1 nem usar tarefas assíncronas
        // neste setter. Ver nota de OnRegisterEmailChanged (risco de loop).
        if (IsWhatsAppVerificationLoading)
        {
            return;
        }

        if (!IsFoneCodeSent || IsFoneValidated)
        {
            return;
        }

        // Non-digits are dropped, so retyping "98765-4321" as "987654321" yields the same key and
        // keeps the code.
        var current = BuildFoneKey(RegisterDdd, value);

        if (_sentRegisterFoneKey != null &&
            string.Equals(current, _sentRegisterFoneKey, StringComparison.Ordinal))
        {
            return;
        }

        // The user is editing a fone already sent/validating for a different number.
        ResetFoneCodeState();
    }

    [ObservableProperty]
    private bool _acceptTerms;

    /// <summary>
    /// Reloaded each time the register tab is selected. It becomes an empty list when loading
    /// fails.
    /// </summary>
    [ObservableProperty]
    private List<string> _dddList = new();

    [ObservableProperty]
    private string _registerCnpjError = string.Empty;

    [ObservableProperty]
    private bool _hasRegisterCnpjError;

    [ObservableProperty]
    private string _registerRazaoSocialError = string.Empty;

    [ObservableProperty]
    private bool _hasRegisterRazaoSocialError;

    [ObservableProperty]
    private string _registerNomeFantasiaError = string.Empty;

    [ObservableProperty]
    private bool _hasRegisterNomeFantasiaError;

    [ObservableProperty]
    private string _registerMunicipioError = string.Empty;

    [ObservableProperty]
    private bool _hasRegisterMunicipioError;

    [ObservableProperty]
    private string _registerEmailError = string.Empty;

    [ObservableProperty]
    private bool _hasRegisterEmailError;

    [ObservableProperty]
    private string _registerDddError = string.Empty;

    [ObservableProperty]
    private bool _hasRegisterDddError;

    [ObservableProperty]
    private string _registerFoneError = string.Empty;

    [ObservableProperty]
    private bool _hasRegisterFoneError;

    [ObservableProperty]
    private string _registerTermsError = string.Empty;

    [ObservableProperty]
    private bool _hasRegisterTermsError;

    [ObservableProperty]
    private string _registerGeneralError = string.Empty;

    [ObservableProperty]
    private bool _hasRegisterGeneralError;

    /// <summary>
    /// ReturnToRegisterData can only run when this is false, so changes are pushed to that
    /// command's CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReturnToRegisterDataCommand))]
    private bool _isRegisterLoading;

    /// <summary>
    /// Set to true only after the subscription outcome is accepted in LoginAsync. ClearLoginErrors
    /// and ClearAllErrors set it back to false.
    /// </summary>
    [ObservableProperty]
    private bool _isLoginSuccess;

    [ObservableProperty]
    private bool _isRegisterSuccess;

    /// <summary>
    /// Shared by ResendForgotCodeAsync and ResetPasswordAsync. After a reset it is shown on the
    /// login form, because recovery mode is left at the same moment.
    /// </summary>
    [ObservableProperty]
    private string _forgotPasswordMessage = string.Empty;

    [ObservableProperty]
    private bool _showForgotPasswordMessage;

    // Forgot password fields
    [ObservableProperty]
    private bool _isForgotPasswordMode;
    /// <summary>
    /// Both computed Show properties read IsForgotPasswordMode, so both are re-notified whenever it
    /// changes.
    /// </summary>
    partial void OnIsForgotPasswordModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowLoginForm));
        OnPropertyChanged(nameof(ShowRegisterForm));
    }

    /// <summary>
    /// Advanced to 2 by SendForgotCodeAsync and to 3 by VerifyForgotCodeAsync. It goes back to 1 on
    /// open, cancel, a successful reset and ClearLoginCredentials.
    /// </summary>
    [ObservableProperty]
    private int _forgotPasswordStep = 1; // 1: email, 2: code, 3: new password

    [ObservableProperty]
    private string _forgotEmail = string.Empty;

    [ObservableProperty]
    private string _forgotEmailError = string.Empty;

    [ObservableProperty]
    private bool _hasForgotEmailError;

    [ObservableProperty]
    private string _forgotCode = string.Empty;

    [ObservableProperty]
    private string _forgotCodeError = string.Empty;

    [ObservableProperty]
    private bool _hasForgotCodeError;

    [ObservableProperty]
    private string _forgotNewPassword = string.Empty;

    [ObservableProperty]
    private string _forgotNewPasswordError = string.Empty;

    [ObservableProperty]
    private bool _hasForgotNewPasswordError;

    [ObservableProperty]
    private string _forgotConfirmPassword = string.Empty;

    [ObservableProperty]
    private string _forgotConfirmPasswordError = string.Empty;

    [ObservableProperty]
    private bool _hasForgotConfirmPasswordError;

    [ObservableProperty]
    private string _forgotGeneralError = string.Empty;

    [ObservableProperty]
    private bool _hasForgotGeneralError;

    [ObservableProperty]
    private bool _isForgotPasswordVisible;

    [ObservableProperty]
    private bool _isForgotLoading;

    // E-mail the recovery code was sent to, and whether that code was verified.
    private string? _sentForgotEmail;
    /// <summary>
    /// ResetPasswordAsync requires this flag to be true and _sentForgotEmail to equal the current
    /// ForgotEmail. Every send clears it before a new code goes out.
    /// </summary>
    private bool _isForgotCodeVerified;

    // Register step control
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReturnToRegisterDataCommand))]
    [NotifyPropertyChangedFor(nameof(ShowRegisterStepAction))]
    private int _registerStep = 1; // 1 = Dados, 2 = Validação, 3 = Senha

    /// <summary>
    /// The step action button is hidden only on Register Step 2, which has its own
    /// Back + Validate/Resend footer.
    /// </summary>
    public bool ShowRegisterStepAction => RegisterStep != 2;

    // Email verification state
    [ObservableProperty]
    private string _emailVerificationCode = string.Empty;

    [ObservableProperty]
    private string _emailVerificationError = string.Empty;

    [ObservableProperty]
    private bool _hasEmailVerificationError;

    [ObservableProperty]
    private string _emailVerificationSuccess = string.Empty;

    [ObservableProperty]
    private bool _hasEmailVerificationSuccess;

    /// <summary>
    /// True during a send and during the existence re-check inside validation. It disables
    /// ReturnToRegisterData and makes OnRegisterEmailChanged ignore edits.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReturnToRegisterDataCommand))]
    private bool _isEmailVerificationLoading;

    /// <summary>
    /// Set only after a successful send. The three computed visibility properties are re-notified
    /// on every change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditEmail))]
    [NotifyPropertyChangedFor(nameof(ShowEmailValidateButton))]
    [NotifyPropertyChangedFor(nameof(ShowEmailCodeInput))]
    private bool _isEmailCodeSent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditEmail))]
    [NotifyPropertyChangedFor(nameof(ShowEmailValidateButton))]
    [NotifyPropertyChangedFor(nameof(ShowEmailCodeInput))]
    private bool _isEmailValidated;

    /// <summary>
    /// The email field stays editable until it is validated. Editing the email
    /// mid-validation invalidates the sent code via OnRegisterEmailChanged.
    /// </summary>
    public bool CanEditEmail => !IsEmailValidated;

    /// <summary>
    /// "Validar" action button — show only while the email code is sent and the
    /// email is not yet validated. Never shown after validation.
    /// </summary>
    public bool ShowEmailValidateButton => IsEmailCodeSent && !IsEmailValidated;

    /// <summary>
    /// Inline code input — visible only while the email code is sent and the email
    /// is not yet validated.
    /// </summary>
    public bool ShowEmailCodeInput => IsEmailCodeSent && !IsEmailValidated;

    // Fone verification state
    [ObservableProperty]
    private string _whatsAppVerificationCode = string.Empty;

    [ObservableProperty]
    private string _whatsAppVerificationError = string.Empty;

    [ObservableProperty]
    private bool _hasWhatsAppVerificationError;

    [ObservableProperty]
    private string _whatsAppVerificationSuccess = string.Empty;

    [ObservableProperty]
    private bool _hasWhatsAppVerificationSuccess;

    /// <summary>
    /// Same role as IsEmailVerificationLoading, for the fone flow. It also makes the DDD and fone
    /// change handlers ignore edits while the send awaits.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReturnToRegisterDataCommand))]
    private bool _isWhatsAppVerificationLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditDddFone))]
    [NotifyPropertyChangedFor(nameof(ShowFoneValidateButton))]
    [NotifyPropertyChangedFor(nameof(ShowFoneCodeInput))]
    private bool _isFoneCodeSent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditDddFone))]
    [NotifyPropertyChangedFor(nameof(ShowFoneValidateButton))]
    [NotifyPropertyChangedFor(nameof(ShowFoneCodeInput))]
    private bool _isFoneValidated;

    /// <summary>
    /// DDD/Fone stay editable until the fone is validated. Editing DDD/Fone
    /// mid-validation invalidates the sent code via OnRegisterDddChanged/OnRegisterFoneChanged.
    /// </summary>
    public bool CanEditDddFone => !IsFoneValidated;

    /// <summary>
    /// "Validar" action button — show only while the fone code is sent and the fone is
    /// not yet validated. Never shown after validation.
    /// </summary>
    public bool ShowFoneValidateButton => IsFoneCodeSent && !IsFoneValidated;

    /// <summary>
    /// Inline code input — visible only while the fone code is sent and the fone is
    /// not yet validated.
    /// </summary>
    public bool ShowFoneCodeInput => IsFoneCodeSent && !IsFoneValidated;

    // Identity-flow key captured when a code is sent, compared on each field change to
    // detect edits made while a code is pending/being validated (mid-fluxo reset).
    private string? _sentRegisterEmail;
    /// <summary>
    /// Holds the DDD followed by only the fone digits, e.g. "11987654321". It is compared with
    /// Ordinal, since it contains digits only after the DDD.
    /// </summary>
    private string? _sentRegisterFoneKey;

    // Register password fields - Step 3
    [ObservableProperty]
    private string _registerPassword = string.Empty;

    [ObservableProperty]
    private string _registerConfirmPassword = string.Empty;

    [ObservableProperty]
    private string _registerPasswordError = string.Empty;

    [ObservableProperty]
    private bool _hasRegisterPasswordError;

    [ObservableProperty]
    private string _registerConfirmPasswordError = string.Empty;

    [ObservableProperty]
    private bool _hasRegisterConfirmPasswordError;

    [ObservableProperty]
    private bool _isRegisterPasswordVisible;

    /// <summary>
    /// Returns an empty key for a blank DDD. A stored key is only ever set with a non-blank DDD, so
    /// a cleared DDD always counts as a change.
    /// </summary>
    private static string BuildFoneKey(string? ddd, string? fone)
    {
        if (string.IsNullOrWhiteSpace(ddd))
        {
            return string.Empty;
        }

        // \D removes every non-digit, so spaces, dashes, parentheses and letters all disappear
        // from the fone part. The DDD is used as it stands.
        return ddd + Regex.Replace(fone ?? string.Empty, @"\D", "");
    }

    /// <summary>
    /// The last two services are optional. A missing subscription service is replaced with a
    /// default instance, while a missing log retention service stays null.
    /// </summary>
    public LoginViewModel(
        IActionLogService actionLogService,
        IDbCredentialService dbCredentialService,
        IAccountService accountService,
        IEmailVerificationService emailVerification,
        IWhatsAppVerificationService whatsAppVerification,
        IComputerIdentityService computerIdentity,
        ISubscriptionAccessService? subscriptionAccessService = null,
        ILogRetentionService? logRetentionService = null)
    {
        _actionLog = actionLogService;
        _dbCredentialService = dbCredentialService;
        _accountService = accountService;
        _emailVerification = emailVerification;
        _whatsAppVerification = whatsAppVerification;
        _computerIdentity = computerIdentity;
        // From here on, subscription listing and validity checks never need a null test.
        _subscriptionAccessService = subscriptionAccessService ?? new SubscriptionAccessService();
        _logRetentionService = logRetentionService;
    }

    /// <summary>
    /// Clears all login credentials and resets UI state. Called when returning from logout.
    /// </summary>
    public void ClearLoginCredentials()
    {
        // Assigning RegisterEmail, RegisterDdd and RegisterFone runs their change handlers, which
        // may already reset a pending code. The explicit resets below cover every other state.
        LoginEmail = string.Empty;
        LoginPassword = string.Empty;
        RegisterCnpj = string.Empty;
        RegisterRazaoSocial = string.Empty;
        RegisterNomeFantasia = string.Empty;
        RegisterMunicipio = string.Empty;
        RegisterUf = string.Empty;
        RegisterMunicipioId = null;
        RegisterSelectedMunicipio = null;
        RegisterEmail = string.Empty;
        RegisterDdd = string.Empty;
        RegisterFone = string.Empty;
        AcceptTerms = false;
        // Returning to step 1 also re-notifies ShowRegisterStepAction and
        // ReturnToRegisterDataCommand's CanExecute.
        RegisterStep = 1;
        // Registration flow (login return, or navigating back from an in-progress
        // registration) must never start re-validating anything: no WhatsApp/Email
        // code or validation state survives into a fresh registration attempt.
        ResetEmailCodeState();
        ResetFoneCodeState();

        // Reset forgot password fields
        IsForgotPasswordMode = false;
        ForgotPasswordStep = 1;
        ForgotEmail = string.Empty;
        ForgotCode = string.Empty;
        ForgotNewPassword = string.Empty;
        ForgotConfirmPassword = string.Empty;
        IsForgotPasswordVisible = false;
        _sentForgotEmail = null;
        _isForgotCodeVerified = false;

        // Besides messages, this again resets both verification flows and empties both
        // registration password fields.
        ClearAllErrors();
        IsLoginTabSelected = true;
        IsRegisterTabSelected = false;

        // Raised only after every property above has been reset.
        LoginCredentialsCleared?.Invoke();
    }

    /// <summary>
    /// Enters recovery at step 1 with ForgotEmail pre-filled from LoginEmail. The e-mail
    /// verification service is shared with registration, so it is cleared here, and no code left
    /// over from either flow can be verified in this one.
    /// </summary>
    [RelayCommand]
    private void ForgotPassword()
    {
        IsForgotPasswordMode = true;
        ForgotPasswordStep = 1;
        ForgotEmail = LoginEmail;
        IsForgotPasswordVisible = false;
        ClearForgotErrors();
        _emailVerification.Clear();
        _sentForgotEmail = null;
        _isForgotCodeVerified = false;
    }

    /// <summary>
    /// Leaves recovery and wipes every recovery input and the sent-code state. LoginEmail is left
    /// as it was.
    /// </summary>
    [RelayCommand]
    private void CancelForgotPassword()
    {
        IsForgotPasswordMode = false;
        ForgotPasswordStep = 1;
        ForgotEmail = string.Empty;
        ForgotCode = string.Empty;
        ForgotNewPassword = string.Empty;
        ForgotConfirmPassword = string.Empty;
        IsForgotPasswordVisible = false;
        ClearForgotErrors();
        _emailVerification.Clear();
        _sentForgotEmail = null;
        _isForgotCodeVerified = false;
    }

    /// <summary>
    /// Checks the format, confirms an account exists, and then sends a code. Only a completed send
    /// moves the flow to step 2.
    /// </summary>
    [RelayCommand]
    private async Task SendForgotCodeAsync()
    {
        ClearForgotErrors();
        if (string.IsNullOrWhiteSpace(ForgotEmail) || !IsValidEmail(ForgotEmail))
        {
            ForgotEmailError = "Informe um e-mail válido.";
            HasForgotEmailError = true;
            return;
        }

        IsForgotLoading = true;
        try
        {
            // The lookup uses the trimmed, lower-cased address, the same form that is later stored
            // in _sentForgotEmail.
            var account = await _accountService.GetAccountByEmailAsync(ForgotEmail.Trim().ToLowerInvariant());
            // An unknown address stops at step 1 with a field error, and no code is sent.
            if (account == null)
            {
                ForgotEmailError = "E-mail não localizado.";
                HasForgotEmailError = true;
                return;
            }

            var email = ForgotEmail.Trim().ToLowerInvariant();
            _isForgotCodeVerified = false;
            // Cleared before the send and set only after it returns. A send that throws therefore
            // leaves no address that VerifyForgotCodeAsync would accept.
            _sentForgotEmail = null;
            await _emailVerification.SendCodeAsync(email);
            _sentForgotEmail = email;
            ForgotPasswordStep = 2;
        }
        catch (Exception ex)
        {
            // Covers failures of both the account lookup and the send. The step is not advanced.
            Serilog.Log.Error(ex, "Erro ao enviar código de recuperação de senha");
            ForgotGeneralError = "Erro ao enviar o código. Tente novamente.";
            HasForgotGeneralError = true;
        }
        finally
        {
            IsForgotLoading = false;
        }
    }

    /// <summary>
    /// Runs synchronously against the verification service. The awaited completed task only fits
    /// the async command signature.
    /// </summary>
    [RelayCommand]
    private async Task VerifyForgotCodeAsync()
    {
        ClearForgotErrors();
        if (string.IsNullOrWhiteSpace(ForgotCode))
        {
            ForgotCodeError = "Informe o código de verificação.";
            HasForgotCodeError = true;
            return;
        }

        // Dots are removed before the check, so "1.234" becomes "1234" and passes, while "123" or
        // "12a4" fails the exact four-digit pattern.
        var normalizedCode = ForgotCode.Replace(".", "").Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(normalizedCode, @"^\d{4}$"))
        {
            ForgotCodeError = "O código deve conter exatamente 4 dígitos.";
            HasForgotCodeError = true;
            return;
        }

        var email = ForgotEmail.Trim().ToLowerInvariant();
        if (_sentForgotEmail == null ||
            !string.Equals(email, _sentForgotEmail, StringComparison.OrdinalIgnoreCase))
        {
            ForgotCodeError = "O e-mail foi alterado. Envie um novo código para o e-mail atual.";
            HasForgotCodeError = true;
            return;
        }

        // A false result keeps the user on step 2 with the field error.
        if (!_emailVerification.VerifyCode(normalizedCode))
        {
            ForgotCodeError = "Código inválido, expirado ou excedido o limite de tentativas.";
            HasForgotCodeError = true;
            return;
        }

        // This flag, together with _sentForgotEmail, is what ResetPasswordAsync checks before it
        // changes anything.
        _isForgotCodeVerified = true;
        ForgotPasswordStep = 3;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Unlike SendForgotCodeAsync, this does not re-check the format or whether the account exists.
    /// It sends to the current ForgotEmail and rebinds _sentForgotEmail to that address.
    /// </summary>
    [RelayCommand]
    private async Task ResendForgotCodeAsync()
    {
        ClearForgotErrors();
        IsForgotLoading = true;
        try
        {
            var email = ForgotEmail.Trim().ToLowerInvariant();
            // Any earlier verification is dropped, so a resend always requires the new code to be
            // verified again.
            _isForgotCodeVerified = false;
            _sentForgotEmail = null;
            await _emailVerification.SendCodeAsync(email);
            _sentForgotEmail = email;
            ForgotPasswordMessage = "Código reenviado com sucesso.";
            ShowForgotPasswordMessage = true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Erro ao reenviar código de recuperação");
            ForgotGeneralError = "Erro ao reenviar o código. Tente novamente.";
            HasForgotGeneralError = true;
        }
        finally
        {
            IsForgotLoading = false;
        }
    }

    /// <summary>
    /// Checks both password fields and collects every error before returning. It then checks the
    /// code gate, and only then touches the account service.
    /// </summary>
    [RelayCommand]
    private async Task ResetPasswordAsync()
    {
        ClearForgotErrors();
        var valid = true;

        // Minimum length is 8 characters, measured on the raw text; spaces are not stripped here.
        if (string.IsNullOrWhiteSpace(ForgotNewPassword))
        {
            ForgotNewPasswordError = "Informe a nova senha.";
            HasForgotNewPasswordError = true;
            valid = false;
        }
        else if (ForgotNewPassword.Length < 8)
        {
            ForgotNewPasswordError = "A senha deve ter no mínimo 8 caracteres.";
            HasForgotNewPasswordError = true;
            valid = false;
        }

        // The confirmation is checked independently, so both field messages can appear in the same
        // attempt.
        if (string.IsNullOrWhiteSpace(ForgotConfirmPassword))
        {
            ForgotConfirmPasswordError = "Confirme a nova senha.";
            HasForgotConfirmPasswordError = true;
            valid = false;
        }
        else if (ForgotNewPassword != ForgotConfirmPassword)
        {
            ForgotConfirmPasswordError = "As senhas não coincidem.";
            HasForgotConfirmPasswordError = true;
            valid = false;
        }

        if (!valid)
        {
            return;
        }

        // Re-checks that the verified code belongs to the address now in ForgotEmail, so editing
        // the field after step 2 blocks the reset.
        var email = ForgotEmail.Trim().ToLowerInvariant();
        if (!_isForgotCodeVerified || _sentForgotEmail == null ||
            !string.Equals(email, _sentForgotEmail, StringComparison.OrdinalIgnoreCase))
        {
            ForgotGeneralError = "Valide o código enviado para o e-mail antes de alterar a senha.";
            HasForgotGeneralError = true;
            return;
        }

        IsForgotLoading = true;
        // The timer starts only after the local checks pass, so only attempts that reach the
        // account service are timed.
        using var timer = _actionLog.BeginAction("ResetPassword", nameof(LoginViewModel));
        try
        {
            // The account is looked up again, because it may have been removed since the code was
            // sent.
            var account = await _accountService.GetAccountByEmailAsync(email);
            if (account == null)
            {
                ForgotGeneralError = "Conta não encontrada.";
                HasForgotGeneralError = true;
                return;
            }

            // The hash is computed locally with PasswordHelper, and only the hash is passed to
            // UpdatePasswordAsync.
            var passwordHash = PasswordHelper.HashPassword(ForgotNewPassword);
            var updated = await _accountService.UpdatePasswordAsync(email, passwordHash);
            // A false result leaves every recovery field and the verified state untouched, so the
            // user can retry without a new code.
            if (!updated)
            {
                ForgotGeneralError = "Não foi possível alterar a senha. Tente novamente.";
                HasForgotGeneralError = true;
                return;
            }

            // After success, the service and flags are cleared so the same code cannot drive a
            // second reset, and recovery mode is closed.
            _emailVerification.Clear();
            _sentForgotEmail = null;
            _isForgotCodeVerified = false;
            IsForgotPasswordMode = false;
            ForgotPasswordStep = 1;
            ForgotEmail = string.Empty;
            ForgotCode = string.Empty;
            ForgotNewPassword = string.Empty;
            ForgotConfirmPassword = string.Empty;
            IsForgotPasswordVisible = false;
            // Pre-fills the login form with the address whose password was just changed.
            LoginEmail = email;
            ForgotPasswordMessage = "Senha alterada com sucesso. Faça login com a nova senha.";
            ShowForgotPasswordMessage = true;
            timer.Complete();
        }
        catch (Exception ex)
        {
            // Any exception from the lookup, the hashing or the update lands here. The recovery
            // state is kept for a retry.
            timer.Fail(ex);
            Serilog.Log.Error(ex, "Erro ao redefinir senha");
            ForgotGeneralError = "Erro ao alterar a senha. Tente novamente.";
            HasForgotGeneralError = true;
        }
        finally
        {
            IsForgotLoading = false;
        }
    }

    /// <summary>
    /// Also hides ForgotPasswordMessage, so a "code resent" notice disappears on the next recovery
    /// action.
    /// </summary>
    private void ClearForgotErrors()
    {
        ForgotEmailError = string.Empty;
        HasForgotEmailError = false;
        ForgotCodeError = string.Empty;
        HasForgotCodeError = false;
        ForgotNewPasswordError = string.Empty;
        HasForgotNewPasswordError = false;
        ForgotConfirmPasswordError = string.Empty;
        HasForgotConfirmPasswordError = false;
        ForgotGeneralError = string.Empty;
        HasForgotGeneralError = false;
        ForgotPasswordMessage = string.Empty;
        ShowForgotPasswordMessage = false;
    }

    /// <summary>
    /// Leaving the register tab resets both verification flows and all errors. ClearAllErrors also
    /// empties the registration password fields.
    /// </summary>
    [RelayCommand]
    private void SelectLoginTab()
    {
        IsLoginTabSelected = true;
        IsRegisterTabSelected = false;
        RegisterStep = 1;
        // Switching away from registration must not leave verification state recoverable:
        // ensure that, on return, the flow is "fresh" (never instantly validated).
        ResetEmailCodeState();
        ResetFoneCodeState();
        ClearAllErrors();
    }

    /// <summary>
    /// Each entry starts registration at step 1 with no pending code, and the DDD list is fetched
    /// again.
    /// </summary>
    [RelayCommand]
    private async Task SelectRegisterTabAsync()
    {
        IsLoginTabSelected = false;
        IsRegisterTabSelected = true;
        RegisterStep = 1;
        // A fresh registration entry must never restore a previously sent code
        // or validated state: reset and clear everything.
        ResetEmailCodeState();
        ResetFoneCodeState();
        ClearAllErrors();
        // Runs through the generated command, so a failing load is already handled inside
        // LoadDddListAsync.
        await LoadDddListCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Recovery mode hides both forms, whichever tab is selected.
    /// </summary>
    public bool ShowLoginForm => IsLoginTabSelected && !IsForgotPasswordMode;
    public bool ShowRegisterForm => IsRegisterTabSelected && !IsForgotPasswordMode;

    [RelayCommand]
    private void TogglePasswordVisibility()
    {
        IsPasswordVisible = !IsPasswordVisible;
    }

    [RelayCommand]
    private void ToggleRegisterPasswordVisibility()
    {
        IsRegisterPasswordVisible = !IsRegisterPasswordVisible;
    }

    [RelayCommand]
    private void ToggleForgotPasswordVisibility()
    {
        IsForgotPasswordVisible = !IsForgotPasswordVisible;
    }

    /// <summary>
    /// Failures are logged and replaced with an empty list, so selecting the register tab never
    /// throws from here.
    /// </summary>
    [RelayCommand]
    private async Task LoadDddListAsync()
    {
        try
        {
            DddList = await _dbCredentialService.GetDddListAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Erro ao carregar lista de DDDs");
            DddList = new List<string>();
        }
    }

    /// <summary>
    /// Opens a modal municipio picker owned by the main window. The four registration fields change
    /// only when the dialog returns true with a selection, so cancelling keeps the earlier choice.
    /// </summary>
    [RelayCommand]
    private void OpenMunicipioSelection()
    {
        var vm = new MunicipioSelectionViewModel(_accountService);
        var window = new MunicipioSelectionWindow(vm)
        {
            Owner = Application.Current?.MainWindow
        };

        if (window.ShowDialog() == true && window.SelectedMunicipio != null)
        {
            RegisterSelectedMunicipio = window.SelectedMunicipio;
            RegisterMunicipio = window.SelectedMunicipio.Nome;
            RegisterUf = window.SelectedMunicipio.NomeUf;
            RegisterMunicipioId = window.SelectedMunicipio.Id;
        }
    }

    /// <summary>
    /// Validates the fields, authenticates, makes the account current, and resolves the
    /// subscription. Each outcome other than Applied and NoValidSubscription clears the current
    /// account and stays on the login form.
    /// </summary>
    [RelayCommand]
    private async Task LoginAsync()
    {
        ClearLoginErrors();

        // Every field error is shown at once, and nothing is sent to the services when any check
        // fails.
        if (!ValidateLoginFields())
        {
            return;
        }

        IsLoginLoading = true;
        HasLoginGeneralError = false;
        IsLoginInvalid = false;

        // Completed only on success. The early returns dispose it without Complete or Fail.
        using var timer = _actionLog.BeginAction("Login", nameof(LoginViewModel));
        try
        {
            // The machine identity is fetched, or created, before authenticating, and its CodeId
            // is sent along with the credentials.
            var identity = await _computerIdentity.GetOrCreateIdentityAsync();
            var account = await _accountService.AuthenticateAsync(LoginEmail.Trim().ToLowerInvariant(), LoginPassword, identity.CodeId);

            // Null from AuthenticateAsync is the only case that produces the "incorrect e-mail or
            // password" message and sets IsLoginInvalid.
            if (account == null)
            {
                IsLoginInvalid = true;
                LoginGeneralError = "E-mail ou senha incorretos. Verifique seus dados e tente novamente.";
                HasLoginGeneralError = true;
                return;
            }

            // A autenticação da conta já foi confirmada; a seleção de assinatura
            // acontece depois do login, dentro do mesmo fluxo.
            //
            // IMPORTANTE: a escolha/troca da assinatura NÃO pode marcar o login como
            // inválido nem exibir "E-mail ou senha incorretos" depois que a autenticação
            // da conta deu certo: essa mensagem é reservada ao resultado nulo de
            // AuthenticateAsync acima.
            SubscriptionSelectionOutcome subscriptionOutcome;
            try
            {
                // SelectSubscriptionAfterAuthAsync later compares CurrentAccountId with this
                // account's id, so the account has to be current before the selection runs.
                await _accountService.SetCurrentAccountAsync(account);

                subscriptionOutcome = await SelectSubscriptionAfterAuthAsync(account.Id);
            }
            catch (Exception postLoginEx)
            {
                // An exception here is handled inside the inner catch and never reaches the
                // generic outer catch. The user sees a selection error instead of "unexpected
                // error".
                Serilog.Log.Error(postLoginEx, "Falha pós-autenticação ao selecionar assinatura para a conta {ContaId}", account.Id);

                try
                {
                    // A failure to clear is only logged, so the user still gets the selection
                    // message and the login stays blocked.
                    await _accountService.ClearCurrentAccountAsync();
                }
                catch (Exception clearEx)
                {
                    Serilog.Log.Warning(clearEx, "Falha ao limpar conta corrente após erro pós-autenticação");
                }

                LoginGeneralError = "Não foi possível selecionar a assinatura. Tente novamente.";
                HasLoginGeneralError = true;
                return;
            }

            // Switch failure or inconsistent state: clear the current account and stay
            // on the login screen; a new login re-runs this step.
            if (subscriptionOutcome == SubscriptionSelectionOutcome.SwitchFailed ||
                subscriptionOutcome == SubscriptionSelectionOutcome.InconsistentState)
            {
                // SwitchFailed and InconsistentState share the same cleanup and differ only in the
                // message.
                var errorMsg = subscriptionOutcome == SubscriptionSelectionOutcome.SwitchFailed
                    ? "Não foi possível selecionar a assinatura. Tente novamente."
                    : "Não foi possível confirmar a assinatura. Tente novamente.";

                try
                {
                    await _accountService.ClearCurrentAccountAsync();
                }
                catch (Exception clearEx)
                {
                    Serilog.Log.Warning(clearEx, "Falha ao limpar conta corrente após {Outcome}", subscriptionOutcome);
                }

                LoginGeneralError = errorMsg;
                HasLoginGeneralError = true;
                return;
            }

            // Cancelled selection: clear the current account and return the user to a
            // clean login.
            if (subscriptionOutcome == SubscriptionSelectionOutcome.SelectionCancelled)
            {
                // Cancelling is logged as information, not as an error. The current account is
                // still cleared, as in the failure branches.
                Serilog.Log.Information("Login cancelado pelo usuário na seleção de assinatura da conta {ContaId}", account.Id);

                try
                {
                    await _accountService.ClearCurrentAccountAsync();
                }
                catch (Exception clearEx)
                {
                    Serilog.Log.Warning(clearEx, "Falha ao limpar conta corrente após cancelamento da seleção");
                }

                LoginGeneralError = "Seleção de assinatura cancelada. Faça login novamente.";
                HasLoginGeneralError = true;
                return;
            }

            // This is the one non-Applied outcome that keeps the account current and continues to
            // success.
            if (subscriptionOutcome == SubscriptionSelectionOutcome.NoValidSubscription)
            {
                // An authenticated account without a valid subscription is a real,
                // intentional path: the account stays selected for the
                // subscription-only area.
                Serilog.Log.Information("Conta {ContaId} autenticada sem assinatura válida após seleção pós-login", account.Id);
            }

            // Reached only for Applied or NoValidSubscription. The event hands the authenticated
            // account to its subscribers.
            IsLoginSuccess = true;
            AuthenticationSucceeded?.Invoke(account);
            timer.Complete();
        }
        catch (Exception ex)
        {
            // Catches failures from identity retrieval and AuthenticateAsync, and from anything
            // after the subscription checks.
            timer.Fail(ex);
            IsLoginSuccess = false;
            LoginGeneralError = "Ocorreu um erro inesperado. Tente novamente.";
            HasLoginGeneralError = true;
            Serilog.Log.Error(ex, "Erro no login");
        }
        finally
        {
            // Runs on every path, including the early returns, so the loading indicator never
            // stays on.
            IsLoginLoading = false;
        }
    }

    /// <summary>
    /// Seleção de assinatura no login.
    /// Executado depois que a autenticação da conta foi confirmada. Navega por todas as
    /// assinaturas disponíveis da conta, filtra apenas as válidas e, conforme a
    /// quantidade encontrada:
    ///   0 → caso real de login sem assinatura válida: a conta permanece autenticada.
    ///   1 → aplica essa assinatura como corrente automaticamente.
    ///   N → abre a janela de seleção e só aplica depois que o usuário escolher.
    /// Retorna um resultado tipado para que o chamador distinga cancelamento,
    /// sem assinatura válida real, aplicação bem-sucedida e falha/incoerência.
    /// Nunca usa o e-mail da conta como ID de assinatura: o ID vem da tabela Assinatura.
    /// </summary>
    private async Task<SubscriptionSelectionOutcome> SelectSubscriptionAfterAuthAsync(int contaId)
    {
        // All subscriptions are fetched and then filtered with IsSubscriptionValid. For example,
        // three subscriptions with only one valid skip the dialog and apply that one directly.
        var allSubscriptions = await _subscriptionAccessService.GetSubscriptionsAsync(contaId);
        var validSubscriptions = allSubscriptions
            .Where(s => _subscriptionAccessService.IsSubscriptionValid(s))
            .ToList();

        if (validSubscriptions.Count == 0)
        {
            Serilog.Log.Information("Nenhuma assinatura válida encontrada para conta {ContaId}", contaId);
            return SubscriptionSelectionOutcome.NoValidSubscription;
        }

        int? selectedId;

        // With exactly one valid subscription, no dialog is shown.
        if (validSubscriptions.Count == 1)
        {
            selectedId = validSubscriptions[0].AssinaturaId;
        }
        else
        {
            // The dialog lists only the valid subscriptions. ShowDialog blocks here until it
            // closes.
            var window = new SubscriptionSelectionWindow(validSubscriptions)
            {
                Owner = Application.Current?.MainWindow
            };

            var dialogResult = window.ShowDialog();
            // Any result other than true, including null, counts as a cancel.
            if (dialogResult != true)
            {
                return SubscriptionSelectionOutcome.SelectionCancelled;
            }

            selectedId = window.SelectedSubscriptionId;
        }

        // A dialog closed with true but without a selected id is also treated as a cancel.
        if (selectedId == null)
        {
            return SubscriptionSelectionOutcome.SelectionCancelled;
        }

        // A false result maps to SwitchFailed. An exception propagates to LoginAsync's inner
        // catch, which clears the current account.
        var switched = await _accountService.SwitchCurrentSubscriptionAsync(selectedId.Value);
        if (!switched)
        {
            Serilog.Log.Error("Falha ao aplicar a assinatura {AssinaturaId} como corrente após o login", selectedId.Value);
            return SubscriptionSelectionOutcome.SwitchFailed;
        }

        // Started without being awaited, so the login does not wait for the cleanup. Its result
        // and any exception are not observed here.
        if (_logRetentionService != null)
        {
            _ = _logRetentionService.CleanupOldLogsForCurrentAccountAsync();
        }

        // Validate that the loaded context matches the selected subscription and
        // account, and that the loaded status is present and not 3, before
        // returning success.
        var loadedAssinaturaId = _accountService.CurrentAssinaturaId;
        // Four conditions each make the state inconsistent. The loaded subscription id differs
        // from the chosen one, the current account id differs from contaId, the status is missing,
        // or the status equals 3.
        var loadedStatus = _accountService.CurrentAssinaturaStatusId;
        if (loadedAssinaturaId != selectedId.Value
            || _accountService.CurrentAccountId != contaId
            || !loadedStatus.HasValue
            || loadedStatus.Value == 3)
        {
            Serilog.Log.Error(
                "Estado corrente inconsistente após aplicar a assinatura {AssinaturaId} para a conta {ContaId}",
                selectedId.Value,
                contaId);
            return SubscriptionSelectionOutcome.InconsistentState;
        }

        // Only a switch that reported success and passed every check above reaches Applied.
        return SubscriptionSelectionOutcome.Applied;
    }

    /// <summary>
    /// The loading guard stops a second click from starting another account creation. There is no
    /// case for step 2, so this command does nothing there; step 2 moves on through
    /// TryAdvanceAfterContactValidation.
    /// </summary>
    [RelayCommand]
    private async Task RegisterStepNextAsync()
    {
        if (IsRegisterLoading)
        {
            return;
        }

        ClearRegisterErrors();

        switch (RegisterStep)
        {
            case 1:
                // Local checks and then the remote CNPJ and e-mail duplicate checks must all pass
                // before step 2 opens.
                if (!await ValidateRegisterStep1Async())
                {
                    return;
                }

                // Entering the identity-validation step: ensure a clean slate so no
                // previous/abandoned code or sending state survives (mid-fluxo, login
                // return, or navigating back and forth).
                ResetEmailCodeState();
                ResetFoneCodeState();
                RegisterStep = 2;
                break;

            // Step 3 only creates the account; CreateAccountAsync repeats its own guards.
            case 3:
                await CreateAccountAsync();
                break;
        }
    }

    /// <summary>
    /// Return from Step 2 (validation) to Step 1 to fix CNPJ/Email/DDD/Fone/...
    /// Keeps everything already typed in Step 1 and resets the email and fone
    /// verification state, so a new code must be sent after returning.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReturnToRegisterData))]
    private void ReturnToRegisterData()
    {
        ClearRegisterErrors(); // also nulls EmailVerificationSuccess/WhatsAppVerificationSuccess, so nothing from Step 2 resurfaces
        // The step-1 fields are not reassigned, so their change handlers do not fire. Both flows
        // are reset explicitly, which forces new codes after returning.
        ResetEmailCodeState();
        ResetFoneCodeState();
        RegisterStep = 1;
    }

    /// <summary>
    /// Allowed only on step 2 while nothing is sending, re-checking or creating. The
    /// NotifyCanExecuteChangedFor attributes re-query it when any of these four values change.
    /// </summary>
    private bool CanReturnToRegisterData() =>
        RegisterStep == 2 &&
        !IsEmailVerificationLoading &&
        !IsWhatsAppVerificationLoading &&
        !IsRegisterLoading;

    /// <summary>
    /// Sends an e-mail code for registration. A resend from ResendEmailCodeAsync takes the same
    /// path, including the existence check.
    /// </summary>
    [RelayCommand]
    private async Task SendRegisterEmailCodeAsync()
    {
        // Block interaction while this email's code is sending, and once validated.
        if (IsEmailVerificationLoading || IsEmailValidated)
        {
            return;
        }

        EmailVerificationError = string.Empty;
        HasEmailVerificationError = false;
        EmailVerificationSuccess = string.Empty;
        HasEmailVerificationSuccess = false;

        // Trimmed and lower-cased first, so the format check, the existence check, the send and
        // _sentRegisterEmail all use the same form.
        var email = RegisterEmail.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(email) || !IsValidEmail(email))
        {
            EmailVerificationError = "Informe um e-mail válido.";
            HasEmailVerificationError = true;
            return;
        }

        IsEmailVerificationLoading = true;
        try
        {
            // An address that already belongs to an account never receives a code.
            var exists = await _accountService.EmailExistsAsync(email);
            if (exists)
            {
                EmailVerificationError = "Este e-mail já está cadastrado.";
                HasEmailVerificationError = true;
                IsEmailCodeSent = false;
                _sentRegisterEmail = null;
                return;
            }

            // Stored before the send awaits, so any edit made afterwards is compared against this
            // address. The catch clears it again if the send fails.
            _sentRegisterEmail = email;
            await _emailVerification.SendCodeAsync(email);
            // Clears any previously typed code so that a resend starts with an empty input.
            EmailVerificationCode = string.Empty;
            IsEmailCodeSent = true;
            EmailVerificationSuccess = "Código enviado para o e-mail informado.";
            HasEmailVerificationSuccess = true;
        }
        catch (Exception ex)
        {
            // The connection message is chosen when a TimeoutException or SocketException appears
            // anywhere in the InnerException chain.
            EmailVerificationError = IsNetworkTransportError(ex)
                ? "Não foi possível conectar ao servidor de e-mail. Verifique sua internet e tente novamente."
                : "Erro ao enviar código de e-mail. Tente novamente.";
            HasEmailVerificationError = true;
            IsEmailCodeSent = false;
            _sentRegisterEmail = null;
            Serilog.Log.Error(ex, "Erro ao enviar código de e-mail");
        }
        finally
        {
            IsEmailVerificationLoading = false;
        }
    }

    /// <summary>
    /// The checks run in this order: address still matches, code present, exactly four digits, code
    /// accepted by the service, and the address still unregistered. Only then is the e-mail marked
    /// validated.
    /// </summary>
    [RelayCommand]
    private async Task ValidateRegisterEmailCodeAsync()
    {
        // Block double-validation.
        if (IsEmailVerificationLoading || IsEmailValidated)
        {
            return;
        }

        EmailVerificationError = string.Empty;
        HasEmailVerificationError = false;
        EmailVerificationSuccess = string.Empty;
        HasEmailVerificationSuccess = false;

        var email = RegisterEmail.Trim().ToLowerInvariant();

        // Proactive mid-flow check: editing the email marks the sent code as invalidated.
        // Never mark this email as validated and require a fresh "Enviar código" for the
        // new email flow before validating.
        if (_sentRegisterEmail == null ||
            !string.Equals(email, _sentRegisterEmail, StringComparison.OrdinalIgnoreCase))
        {
            EmailVerificationError = "O e-mail foi alterado. Envie um novo código para o e-mail atual.";
            HasEmailVerificationError = true;
            // Invalidate the fluxo so the next send starts from a clean state.
            ResetEmailCodeState();
            return;
        }

        if (string.IsNullOrWhiteSpace(EmailVerificationCode))
        {
            EmailVerificationError = "Informe o código de verificação.";
            HasEmailVerificationError = true;
            return;
        }

        // Dots are removed first, so "1.234" becomes "1234". E-mail codes are four digits, while
        // fone codes are six.
        var normalizedCode = EmailVerificationCode.Replace(".", "").Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(normalizedCode, @"^\d{4}$"))
        {
            EmailVerificationError = "O código deve conter exatamente 4 dígitos.";
            HasEmailVerificationError = true;
            return;
        }

        // A rejected code keeps the pending state, so the user can type again without resending.
        if (!_emailVerification.VerifyCode(normalizedCode))
        {
            EmailVerificationError = "Código inválido ou expirado."; // also covers mismatch/expired/locked
            HasEmailVerificationError = true;
            return;
        }

        // TOCTOU re-check: the account may have been created between code send and
        // validation (concurrency). Must not allow overwriting the other account.
        IsEmailVerificationLoading = true;
        // While this flag is true, ReturnToRegisterData is disabled and OnRegisterEmailChanged
        // ignores edits.
        try
        {
            var nowExists = await _accountService.EmailExistsAsync(email);
            if (nowExists)
            {
                EmailVerificationError = "Este e-mail já está cadastrado.";
                HasEmailVerificationError = true;
                ResetEmailCodeState();
                return;
            }
        }
        catch (Exception ex)
        {
            // IsEmailCodeSent and _sentRegisterEmail are left as they were, so Validate can be
            // pressed again.
            EmailVerificationError = "Erro ao validar o e-mail. Tente novamente.";
            HasEmailVerificationError = true;
            Serilog.Log.Error(ex, "Erro ao verificar e-mail existente na validação");
            return;
        }
        finally
        {
            IsEmailVerificationLoading = false;
        }

        // Edits made while the re-check was awaiting were ignored by OnRegisterEmailChanged,
        // so the field is compared again before marking it validated.
        if (!string.Equals(RegisterEmail.Trim().ToLowerInvariant(), email, StringComparison.OrdinalIgnoreCase))
        {
            ResetEmailCodeState();
            EmailVerificationError = "O e-mail foi alterado. Envie um novo código para o e-mail atual.";
            HasEmailVerificationError = true;
            return;
        }

        // Once validated, CanEditEmail becomes false and both the validate button and the code
        // input are hidden, through the NotifyPropertyChangedFor attributes.
        IsEmailValidated = true;
        EmailVerificationSuccess = "E-mail validado com sucesso.";
        HasEmailVerificationSuccess = true;
        // Moves on to step 3 only if the fone has also been validated already.
        TryAdvanceAfterContactValidation();
    }

    /// <summary>
    /// Sends a WhatsApp code for the current DDD and fone. ResendWhatsAppCodeAsync uses this same
    /// path.
    /// </summary>
    [RelayCommand]
    private async Task SendRegisterFoneCodeAsync()
    {
        // Block interaction while this fone's code is sending, and once validated.
        if (IsWhatsAppVerificationLoading || IsFoneValidated)
        {
            return;
        }

        WhatsAppVerificationError = string.Empty;
        HasWhatsAppVerificationError = false;
        WhatsAppVerificationSuccess = string.Empty;
        HasWhatsAppVerificationSuccess = false;

        if (string.IsNullOrWhiteSpace(RegisterDdd))
        {
            WhatsAppVerificationError = "Selecione o DDD.";
            HasWhatsAppVerificationError = true;
            return;
        }

        // After stripping non-digits the fone must have exactly nine digits. For example,
        // "98765-4321" becomes "987654321" and passes, while "8765-4321" fails.
        if (string.IsNullOrWhiteSpace(Regex.Replace(RegisterFone, @"\D", "")) ||
            !Regex.IsMatch(Regex.Replace(RegisterFone, @"\D", ""), @"^\d{9}$"))
        {
            WhatsAppVerificationError = "Informe um Fone válido (9 números).";
            HasWhatsAppVerificationError = true;
            return;
        }

        IsWhatsAppVerificationLoading = true;
        try
        {
            // The DDD is non-blank at this point, so this key has the same form BuildFoneKey
            // produces in the change handlers.
            var foneKey = RegisterDdd + Regex.Replace(RegisterFone, @"\D", "");
            var code = _emailVerification.GetCurrentCode();
            // Stored before the send awaits. The catch sets it back to null if the send throws.
            _sentRegisterFoneKey = foneKey;
            await _whatsAppVerification.SendCodeAsync(foneKey, code);
            WhatsAppVerificationCode = string.Empty;
            IsFoneCodeSent = true;
            WhatsAppVerificationSuccess = "Código enviado via WhatsApp.";
            HasWhatsAppVerificationSuccess = true;
        }
        catch (Exception ex)
        {
            // A failed send leaves no pending key, so ValidateRegisterFoneCodeAsync reports a
            // change and resets.
            WhatsAppVerificationError = "Erro ao enviar código de WhatsApp. Tente novamente.";
            HasWhatsAppVerificationError = true;
            IsFoneCodeSent = false;
            _sentRegisterFoneKey = null;
            Serilog.Log.Error(ex, "Erro ao enviar código de WhatsApp");
        }
        finally
        {
            IsWhatsAppVerificationLoading = false;
        }
    }

    /// <summary>
    /// Mirrors the e-mail validation but has no later existence re-check. The key must still match,
    /// the code must be six digits, and the WhatsApp service must accept it.
    /// </summary>
    [RelayCommand]
    private async Task ValidateRegisterFoneCodeAsync()
    {
        // Block double-validation.
        if (IsWhatsAppVerificationLoading || IsFoneValidated)
        {
            return;
        }

        WhatsAppVerificationError = string.Empty;
        HasWhatsAppVerificationError = false;
        WhatsAppVerificationSuccess = string.Empty;
        HasWhatsAppVerificationSuccess = false;

        // The same key rule as BuildFoneKey: empty for a blank DDD, otherwise the DDD followed by
        // the fone digits.
        var currentFoneKey = string.IsNullOrWhiteSpace(RegisterDdd)
            ? string.Empty
            : RegisterDdd + Regex.Replace(RegisterFone ?? string.Empty, @"\D", "");

        if (_sentRegisterFoneKey == null ||
            !string.Equals(currentFoneKey, _sentRegisterFoneKey, StringComparison.Ordinal))
        {
            WhatsAppVerificationError = "O fone foi alterado. Envie um novo código para o fone atual.";
            HasWhatsAppVerificationError = true;
            ResetFoneCodeState();
            return;
        }

        if (string.IsNullOrWhiteSpace(WhatsAppVerificationCode))
        {
            WhatsAppVerificationError = "Informe o código de verificação.";
            HasWhatsAppVerificationError = true;
            return;
        }

        var normalizedCode = WhatsAppVerificationCode.Replace(".", "").Trim();
        // The code must be exactly six digits after dots are removed. For example, "123.456"
        // passes and "12345" fails.
        if (!Regex.IsMatch(normalizedCode, @"^\d{6}$"))
        {
            WhatsAppVerificationError = "O código deve conter exatamente 6 dígitos.";
            HasWhatsAppVerificationError = true;
            return;
        }

        if (!_whatsAppVerification.VerifyCode(normalizedCode))
        {
            WhatsAppVerificationError = "Código inválido ou expirado.";
            HasWhatsAppVerificationError = true;
            return;
        }

        // Setting this flag locks the DDD and fone through CanEditDddFone and hides the validate
        // controls.
        IsFoneValidated = true;
        WhatsAppVerificationSuccess = "Fone validado com sucesso.";
        HasWhatsAppVerificationSuccess = true;
        TryAdvanceAfterContactValidation();

        // The completed task only satisfies the async command signature; nothing above awaits.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Auto-advance ONLY when BOTH email and fone are validated in the current flow.
    /// No-op otherwise — no account is created here; that happens on the explicit
    /// "Criar Conta" command at Step 3.
    /// </summary>
    private void TryAdvanceAfterContactValidation()
    {
        // Whichever validation finishes second moves registration on. If the e-mail is validated
        // first, the user stays on step 2 until the fone is validated too.
        if (IsEmailValidated && IsFoneValidated)
        {
            RegisterStep = 3;
        }
    }

    /// <summary>
    /// Single canonical reset of a fluxo de e-mail. Clears code-sent state, validation
    /// state, the verification code, messages and captured identity, so a fresh
    /// flow can never be validated instantly (e.g. via a stale service flag), and the
    /// user can never return to Step 1 still validated.
    /// Also triggered by editing the email mid-validation; must NOT be gated by loading.
    /// </summary>
    private void ResetEmailCodeState()
    {
        // Only state is changed and RegisterEmail is never written, so OnRegisterEmailChanged is
        // not triggered from here.
        IsEmailCodeSent = false;
        IsEmailValidated = false;
        EmailVerificationCode = string.Empty;
        EmailVerificationError = string.Empty;
        HasEmailVerificationError = false;
        EmailVerificationSuccess = string.Empty;
        HasEmailVerificationSuccess = false;
        _sentRegisterEmail = null;
        // The same service instance also backs password recovery, so this call also discards any
        // code it holds for that flow.
        _emailVerification.Clear();
    }

    /// <summary>
    /// Single canonical reset of a fluxo de Fone/WhatsApp. Same rationale as
    /// <see cref="ResetEmailCodeState"/>.
    /// Also triggered by editing DDD/Fone mid-validation; must NOT be gated by loading.
    /// </summary>
    private void ResetFoneCodeState()
    {
        // Does not write RegisterDdd or RegisterFone, so their change handlers are not re-entered.
        IsFoneCodeSent = false;
        IsFoneValidated = false;
        WhatsAppVerificationCode = string.Empty;
        WhatsAppVerificationError = string.Empty;
        HasWhatsAppVerificationError = false;
        WhatsAppVerificationSuccess = string.Empty;
        HasWhatsAppVerificationSuccess = false;
        _sentRegisterFoneKey = null;
        _whatsAppVerification.Clear();
    }

    /// <summary>
    /// Resending goes through the full send, so the loading and validated guards, the existence
    /// check and clearing the typed code all apply.
    /// </summary>
    [RelayCommand]
    private Task ResendEmailCodeAsync() => SendRegisterEmailCodeAsync();

    [RelayCommand]
    private Task ResendWhatsAppCodeAsync() => SendRegisterFoneCodeAsync();

    /// <summary>
    /// Runs at step 3. It requires both contacts to be validated and the password step to pass,
    /// then creates the account and makes it current.
    /// </summary>
    private async Task CreateAccountAsync()
    {
        // Guards against a second creation starting while one is awaiting.
        if (IsRegisterLoading)
        {
            return;
        }

        // Both contacts must be validated before the account can be created.
        if (!IsEmailValidated || !IsFoneValidated)
        {
            RegisterGeneralError = "Valide o e-mail e o fone antes de criar a conta.";
            HasRegisterGeneralError = true;
            return;
        }

        // Final password validation; the registration data was already validated in step 1.
        if (!ValidatePasswordStep())
        {
            return;
        }

        IsRegisterLoading = true;
        HasRegisterGeneralError = false;

        using var timer = _actionLog.BeginAction("Register", nameof(LoginViewModel));
        try
        {
            // The selected DDD text is resolved to its database id. A missing id stops creation
            // before anything is written.
            var dddId = await _accountService.GetDddIdAsync(RegisterDdd);
            if (!dddId.HasValue)
            {
                RegisterGeneralError = "DDD inválido. Selecione um DDD válido.";
                HasRegisterGeneralError = true;
                return;
            }

            // Normalize returning null stops creation; its non-null result is the CNPJ value sent
            // to the service.
            var cnpjNormalized = CnpjValidator.Normalize(RegisterCnpj);
            if (cnpjNormalized == null)
            {
                RegisterGeneralError = "CNPJ contém caracteres inválidos.";
                HasRegisterGeneralError = true;
                return;
            }

            // Stored in the same form as the verified fone key, the DDD followed by nine digits.
            var foneCompleto = RegisterDdd + Regex.Replace(RegisterFone, @"\D", "");
            var hashedPassword = PasswordHelper.HashPassword(RegisterPassword);
            var identity = await _computerIdentity.GetOrCreateIdentityAsync();

            // Company names are trimmed and upper-cased and the e-mail is lower-cased. Both
            // identity ids link the account to this machine.
            var account = await _accountService.CreateAccountAsync(
                cnpjNormalized,
                RegisterRazaoSocial.Trim().ToUpperInvariant(),
                RegisterNomeFantasia.Trim().ToUpperInvariant(),
                RegisterMunicipioId,
                RegisterEmail.Trim().ToLowerInvariant(),
                foneCompleto,
                hashedPassword,
                identity.CodeId,
                identity.PassId);

            // A null account is reported as a CNPJ or e-mail that is already registered.
            if (account == null)
            {
                RegisterGeneralError = "CNPJ ou e-mail já está cadastrado no banco de dados.";
                HasRegisterGeneralError = true;
                return;
            }

            // The new account becomes current and the event is raised directly. Unlike LoginAsync,
            // no subscription selection happens after registration.
            IsRegisterSuccess = true;
            await _accountService.SetCurrentAccountAsync(account);
            AuthenticationSucceeded?.Invoke(account);
            timer.Complete();
        }
        catch (Exception ex)
        {
            // Any exception, from the DDD lookup through account creation, keeps the user on step
            // 3 with the data intact.
            timer.Fail(ex);
            RegisterGeneralError = "Não foi possível concluir o cadastro. Verifique a configuração do banco de dados e tente novamente.";
            HasRegisterGeneralError = true;
            Serilog.Log.Error(ex, "Erro no registro");
        }
        finally
        {
            IsRegisterLoading = false;
        }
    }

    /// <summary>
    /// Both fields are always checked, so the e-mail and password errors can appear together. The
    /// e-mail is checked untrimmed, so a leading or trailing space fails the format check.
    /// </summary>
    private bool ValidateLoginFields()
    {
        var valid = true;

        if (string.IsNullOrWhiteSpace(LoginEmail))
        {
            LoginEmailError = "Informe o e-mail.";
            HasLoginEmailError = true;
            valid = false;
        }
        else if (!IsValidEmail(LoginEmail))
        {
            LoginEmailError = "Informe um e-mail válido.";
            HasLoginEmailError = true;
            valid = false;
        }

        if (string.IsNullOrWhiteSpace(LoginPassword))
        {
            LoginPasswordError = "Informe a senha.";
            HasLoginPasswordError = true;
            valid = false;
        }
        else if (LoginPassword.Length < 8)
        {
            LoginPasswordError = "A senha deve ter no mínimo 8 caracteres.";
            HasLoginPasswordError = true;
            valid = false;
        }

        return valid;
    }

    /// <summary>
    /// Runs in two phases. First every local field check runs and records its own error. Only if
    /// all of them pass are the remote CNPJ and e-mail duplicate checks made, and these stop at the
    /// first failure.
    /// </summary>
    private async Task<bool> ValidateRegisterStep1Async()
    {
        var valid = true;

        // CNPJ checks run in order: present, Normalize succeeds, then IsValid. Only the first
        // failing check shows its message.
        if (string.IsNullOrWhiteSpace(RegisterCnpj))
        {
            RegisterCnpjError = "Informe o CNPJ.";
            HasRegisterCnpjError = true;
            valid = false;
        }
        else if (CnpjValidator.Normalize(RegisterCnpj) == null)
        {
            RegisterCnpjError = "CNPJ contém caracteres inválidos. Use apenas letras, números, pontos, traço e barra.";
            HasRegisterCnpjError = true;
            valid = false;
        }
        else if (!CnpjValidator.IsValid(RegisterCnpj))
        {
            RegisterCnpjError = "Informe um CNPJ válido.";
            HasRegisterCnpjError = true;
            valid = false;
        }

        if (string.IsNullOrWhiteSpace(RegisterRazaoSocial))
        {
            RegisterRazaoSocialError = "Informe a Razão Social.";
            HasRegisterRazaoSocialError = true;
            valid = false;
        }
        else if (RegisterRazaoSocial.Trim().Length > 50)
        {
            // Length is counted after trimming, so 50 characters plus surrounding spaces are
            // accepted, while 51 characters are rejected.
            RegisterRazaoSocialError = "A Razão Social deve ter no máximo 50 caracteres.";
            HasRegisterRazaoSocialError = true;
            valid = false;
        }

        if (string.IsNullOrWhiteSpace(RegisterNomeFantasia))
        {
            RegisterNomeFantasiaError = "Informe o Nome Fantasia.";
            HasRegisterNomeFantasiaError = true;
            valid = false;
        }
        else if (RegisterNomeFantasia.Trim().Length > 50)
        {
            RegisterNomeFantasiaError = "O Nome Fantasia deve ter no máximo 50 caracteres.";
            HasRegisterNomeFantasiaError = true;
            valid = false;
        }

        // Only the id is checked; it is set exclusively by the municipio dialog.
        if (!RegisterMunicipioId.HasValue)
        {
            RegisterMunicipioError = "Selecione o Município.";
            HasRegisterMunicipioError = true;
            valid = false;
        }

        // The raw value is checked here, so an address with surrounding spaces fails IsValidEmail,
        // even though later steps trim it.
        if (string.IsNullOrWhiteSpace(RegisterEmail))
        {
            RegisterEmailError = "Informe o e-mail.";
            HasRegisterEmailError = true;
            valid = false;
        }
        else if (!IsValidEmail(RegisterEmail))
        {
            RegisterEmailError = "Informe um e-mail válido.";
            HasRegisterEmailError = true;
            valid = false;
        }

        if (string.IsNullOrWhiteSpace(RegisterDdd))
        {
            RegisterDddError = "Selecione o DDD.";
            HasRegisterDddError = true;
            valid = false;
        }

        // Digits are extracted first. "(98) 765-4321" becomes "987654321" and passes, and a result
        // of eight or ten digits fails.
        var foneDigits = Regex.Replace(RegisterFone, @"\D", "");
        if (string.IsNullOrWhiteSpace(foneDigits))
        {
            RegisterFoneError = "Informe o Fone.";
            HasRegisterFoneError = true;
            valid = false;
        }
        else if (!Regex.IsMatch(foneDigits, @"^\d{9}$"))
        {
            RegisterFoneError = "Informe um Fone válido (9 números, sem letras ou caracteres especiais).";
            HasRegisterFoneError = true;
            valid = false;
        }

        // Terms acceptance is checked here only; later steps do not re-check it.
        if (!AcceptTerms)
        {
            RegisterTermsError = "Aceite os termos de uso para continuar.";
            HasRegisterTermsError = true;
            valid = false;
        }

        if (!valid)
        {
            return false;
        }

        // The timer covers only the remote duplicate checks.
        using var timer = _actionLog.BeginAction("ValidateRegisterStep1", nameof(LoginViewModel));
        try
        {
            // Normalized again because the lookup needs the normalized value. The local checks
            // have already rejected a null result.
            var cnpjNormalized = CnpjValidator.Normalize(RegisterCnpj);
            if (cnpjNormalized == null)
            {
                RegisterCnpjError = "CNPJ contém caracteres inválidos.";
                HasRegisterCnpjError = true;
                return false;
            }

            // The CNPJ is checked before the e-mail, so when both already exist only the CNPJ
            // error appears.
            var cnpjExists = await _accountService.CnpjExistsAsync(cnpjNormalized);
            if (cnpjExists)
            {
                RegisterCnpjError = "Este CNPJ já está cadastrado.";
                HasRegisterCnpjError = true;
                return false;
            }

            var emailExists = await _accountService.EmailExistsAsync(RegisterEmail.Trim().ToLowerInvariant());
            if (emailExists)
            {
                RegisterEmailError = "Este e-mail já está cadastrado.";
                HasRegisterEmailError = true;
                return false;
            }
        }
        catch (Exception ex)
        {
            // A lookup failure shows a general error and keeps the user on step 1.
            Serilog.Log.Error(ex, "Erro ao validar dados cadastrais");
            RegisterGeneralError = "Erro ao validar dados. Tente novamente.";
            HasRegisterGeneralError = true;
            return false;
        }

        // Completed only when both duplicate checks pass; the early false returns dispose the
        // timer without completing it.
        timer.Complete();

        return true;
    }

    /// <summary>
    /// Applies the same rules as the recovery reset: at least 8 characters, and a confirmation that
    /// matches exactly. Both fields are always checked.
    /// </summary>
    private bool ValidatePasswordStep()
    {
        var valid = true;

        if (string.IsNullOrWhiteSpace(RegisterPassword))
        {
            RegisterPasswordError = "Informe a senha.";
            HasRegisterPasswordError = true;
            valid = false;
        }
        else if (RegisterPassword.Length < 8)
        {
            RegisterPasswordError = "A senha deve ter no mínimo 8 caracteres.";
            HasRegisterPasswordError = true;
            valid = false;
        }

        if (string.IsNullOrWhiteSpace(RegisterConfirmPassword))
        {
            RegisterConfirmPasswordError = "Confirme a senha.";
            HasRegisterConfirmPasswordError = true;
            valid = false;
        }
        else if (RegisterPassword != RegisterConfirmPassword)
        {
            RegisterConfirmPasswordError = "As senhas não coincidem.";
            HasRegisterConfirmPasswordError = true;
            valid = false;
        }

        return valid;
    }

    /// <summary>
    /// Removing spaces reassigns the property, which calls this handler once more. The second call
    /// finds no space and stops, so "ab cd" becomes "abcd".
    /// </summary>
    partial void OnRegisterPasswordChanged(string value)
    {
        if (value.Contains(' '))
        {
            RegisterPassword = value.Replace(" ", string.Empty);
        }
    }

    /// <summary>
    /// Same stripping for the confirmation, so the exact comparison in ValidatePasswordStep sees
    /// both values without spaces.
    /// </summary>
    partial void OnRegisterConfirmPasswordChanged(string value)
    {
        if (value.Contains(' '))
        {
            RegisterConfirmPassword = value.Replace(" ", string.Empty);
        }
    }

    /// <summary>
    /// Also clears IsLoginInvalid and IsLoginSuccess, so a new attempt starts with no leftover
    /// state.
    /// </summary>
    private void ClearLoginErrors()
    {
        LoginEmailError = string.Empty;
        HasLoginEmailError = false;
        LoginPasswordError = string.Empty;
        HasLoginPasswordError = false;
        LoginGeneralError = string.Empty;
        HasLoginGeneralError = false;
        IsLoginInvalid = false;
        IsLoginSuccess = false;
    }

    /// <summary>
    /// Clears messages only. IsEmailCodeSent, IsFoneCodeSent and both validated flags are left as
    /// they are.
    /// </summary>
    private void ClearRegisterErrors()
    {
        RegisterCnpjError = string.Empty;
        HasRegisterCnpjError = false;
        RegisterRazaoSocialError = string.Empty;
        HasRegisterRazaoSocialError = false;
        RegisterNomeFantasiaError = string.Empty;
        HasRegisterNomeFantasiaError = false;
        RegisterMunicipioError = string.Empty;
        HasRegisterMunicipioError = false;
        RegisterEmailError = string.Empty;
        HasRegisterEmailError = false;
        RegisterDddError = string.Empty;
        HasRegisterDddError = false;
        RegisterFoneError = string.Empty;
        HasRegisterFoneError = false;
        RegisterTermsError = string.Empty;
        HasRegisterTermsError = false;
        RegisterGeneralError = string.Empty;
        HasRegisterGeneralError = false;
        // Verification messages
        EmailVerificationError = string.Empty;
        HasEmailVerificationError = false;
        EmailVerificationSuccess = string.Empty;
        HasEmailVerificationSuccess = false;
        WhatsAppVerificationError = string.Empty;
        HasWhatsAppVerificationError = false;
        WhatsAppVerificationSuccess = string.Empty;
        HasWhatsAppVerificationSuccess = false;
        RegisterPasswordError = string.Empty;
        HasRegisterPasswordError = false;
        RegisterConfirmPasswordError = string.Empty;
        HasRegisterConfirmPasswordError = false;
    }

    /// <summary>
    /// Does more than clear messages: it resets both verification flows and empties both
    /// registration password fields. Every caller therefore also drops the typed registration
    /// passwords.
    /// </summary>
    private void ClearAllErrors()
    {
        ClearLoginErrors();
        ClearRegisterErrors();
        ShowForgotPasswordMessage = false;
        ForgotPasswordMessage = string.Empty;
        IsLoginSuccess = false;
        IsRegisterSuccess = false;
        ResetEmailCodeState();
        ResetFoneCodeState();
        // Assigning empty strings runs the space-stripping handlers, which find no space and do
        // nothing.
        RegisterPassword = string.Empty;
        RegisterConfirmPassword = string.Empty;
    }

    private static bool IsValidEmail(string email)
    {
        return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    }

    /// <summary>
    /// Walks the InnerException chain from the outermost exception. A wrapper whose inner exception
    /// is a SocketException or TimeoutException therefore counts as a transport error.
    /// </summary>
    private static bool IsNetworkTransportError(Exception ex)
    {
        Exception? current = ex;
        while (current != null)
        {
            if (current is TimeoutException || current is System.Net.Sockets.SocketException)
            {
                return true;
            }
            current = current.InnerException;
        }
        return false;
    }
}
