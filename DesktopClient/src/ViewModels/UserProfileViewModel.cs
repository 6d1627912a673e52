/*
 * Backs an account page that shows the user's profile and balance, recent transactions and license
 * status, and lets the user edit the display name and billing address and verify a callsign, all
 * through one SmartSdrClient. Each async operation follows the same pattern: on the UI thread it
 * sets its own busy flag and clears both messages, then calls the client, applies the result on
 * the UI thread, and resets the flag in a finally block. The busy flags drive the commands'
 * can-execute observables, so a command is disabled while its own operation runs. Successful saves
 * reload the profile, and selecting the transactions or license tab triggers a first load of that
 * data.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using DesktopClient.Api;
using DesktopClient.Orchestration;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DesktopClient.ViewModels;

/// <summary>
/// ViewModel for the combined account page showing profile, balance, and transactions.
/// </summary>
public class UserProfileViewModel : ViewModelBase
{
    /// <summary>
    /// Set once in the constructor; every data request, save, navigation and logout goes through
    /// this client.
    /// </summary>
    private readonly SmartSdrClient _client;

    // ==================== PROFILE ====================
    [Reactive] public UserProfile Profile { get; set; } = UserProfile.Empty;

    // ==================== TRANSACTIONS ====================
    [Reactive] public ObservableCollection<BalanceTransaction> Transactions { get; set; } = new();

    // ==================== LICENSE ====================
    [Reactive] public LicenseStatus LicenseStatus { get; set; } = LicenseStatus.Empty;

    // ==================== LOADING STATES ====================
    [Reactive] public bool IsLoadingProfile { get; set; }
    [Reactive] public bool IsLoadingTransactions { get; set; }
    [Reactive] public bool IsLoadingLicense { get; set; }
    [Reactive] public bool IsSaving { get; set; }
    [Reactive] public bool IsVerifyingCallsign { get; set; }

    // Combined loading state for global indicator
    public bool IsLoading => IsLoadingProfile || IsLoadingTransactions;

    // ==================== MESSAGES ====================
    [Reactive] public string? ErrorMessage { get; set; }
    /// <summary>
    /// ClearMessages resets ErrorMessage and SuccessMessage together at the start of every
    /// operation and every edit toggle, so the page shows only the latest outcome.
    /// </summary>
    [Reactive] public string? SuccessMessage { get; set; }

    // ==================== EDIT PROFILE ====================
    [Reactive] public string? EditDisplayName { get; set; }
    /// <summary>
    /// The Edit* fields are a scratch copy filled by StartEditBillingCommand; Profile itself
    /// changes only when a save succeeds and the profile is reloaded.
    /// </summary>
    [Reactive] public string? EditBillingName { get; set; }
    [Reactive] public string? EditAddressLine1 { get; set; }
    [Reactive] public string? EditAddressLine2 { get; set; }
    [Reactive] public string? EditCity { get; set; }
    [Reactive] public string? EditState { get; set; }
    [Reactive] public string? EditPostalCode { get; set; }
    [Reactive] public string? EditCountry { get; set; }

    // ==================== UI STATE ====================
    [Reactive] public bool IsEditingProfile { get; set; }
    [Reactive] public bool IsEditingBilling { get; set; }
    /// <summary>
    /// Values 1 and 2 also trigger the lazy loads set up at the end of the constructor.
    /// </summary>
    [Reactive] public int SelectedTabIndex { get; set; } // 0=Profile, 1=Transactions, 2=License

    // ==================== VERIFY CALLSIGN ====================
    [Reactive] public string? VerifyCallsignInput { get; set; }

    // ==================== COMPUTED ====================
    public string BalanceDisplay => Profile.DisplayBalance;
    /// <summary>
    /// Empty while the loaded Profile has no real UserId; otherwise CreatedAt is shown in local
    /// time as the full month name and a four-digit year, using the current culture.
    /// </summary>
    public string MemberSinceDisplay => Profile.UserId != Guid.Empty
        ? $"Member since {Profile.CreatedAt.LocalDateTime:MMMM yyyy}"
        : "";

    // ==================== COMMANDS ====================
    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> LoadTransactionsCommand { get; }
    public ReactiveCommand<Unit, Unit> StartEditProfileCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelEditProfileCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveProfileCommand { get; }
    public ReactiveCommand<Unit, Unit> StartEditBillingCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelEditBillingCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveBillingCommand { get; }
    public ReactiveCommand<Unit, Unit> BackToStationsCommand { get; }
    public ReactiveCommand<Unit, Unit> LogoutCommand { get; }

    // License commands
    public ReactiveCommand<Unit, Unit> LoadLicenseCommand { get; }
    public ReactiveCommand<Unit, Unit> VerifyCallsignCommand { get; }

    /// <summary>
    /// Each command's ThrownExceptions is subscribed so an exception from the client ends up in
    /// ErrorMessage on the main thread instead of reaching ReactiveUI's default exception handler.
    /// </summary>
    public UserProfileViewModel(SmartSdrClient client)
    {
        _client = client;

        // Initialize commands
        var canRefresh = this.WhenAnyValue(x => x.IsLoadingProfile)
            .Select(x => !x)
            .ObserveOn(RxApp.MainThreadScheduler);
        // Disabled while IsLoadingProfile is true, which also covers the profile reload that a
        // successful save performs.
        RefreshCommand = ReactiveCommand.CreateFromTask(ct => LoadProfileAsync(ct), canRefresh);
        RefreshCommand.ThrownExceptions.ObserveOn(RxApp.MainThreadScheduler).Subscribe(ex => ErrorMessage = ex.Message);

        var canLoadTx = this.WhenAnyValue(x => x.IsLoadingTransactions)
            .Select(x => !x)
            .ObserveOn(RxApp.MainThreadScheduler);
        LoadTransactionsCommand = ReactiveCommand.CreateFromTask(ct => LoadTransactionsAsync(ct), canLoadTx);
        LoadTransactionsCommand.ThrownExceptions.ObserveOn(RxApp.MainThreadScheduler).Subscribe(ex => ErrorMessage = ex.Message);

        // Only DisplayName is copied into the edit field, because SaveProfileAsync sends nothing
        // else; a null Profile yields an empty field.
        StartEditProfileCommand = ReactiveCommand.Create(() =>
        {
            EditDisplayName = Profile?.DisplayName ?? "";
            IsEditingProfile = true;
            ClearMessages();
        });

        CancelEditProfileCommand = ReactiveCommand.Create(() =>
        {
            IsEditingProfile = false;
            ClearMessages();
        });

        // Both save commands watch the same IsSaving flag, so a running profile save also disables
        // billing save, and the reverse.
        var canSaveProfile = this.WhenAnyValue(x => x.IsSaving)
            .Select(x => !x)
            .ObserveOn(RxApp.MainThreadScheduler);
        SaveProfileCommand = ReactiveCommand.CreateFromTask(ct => SaveProfileAsync(ct), canSaveProfile);
        SaveProfileCommand.ThrownExceptions.ObserveOn(RxApp.MainThreadScheduler).Subscribe(ex => ErrorMessage = ex.Message);

        StartEditBillingCommand = ReactiveCommand.Create(() =>
        {
            EditBillingName = Profile?.BillingName ?? "";
            EditAddressLine1 = Profile?.BillingAddressLine1 ?? "";
            EditAddressLine2 = Profile?.BillingAddressLine2 ?? "";
            EditCity = Profile?.BillingCity ?? "";
            EditState = Profile?.BillingState ?? "";
            EditPostalCode = Profile?.BillingPostalCode ?? "";
            EditCountry = Profile?.BillingCountry ?? "";
            IsEditingBilling = true;
            ClearMessages();
        });

        CancelEditBillingCommand = ReactiveCommand.Create(() =>
        {
            IsEditingBilling = false;
            ClearMessages();
        });

        var canSaveBilling = this.WhenAnyValue(x => x.IsSaving)
            .Select(x => !x)
            .ObserveOn(RxApp.MainThreadScheduler);
        SaveBillingCommand = ReactiveCommand.CreateFromTask(ct => SaveBillingAsync(ct), canSaveBilling);
        SaveBillingCommand.ThrownExceptions.ObserveOn(RxApp.MainThreadScheduler).Subscribe(ex => ErrorMessage = ex.Message);

        // Runs synchronously, so it has no busy flag; a thrown exception still lands in
        // ErrorMessage.
        BackToStationsCommand = ReactiveCommand.Create(() => _client.NavigateToStations());
        BackToStationsCommand.ThrownExceptions.ObserveOn(RxApp.MainThreadScheduler).Subscribe(ex => ErrorMessage = ex.Message);
        // Has no can-execute observable, so logout stays available while loads or saves are
        // running.
        LogoutCommand = ReactiveCommand.CreateFromTask(async () => await _client.LogoutAsync());
        LogoutCommand.ThrownExceptions.ObserveOn(RxApp.MainThreadScheduler).Subscribe(ex => ErrorMessage = ex.Message);

        // License commands
        var canLoadLicense = this.WhenAnyValue(x => x.IsLoadingLicense)
            .Select(x => !x)
            .ObserveOn(RxApp.MainThreadScheduler);
        LoadLicenseCommand = ReactiveCommand.CreateFromTask(ct => LoadLicenseAsync(ct), canLoadLicense);
        LoadLicenseCommand.ThrownExceptions.ObserveOn(RxApp.MainThreadScheduler).Subscribe(ex => ErrorMessage = ex.Message);

        // Enabled only when no verification is running and the input contains at least one
        // non-whitespace character.
        var canVerifyCallsign = this.WhenAnyValue(x => x.IsVerifyingCallsign, x => x.VerifyCallsignInput,
            (verifying, callsign) => !verifying && !string.IsNullOrWhiteSpace(callsign))
            .ObserveOn(RxApp.MainThreadScheduler);
        VerifyCallsignCommand = ReactiveCommand.CreateFromTask(ct => VerifyCallsignAsync(ct), canVerifyCallsign);
        VerifyCallsignCommand.ThrownExceptions.ObserveOn(RxApp.MainThreadScheduler).Subscribe(ex => ErrorMessage = ex.Message);

        // Auto-load transactions when tab changes to transactions. A failure reaches ErrorMessage
        // through ThrownExceptions; the empty error handler keeps Rx from rethrowing it.
        this.WhenAnyValue(x => x.SelectedTabIndex)
            .Where(index => index == 1 && Transactions.Count == 0)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => LoadTransactionsCommand.Execute().Subscribe(_ => { }, _ => { }));

        // Auto-load license when tab changes to license
        this.WhenAnyValue(x => x.SelectedTabIndex)
            .Where(index => index == 2 && !LicenseStatus.HasLicense && LicenseStatus.VerificationStatus == null)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => LoadLicenseCommand.Execute().Subscribe(_ => { }, _ => { }));
    }

    // ==================== DATA LOADING ====================

    public async Task LoadProfileAsync(CancellationToken cancellationToken = default)
    {
        // The flag is raised on the UI thread before the request, so RefreshCommand is already
        // disabled while the client call is in flight.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsLoadingProfile = true;
            ClearMessages();
        });

        // The finally block lowers the flag even if the client throws; the exception itself
        // propagates to the caller, either a command's ThrownExceptions or a save method.
        try
        {
            var result = await _client.GetUserProfileAsync(cancellationToken);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A result counts only if it reports success and carries a profile; otherwise the
                // previously loaded Profile is kept and only ErrorMessage changes.
                if (result.Success && result.Profile != null)
                {
                    Profile = result.Profile;
                }
                else
                {
                    ErrorMessage = result.ErrorMessage ?? "Failed to load profile";
                }
            });
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsLoadingProfile = false);
        }
    }

    public async Task LoadTransactionsAsync(CancellationToken cancellationToken = default)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsLoadingTransactions = true;
            ClearMessages();
        });

        try
        {
            var result = await _client.GetTransactionsAsync(50, 0, cancellationToken);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (result.Success)
                {
                    // The whole collection is replaced rather than mutated. Because the tab-1
                    // auto-load checks Transactions.Count == 0, a load that returns no items
                    // leaves the count at zero, so selecting the tab again loads again.
                    Transactions = new ObservableCollection<BalanceTransaction>(result.Transactions);
                }
                else
                {
                    ErrorMessage = result.ErrorMessage ?? "Failed to load transactions";
                }
            });
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsLoadingTransactions = false);
        }
    }

    // ==================== SAVE OPERATIONS ====================

    private async Task SaveProfileAsync(CancellationToken cancellationToken = default)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsSaving = true;
            ClearMessages();
        });

        try
        {
            // Only the display name is sent; billing fields go through SaveBillingAsync.
            var request = new UpdateProfileRequest
            {
                DisplayName = EditDisplayName
            };

            var success = await _client.UpdateProfileAsync(request, cancellationToken);

            if (success)
            {
                // The reload calls ClearMessages at its start, so the success message has to be
                // set after it or it would be wiped. If the reload throws, editing mode stays on
                // and the exception reaches SaveProfileCommand.ThrownExceptions.
                await LoadProfileAsync(cancellationToken);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SuccessMessage = "Profile updated successfully";
                    IsEditingProfile = false;
                });
            }
            else
            {
                await Dispatcher.UIThread.InvokeAsync(() => ErrorMessage = "Failed to update profile");
            }
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsSaving = false);
        }
    }

    private async Task SaveBillingAsync(CancellationToken cancellationToken = default)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsSaving = true;
            ClearMessages();
        });

        try
        {
            var request = new UpdateBillingAddressRequest
            {
                BillingName = EditBillingName,
                AddressLine1 = EditAddressLine1,
                AddressLine2 = EditAddressLine2,
                City = EditCity,
                State = EditState,
                PostalCode = EditPostalCode,
                Country = EditCountry
            };

            // All seven edit fields are sent as they stand; null values are only possible if
            // StartEditBillingCommand was never run.
            var success = await _client.UpdateBillingAddressAsync(request, cancellationToken);

            if (success)
            {
                // The same ordering as in SaveProfileAsync applies: reload first, then set the
                // message and leave editing mode, so ClearMessages inside the reload cannot erase
                // the success text.
                await LoadProfileAsync(cancellationToken);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SuccessMessage = "Billing address updated successfully";
                    IsEditingBilling = false;
                });
            }
            else
            {
                await Dispatcher.UIThread.InvokeAsync(() => ErrorMessage = "Failed to update billing address");
            }
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsSaving = false);
        }
    }

    // ==================== LICENSE OPERATIONS ====================

    public async Task LoadLicenseAsync(CancellationToken cancellationToken = default)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsLoadingLicense = true;
            ClearMessages();
        });

        try
        {
            var result = await _client.GetLicenseStatusAsync(cancellationToken);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (result.Success && result.Status != null)
                {
                    // Once a status with a license or a verification status is stored, the tab-2
                    // auto-load condition is false, so switching tabs no longer reloads it.
                    LicenseStatus = result.Status;

                    // Pre-fill callsign input if already verified or set
                    if (!string.IsNullOrEmpty(result.Status.Callsign))
                    {
                        // The input is overwritten only when the server returns a non-empty
                        // callsign, so text the user typed survives a status without one.
                        VerifyCallsignInput = result.Status.Callsign;
                    }
                }
                else
                {
                    ErrorMessage = result.ErrorMessage ?? "Failed to load license status";
                }
            });
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsLoadingLicense = false);
        }
    }

    private async Task VerifyCallsignAsync(CancellationToken cancellationToken = default)
    {
        // Returns before touching any flag or message when the input is blank; the command's
        // can-execute normally prevents this already.
        if (string.IsNullOrWhiteSpace(VerifyCallsignInput))
            return;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsVerifyingCallsign = true;
            ClearMessages();
        });

        try
        {
            // Surrounding whitespace is removed and letters are upper-cased before sending, for
            // example " x1yz " becomes "X1YZ", and that normalized value also appears in the
            // default success text.
            var callsign = VerifyCallsignInput.Trim().ToUpperInvariant();
            var result = await _client.VerifyCallsignAsync(callsign, cancellationToken);

            // Refresh license status after verification attempt
            await LoadLicenseAsync(cancellationToken);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (result.Success)
                {
                    // A server-supplied message takes precedence over the default text built from
                    // the normalized callsign.
                    SuccessMessage = result.Message ?? $"Callsign {callsign} verified successfully!";
                }
                else
                {
                    ErrorMessage = result.ErrorMessage ?? "Verification failed";
                }
            });
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsVerifyingCallsign = false);
        }
    }

    /// <summary>
    /// Called only from command handlers or inside Dispatcher.UIThread.InvokeAsync blocks, so the
    /// reactive message properties change on the UI thread.
    /// </summary>
    private void ClearMessages()
    {
        ErrorMessage = null;
        SuccessMessage = null;
    }
}
