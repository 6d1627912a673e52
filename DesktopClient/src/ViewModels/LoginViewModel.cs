/*
 * Signs the user in and, when the backend asks for it, walks them through a two-factor challenge.
 * Saved credentials and a trusted-device token come from credential storage and are written back
 * to it, and the local mode flag is mirrored into app settings. A login that needs a second factor
 * stores a session token and a challenge. The verify, switch, resend and cancel commands then all
 * act on that shared state. IsLoggingIn marks a request in flight and gates every command except
 * cancel. Each request method resets it in a finally block, and exceptions thrown by the commands
 * are shown as ErrorMessage.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using DesktopClient.Api;
using DesktopClient.Orchestration;
using DesktopClient.Services;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DesktopClient.ViewModels;

public class LoginViewModel : ViewModelBase
{
    private readonly SmartSdrClient _client;
    private readonly ICredentialStorage _credentialStorage;
    private readonly IAppSettingsService _appSettings;
    /// <summary>
    /// Set when login requires a second factor. While it is null, verifying reports an error and
    /// switching or resending does nothing. It is cleared on cancel, on a successful verify and
    /// when the backend ends the session.
    /// </summary>
    private string? _twoFactorSessionToken;
    /// <summary>
    /// Starts as a default challenge so canVerifyCode can call IsPlausibleCode before any login.
    /// ShowChallenge is the only place that replaces it.
    /// </summary>
    private TwoFactorChallenge _twoFactorChallenge = new();

    [Reactive] public string Email { get; set; }
    [Reactive] public string Password { get; set; }
    [Reactive] public bool RememberMe { get; set; }
    [Reactive] public bool IsLoggingIn { get; set; }
    [Reactive] public string? ErrorMessage { get; set; }
    [Reactive] public bool LocalSmartSdrMode { get; set; }
    [Reactive] public bool ShowTwoFactorEntry { get; set; }
    [Reactive] public string TwoFactorCode { get; set; }
    [Reactive] public string TwoFactorPrompt { get; set; }
    /// <summary>
    /// What the entry field is called. Follows the selected delivery method.
    /// </summary>
    [Reactive] public string TwoFactorCodeLabel { get; set; } = "Code";
    [Reactive] public string TwoFactorCodeWatermark { get; set; } = "000000";

    /// <summary>
    /// Non-blocking advice about the current delivery method.
    /// </summary>
    [Reactive] public string? TwoFactorNotice { get; set; }

    /// <summary>
    /// Whether the challenge can be re-sent at all.
    /// </summary>
    [Reactive] public bool CanResendTwoFactorCode { get; set; }

    /// <summary>
    /// Delivery destinations the signed-in account can still switch to.
    /// Empty when the current option is the only one.
    /// </summary>
    public ObservableCollection<TwoFactorMethodChoice> TwoFactorAlternatives { get; } = [];
    /// <summary>
    /// The local-mode checkbox is offered only when not running on Windows.
    /// </summary>
    public bool ShowLocalModeOption => !OperatingSystem.IsWindows();

    public ReactiveCommand<Unit, bool> LoginCommand { get; }
    public ReactiveCommand<string, Unit> SwitchTwoFactorMethodCommand { get; }
    public ReactiveCommand<Unit, Unit> ResendTwoFactorCodeCommand { get; }
    public ReactiveCommand<Unit, bool> VerifyTwoFactorCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelTwoFactorCommand { get; }

    public LoginViewModel(SmartSdrClient client, ICredentialStorage credentialStorage, IAppSettingsService appSettings)
    {
        Email = string.Empty;
        Password = string.Empty;
        TwoFactorCode = string.Empty;
        TwoFactorPrompt = string.Empty;

        _client = client;
        _credentialStorage = credentialStorage;
        _appSettings = appSettings;

        LoadSavedCredentials();
        // The saved value is loaded before the subscription. WhenAnyValue emits the current value
        // at once, so the first write back to settings stores the same value.
        LocalSmartSdrMode = _appSettings.LocalSmartSdrMode;
        this.WhenAnyValue(x => x.LocalSmartSdrMode)
            .Subscribe(value => _appSettings.LocalSmartSdrMode = value);

        // Login is blocked while the 2FA panel is open, so a second login cannot overwrite an
        // active session token.
        var canLogin = this.WhenAnyValue(
            x => x.Email, x => x.Password, x => x.IsLoggingIn, x => x.ShowTwoFactorEntry,
            (email, password, isLoggingIn, show2fa) =>
                !string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(password)
                && !isLoggingIn && !show2fa);
        LoginCommand = ReactiveCommand.CreateFromTask<bool>(DoLoginAsync, canLogin);
        // Failures from the task, such as network errors, arrive here instead of escaping. They
        // are shown on the UI thread.
        LoginCommand.ThrownExceptions
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(ex =>
            {
                ErrorMessage = ex.Message;
                IsLoggingIn = false;
            });

        // Whether a code is acceptable is decided by whichever challenge is current, since the
        // lambda reads the field each time it runs.
        var canVerifyCode = this.WhenAnyValue(
            x => x.TwoFactorCode,
            x => x.IsLoggingIn,
            (code, isLoggingIn) => _twoFactorChallenge.IsPlausibleCode(code) && !isLoggingIn);
        VerifyTwoFactorCommand = ReactiveCommand.CreateFromTask<bool>(DoVerifyTwoFactorAsync, canVerifyCode);
        VerifyTwoFactorCommand.ThrownExceptions
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(ex =>
            {
                ErrorMessage = ex.Message;
                IsLoggingIn = false;
            });

        // These may go to the backend, so they must not run while another request
        // is already in flight. Resending the current channel is the same as
        // switching to that channel.
        var canSwitchChannel = this.WhenAnyValue(x => x.IsLoggingIn, busy => !busy);
        SwitchTwoFactorMethodCommand = ReactiveCommand.CreateFromTask<string>(
            DoSwitchTwoFactorMethodAsync, canSwitchChannel);
        // Resend reuses the switch path with the current method, so it follows the same
        // local-or-backend decision.
        ResendTwoFactorCodeCommand = ReactiveCommand.CreateFromTask(
            ct => DoSwitchTwoFactorMethodAsync(_twoFactorChallenge.Method, ct), canSwitchChannel);

        // Switch and resend share one error handler.
        foreach (var exceptions in new[]
        {
            SwitchTwoFactorMethodCommand.ThrownExceptions,
            ResendTwoFactorCodeCommand.ThrownExceptions,
        })
        {
            exceptions.ObserveOn(RxApp.MainThreadScheduler).Subscribe(ex =>
            {
                ErrorMessage = ex.Message;
                IsLoggingIn = false;
            });
        }

        // Hiding the panel re-enables Login, and dropping the token turns any later verify or
        // switch into a no-op. The old challenge stays until the next ShowChallenge replaces it.
        CancelTwoFactorCommand = ReactiveCommand.Create(() =>
        {
            ShowTwoFactorEntry = false;
            TwoFactorCode = string.Empty;
            _twoFactorSessionToken = null;
            ErrorMessage = null;
        });
    }

    private void LoadSavedCredentials()
    {
        // Fields are filled and RememberMe ticked only when both values are present; a partial
        // pair is ignored.
        var (email, password) = _credentialStorage.LoadCredentials();
        if (email != null && password != null)
        {
            Email = email;
            Password = password;
            RememberMe = true;
        }
    }

    private async Task<bool> DoLoginAsync(CancellationToken cancellationToken)
    {
        IsLoggingIn = true;
        ErrorMessage = null;
        try
        {
            // The token saved after an earlier successful verify is sent with every login.
            var trustedToken = _credentialStorage.LoadTrustedDeviceToken();
            var result = await _client.LoginAsync(Email, Password, trustedToken, cancellationToken);

            if (result.RequiresTwoFactor)
            {
                _twoFactorSessionToken = result.TwoFactorSessionToken;
                // A missing challenge falls back to a default one so the panel always has
                // something to show.
                ShowChallenge(result.TwoFactorChallenge ?? new TwoFactorChallenge());
                ShowTwoFactorEntry = true;
                ErrorMessage = null;
                // False means the sign-in is not finished yet. The command returns true only once
                // the user is fully signed in.
                return false;
            }

            if (result.Success)
            {
                // The remember choice is applied only after a successful sign-in. Leaving it
                // unticked erases anything stored before.
                if (RememberMe)
                    _credentialStorage.SaveCredentials(Email, Password);
                else
                    _credentialStorage.ClearCredentials();
            }
            else
            {
                ErrorMessage = "Login failed. Check your credentials.";
            }
            return result.Success;
        }
        finally
        {
            IsLoggingIn = false;
        }
    }

    private async Task<bool> DoVerifyTwoFactorAsync(CancellationToken cancellationToken)
    {
        // This happens after cancel or an expired session. The panel is closed so the user can
        // start a new login.
        if (_twoFactorSessionToken == null)
        {
            ErrorMessage = "No 2FA session. Please login again.";
            ShowTwoFactorEntry = false;
            return false;
        }
        IsLoggingIn = true;
        ErrorMessage = null;
        try
        {
            // The code is trimmed before sending, while the plausibility check saw the untrimmed
            // text.
            var result = await _client.Verify2faAsync(
                _twoFactorSessionToken,
                TwoFactorCode.Trim(),
                cancellationToken,
                // Declare which channel the code came from so the correct
                // authenticator can judge it.
                _twoFactorChallenge.Method);

            if (result.Success)
            {
                ShowTwoFactorEntry = false;
                _twoFactorSessionToken = null;
                if (RememberMe)
                    _credentialStorage.SaveCredentials(Email, Password);
                else
                    _credentialStorage.ClearCredentials();
                // The returned token is kept so later logins from this device can send it.
                if (result.TrustedDeviceToken != null)
                    _credentialStorage.SaveTrustedDeviceToken(result.TrustedDeviceToken);
                return true;
            }
            ErrorMessage = result.ErrorMessage ?? "Invalid code. Please try again.";
            // A rejected code is wiped so the user types a fresh one.
            TwoFactorCode = string.Empty;
            return false;
        }
        finally
        {
            IsLoggingIn = false;
        }
    }

    private async Task DoSwitchTwoFactorMethodAsync(string method, CancellationToken cancellationToken)
    {
        // With no active session, both switch and resend silently do nothing.
        if (_twoFactorSessionToken == null) return;

        // A switch the challenge can handle by itself needs no request to the backend.
        if (_twoFactorChallenge.SwitchedLocallyTo(method) is { } local)
        {
            ErrorMessage = null;
            ShowChallenge(local);
            return;
        }

        IsLoggingIn = true;
        ErrorMessage = null;
        try
        {
            var sent = await _client.SendTwoFactorCodeAsync(
                _twoFactorSessionToken, method, cancellationToken);
            // Unlike an ordinary send failure, this drops the token and closes the panel,
            // returning the user to the credential form.
            if (sent.SessionEnded)
            {
                // The challenge is no longer valid; send the user back to the start.
                ShowTwoFactorEntry = false;
                TwoFactorCode = string.Empty;
                _twoFactorSessionToken = null;
                ErrorMessage = sent.ErrorMessage
                    ?? "This sign-in has expired. Please sign in again.";
                return;
            }
            // A returned challenge is shown even when sending failed. The error is cleared on
            // success; otherwise the backend's message is used, or the generic fallback if it gave
            // none.
            if (sent.Challenge is not null) ShowChallenge(sent.Challenge);
            ErrorMessage = sent.Success ? null : sent.ErrorMessage ?? "The code could not be sent.";
        }
        finally
        {
            IsLoggingIn = false;
        }
    }

    private void ShowChallenge(TwoFactorChallenge challenge)
    {
        // The stored challenge also decides code plausibility, the method used by resend and the
        // method declared to Verify2faAsync.
        _twoFactorChallenge = challenge;
        TwoFactorPrompt = challenge.PromptText;
        TwoFactorCodeLabel = challenge.CodeLabel;
        TwoFactorCodeWatermark = challenge.CodeWatermark;
        TwoFactorNotice = challenge.Notice;
        CanResendTwoFactorCode = challenge.CanResend;

        // Alternatives are rebuilt from scratch each time, so choices from the previous challenge
        // never linger.
        TwoFactorAlternatives.Clear();
        foreach (var option in challenge.Alternatives)
            TwoFactorAlternatives.Add(new TwoFactorMethodChoice(
                option.Method, TwoFactorChallenge.LabelFor(option)));

        // Any typed code belonged to the previous challenge or channel, so it is cleared.
        TwoFactorCode = string.Empty;
    }
}

/// <summary>A delivery destination offered to the user.</summary>
public sealed record TwoFactorMethodChoice(string Method, string Label);
