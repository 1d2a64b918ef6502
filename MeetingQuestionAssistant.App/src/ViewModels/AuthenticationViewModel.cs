/*
 * Runs the sign-in and sign-up screen. Every attempt goes through AuthenticateAsync, which checks
 * the input and calls the authentication service. Then one of four things happens: an
 * email-confirmation notice is shown, credentials are saved and beta entitlement is checked, a
 * cached local session is used when the network or service fails, or an error is shown.
 * AccessGranted is raised only when entitlement is Active online, or offline from an Active cached
 * session still inside OfflineGracePeriod. IsBusy gates all five commands and controls the loading
 * text. Passwords arrive through SetPassword and SetConfirmPassword and are cleared after every
 * attempt.
 */
using MeetingQuestionAssistant.App.Services;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using Microsoft.Extensions.Logging;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed class AuthenticationViewModel : ObservableObject
{
    /// <summary>
    /// How long after LastVerifiedAtUtc a cached session can grant offline access. A session
    /// verified at noon on one day works offline until just before noon seven days later.
    /// </summary>
    public static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(7);

    private readonly IAuthenticationService _authenticationService;
    private readonly IBetaEntitlementService _betaEntitlementService;
    private readonly IAuthSessionStore _sessionStore;
    private readonly ISavedLoginCredentialStore _savedLoginCredentialStore;
    private readonly ILogger<AuthenticationViewModel> _logger;

    private bool _isSignUpMode;
    private bool _isBusy;
    private bool _isStatusError;
    private DateTimeOffset? _currentExpirationDateUtc;
    private AuthSession? _currentSession;
    private string _email = string.Empty;
    private string _password = string.Empty;
    private string _confirmPassword = string.Empty;
    private string _statusMessage = string.Empty;
    private string _loadingMessage = string.Empty;
    private string _currentUserEmail = string.Empty;
    /// <summary>
    /// Starts as NotVerified, so before any check the status title falls to the default "Access
    /// status" and the expiration text is empty.
    /// </summary>
    private BetaEntitlementStatus _currentEntitlementStatus = BetaEntitlementStatus.NotVerified;

    public AuthenticationViewModel(
        IAuthenticationService authenticationService,
        IBetaEntitlementService betaEntitlementService,
        IAuthSessionStore sessionStore,
        ISavedLoginCredentialStore savedLoginCredentialStore,
        ILogger<AuthenticationViewModel> logger)
    {
        _authenticationService = authenticationService;
        _betaEntitlementService = betaEntitlementService;
        _sessionStore = sessionStore;
        _savedLoginCredentialStore = savedLoginCredentialStore;
        _logger = logger;

        // Every command can run only while IsBusy is false, so the IsBusy setter must raise
        // CanExecuteChanged on all five.
        SignInCommand = new AsyncRelayCommand(SignInAsync, () => !IsBusy);
        CreateAccountCommand = new AsyncRelayCommand(CreateAccountAsync, () => !IsBusy);
        SwitchToSignInCommand = new RelayCommand(() => IsSignUpMode = false, () => !IsBusy);
        SwitchToSignUpCommand = new RelayCommand(() => IsSignUpMode = true, () => !IsBusy);
        SignOutCommand = new RelayCommand(SignOut, () => !IsBusy);
    }

    public event EventHandler? AccessGranted;

    public event EventHandler? SignedOut;

    public AsyncRelayCommand SignInCommand { get; }
    public AsyncRelayCommand CreateAccountCommand { get; }
    public RelayCommand SwitchToSignInCommand { get; }
    public RelayCommand SwitchToSignUpCommand { get; }
    public RelayCommand SignOutCommand { get; }

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public bool IsSignUpMode
    {
        get => _isSignUpMode;
        set
        {
            // These side effects run only when SetProperty reports a change. They refresh the
            // derived IsSignInMode and clear any message left over from the other mode.
            if (SetProperty(ref _isSignUpMode, value))
            {
                OnPropertyChanged(nameof(IsSignInMode));
                ClearStatus();
            }
        }
    }

    public bool IsSignInMode => !IsSignUpMode;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                SignInCommand.RaiseCanExecuteChanged();
                CreateAccountCommand.RaiseCanExecuteChanged();
                SwitchToSignInCommand.RaiseCanExecuteChanged();
                SwitchToSignUpCommand.RaiseCanExecuteChanged();
                SignOutCommand.RaiseCanExecuteChanged();
                // AuthenticationStatus is derived from IsBusy, so it has to be re-notified here.
                OnPropertyChanged(nameof(AuthenticationStatus));
            }
        }
    }

    /// <summary>
    /// _loadingMessage is kept after an attempt ends but is shown only while busy.
    /// </summary>
    public string AuthenticationStatus => IsBusy ? _loadingMessage : string.Empty;

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool IsStatusError
    {
        get => _isStatusError;
        private set => SetProperty(ref _isStatusError, value);
    }

    public string CurrentUserEmail => _currentUserEmail;

    internal AuthSession? CurrentSession => _currentSession;

    public string AccessTypeLabel => "Beta Access";

    public string AccessStatusTitle =>
        _currentEntitlementStatus switch
        {
            BetaEntitlementStatus.ApprovedPending => "Pending approval",
            BetaEntitlementStatus.Active => "Beta Access",
            BetaEntitlementStatus.Expired => "Access expired",
            BetaEntitlementStatus.NotApproved => "Access unavailable",
            _ => "Access status"
        };

    public string AccessStatusDescription =>
        _currentEntitlementStatus switch
        {
            BetaEntitlementStatus.ApprovedPending => "Your beta access is currently pending approval.",
            BetaEntitlementStatus.Active => "Active",
            BetaEntitlementStatus.Expired => "Your beta access has expired.",
            BetaEntitlementStatus.NotApproved => "Beta access is not currently available.",
            _ => "Access is being checked."
        };

    /// <summary>
    /// Text appears only for Active. With an expiration it shows the local month name, day and
    /// year; without one it shows "No expiration date".
    /// </summary>
    public string AccessExpirationDisplay =>
        _currentEntitlementStatus == BetaEntitlementStatus.Active
            ? _currentExpirationDateUtc is { } expirationDateUtc
                ? $"Active until {expirationDateUtc.ToLocalTime():MMMM d, yyyy}"
                : "No expiration date"
            : string.Empty;

    public void SignOut()
    {
        // Ignored while an attempt is running, so state is not cleared under an operation that may
        // still raise AccessGranted.
        if (IsBusy)
        {
            return;
        }

        _sessionStore.Clear();
        _password = string.Empty;
        _confirmPassword = string.Empty;
        // The sign-in form is refilled with the saved email. If loading fails, the result is null
        // and the field becomes empty.
        var savedCredentials = LoadSavedCredentialsSafely();
        Email = savedCredentials?.Email ?? string.Empty;
        _currentUserEmail = string.Empty;
        _currentSession = null;
        _currentEntitlementStatus = BetaEntitlementStatus.NotVerified;
        _currentExpirationDateUtc = null;
        // The account fields were written directly, so their dependent properties are notified by
        // hand.
        OnPropertyChanged(nameof(CurrentUserEmail));
        OnPropertyChanged(nameof(AccessStatusTitle));
        OnPropertyChanged(nameof(AccessStatusDescription));
        OnPropertyChanged(nameof(AccessExpirationDisplay));
        ClearStatus();
        // Raised last, so handlers see fully cleared state.
        SignedOut?.Invoke(this, EventArgs.Empty);
    }

    public void SetPassword(string password)
    {
        _password = password;
    }

    public void SetConfirmPassword(string password)
    {
        _confirmPassword = password;
    }

    /// <summary>
    /// Sets Email as a side effect and returns the saved password, or empty if none exists or
    /// loading fails. The password is not stored here, so the caller must pass it back through
    /// SetPassword before signing in.
    /// </summary>
    public string LoadSavedPasswordForPrefill()
    {
        var credentials = LoadSavedCredentialsSafely();
        Email = credentials?.Email ?? string.Empty;
        return credentials?.Password ?? string.Empty;
    }

    private async Task SignInAsync()
    {
        await AuthenticateAsync(
            () => _authenticationService.SignInAsync(Email, _password),
            "Verifying your account...",
            "Unable to sign in. Please check your email and password and try again.");
    }

    private async Task CreateAccountAsync()
    {
        // The comparison is exact and case-sensitive. On a mismatch the attempt stops before the
        // busy state, and the service is never called.
        if (!string.Equals(_password, _confirmPassword, StringComparison.Ordinal))
        {
            SetStatus("The passwords do not match.", isError: true);
            return;
        }

        await AuthenticateAsync(
            () => _authenticationService.SignUpAsync(Email, _password),
            "Creating your account...",
            "We couldn't create your account. Please check your details and try again.");
    }

    private async Task AuthenticateAsync(
        Func<Task<AuthenticationOperationResult>> operation,
        string loadingMessage,
        string unexpectedFailureMessage)
    {
        // Old messages are cleared first. The empty check covers only Email and the password, not
        // the confirmation.
        ClearStatus();
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(_password))
        {
            SetStatus("Enter your email and password to continue.", isError: true);
            return;
        }

        // The message is set before IsBusy turns true, so the new text is what appears when the UI
        // becomes busy.
        SetLoadingMessage(loadingMessage);
        IsBusy = true;
        try
        {
            var result = await operation();
            // This result wins even if other fields are set. IsSignUpMode must change before
            // SetStatus because its setter clears the status.
            if (result.RequiresEmailConfirmation)
            {
                IsSignUpMode = false;
                SetStatus(result.UserMessage, isError: false);
                return;
            }

            // Credentials are saved as soon as a session exists, even if the entitlement check
            // that follows does not return Active.
            if (result.Session is { } session)
            {
                SaveCredentialsAfterSuccessfulAuthentication();
                await VerifyEntitlementAndContinueAsync(session);
                return;
            }

            // When there is no session, a local fallback is tried only for network or service
            // failures; otherwise the service's message is shown as an error.
            if (TryContinueOfflineAfterExplicitSignIn(result))
            {
                return;
            }

            SetStatus(result.UserMessage, isError: true);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Helper Bot authentication failed.");
            SetStatus(unexpectedFailureMessage, isError: true);
        }
        finally
        {
            // Runs on every outcome, so each attempt needs the passwords entered again. Clearing
            // IsBusy re-enables the commands.
            _password = string.Empty;
            _confirmPassword = string.Empty;
            IsBusy = false;
        }
    }

    private async Task VerifyEntitlementAndContinueAsync(AuthSession session)
    {
        SetLoadingMessage("Checking your Helper Bot access...");
        // Account state is set whatever the status, so pending, expired or unapproved access shows
        // on screen.
        var access = await _betaEntitlementService.CheckAsync(session);
        SetAccountState(session.User.Email, access.Status, access.ExpirationDateUtc);
        if (access.Status == BetaEntitlementStatus.Active)
        {
            // Only the Active path keeps the session in memory and stores it stamped with the
            // current time, which starts the offline grace window.
            _currentSession = session;
            _sessionStore.Save(session, access, DateTimeOffset.UtcNow);
            SetStatus(string.Empty, isError: false);
            AccessGranted?.Invoke(this, EventArgs.Empty);
            return;
        }

        // A non-Active result removes the stored session so the offline fallback cannot reuse it.
        // Pending approval is shown as information, every other status as an error.
        _sessionStore.Clear();
        SetStatus(access.UserMessage, access.Status != BetaEntitlementStatus.ApprovedPending);
    }

    private void SaveCredentialsAfterSuccessfulAuthentication()
    {
        try
        {
            // A save failure is logged and ignored, and the sign-in continues.
            _savedLoginCredentialStore.Save(Email, _password);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Saving protected Helper Bot sign-in details failed.");
        }
    }

    private bool TryContinueOfflineAfterExplicitSignIn(AuthenticationOperationResult result)
    {
        if (result.FailureKind is not (AuthenticationFailureKind.NetworkFailure or AuthenticationFailureKind.ServiceUnavailable))
        {
            return false;
        }

        try
        {
            var localSession = _sessionStore.Load();
            if (localSession is null ||
                !string.Equals(localSession.Email, Email, StringComparison.OrdinalIgnoreCase) ||
                !CanUseOffline(localSession, result.FailureKind, DateTimeOffset.UtcNow))
            {
                return false;
            }

            // Uses the cached status and expiry. _currentSession is left unset, so CurrentSession
            // stays null during offline access.
            SetAccountState(
                localSession.Email,
                localSession.CachedEntitlementStatus,
                localSession.CachedEntitlementExpirationUtc);
            // The deadline shown is LastVerifiedAtUtc plus seven days, as a short date.
            SetStatus(
                $"You're offline. Temporary access is available until {localSession.LastVerifiedAtUtc.Add(OfflineGracePeriod):d}.",
                isError: false);
            AccessGranted?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception)
        {
            // Any failure to read the stored session counts as no offline access, and the caller
            // shows the service's error message.
            return false;
        }
    }

    private static bool CanUseOffline(
        LocalAuthSession session,
        AuthenticationFailureKind failureKind,
        DateTimeOffset nowUtc)
    {
        // All conditions must hold and every comparison is strict. Verified six days ago, Active,
        // no expiry: allowed. At exactly seven days the deadline equals now: denied.
        return failureKind is AuthenticationFailureKind.NetworkFailure or AuthenticationFailureKind.ServiceUnavailable &&
            session.CachedEntitlementStatus == BetaEntitlementStatus.Active &&
            session.LastVerifiedAtUtc.Add(OfflineGracePeriod) > nowUtc &&
            (session.CachedEntitlementExpirationUtc is null ||
             session.CachedEntitlementExpirationUtc > nowUtc);
    }

    /// <summary>
    /// Any exception becomes null, which callers treat as nothing saved.
    /// </summary>
    private SavedLoginCredentials? LoadSavedCredentialsSafely()
    {
        try
        {
            return _savedLoginCredentialStore.Load();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void ClearStatus()
    {
        SetStatus(string.Empty, isError: false);
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        IsStatusError = isError;
    }

    private void SetLoadingMessage(string message)
    {
        _loadingMessage = message;
        OnPropertyChanged(nameof(AuthenticationStatus));
    }

    private void SetAccountState(
        string? email,
        BetaEntitlementStatus status,
        DateTimeOffset? expirationDateUtc)
    {
        // A null email becomes empty, so CurrentUserEmail is never null.
        _currentUserEmail = email ?? string.Empty;
        _currentEntitlementStatus = status;
        _currentExpirationDateUtc = expirationDateUtc;
        OnPropertyChanged(nameof(CurrentUserEmail));
        OnPropertyChanged(nameof(AccessStatusTitle));
        OnPropertyChanged(nameof(AccessStatusDescription));
        OnPropertyChanged(nameof(AccessExpirationDisplay));
    }

}
