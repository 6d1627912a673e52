namespace DesktopClient.Api;

/// <summary>
/// Represents the amateur radio license status for the current account.
/// </summary>
/// <param name="HasLicense">Whether the account has any license on file.</param>
/// <param name="Callsign">The registered callsign.</param>
/// <param name="LicenseClass">License class.</param>
/// <param name="CountryCode">Two-letter country code.</param>
/// <param name="VerificationStatus">Current verification status: Pending, Verified, Rejected, Expired.</param>
/// <param name="ExpirationDate">License expiration date, if verified.</param>
/// <param name="RejectionReason">Reason for rejection, if verification failed.</param>
public sealed record LicenseStatus
{
    /// <summary>
    /// Every other field stays null, so all Is* flags are false and CanVerify is true.
    /// </summary>
    public static LicenseStatus Empty { get; } = new()
    {
        HasLicense = false
    };

    public bool HasLicense { get; init; }
    public string? Callsign { get; init; }
    public string? LicenseClass { get; init; }
    public string? CountryCode { get; init; }
    public string? VerificationStatus { get; init; }
    public string? ExpirationDate { get; init; }
    public string? RejectionReason { get; init; }

    /// <summary>
    /// Comparisons are exact and case-sensitive. A null or unknown status matches none of these
    /// flags.
    /// </summary>
    public bool IsVerified => VerificationStatus == "Verified";
    public bool IsPending => VerificationStatus == "Pending";
    public bool IsRejected => VerificationStatus == "Rejected";
    public bool IsExpired => VerificationStatus == "Expired";

    /// <summary>
    /// A new verification is allowed only when there is no licence or it was rejected or expired.
    /// Pending or verified blocks it, and so does a licence whose status is null.
    /// </summary>
    public bool CanVerify => !HasLicense || IsRejected || IsExpired;

    public bool IsExpiringSoon
    {
        get
        {
            // Only verified licences can be expiring soon. A missing date gives false rather than
            // an error.
            if (string.IsNullOrEmpty(ExpirationDate) || !IsVerified)
            {
                return false;
            }
            // Parses using the current culture. An unparseable date is treated like a missing one.
            if (!DateOnly.TryParse(ExpirationDate, out var expiry))
            {
                return false;
            }
            // Counts from local midnight on the expiry date to today's local date. TimeSpan.Days
            // truncates, so an expiry of today gives 0, tomorrow gives 1 and yesterday gives -1.
            var days = (expiry.ToDateTime(TimeOnly.MinValue) - DateTime.Today).Days;
            // The window is 0 to 30 days inclusive, so the expiry day itself counts. A past date
            // is left to IsExpired.
            return days >= 0 && days <= 30;
        }
    }

    public int? DaysUntilExpiry
    {
        get
        {
            if (string.IsNullOrEmpty(ExpirationDate))
            {
                return null;
            }
            if (!DateOnly.TryParse(ExpirationDate, out var expiry))
            {
                return null;
            }
            // Unlike IsExpiringSoon, this ignores verification status. It is negative once the
            // date has passed.
            return (expiry.ToDateTime(TimeOnly.MinValue) - DateTime.Today).Days;
        }
    }
}

/// <summary>
/// Result of a license verification request.
/// </summary>
public sealed record LicenseVerificationResult
{
    public required bool Success { get; init; }
    public string? LicenseId { get; init; }
    public string? Status { get; init; }
    public string? LicenseClass { get; init; }
    public string? ExpirationDate { get; init; }
    public string? Message { get; init; }
    public string? ErrorMessage { get; init; }

    public static LicenseVerificationResult Succeeded(string licenseId, string status, string? licenseClass, string? expirationDate, string? message) => new()
    {
        Success = true,
        LicenseId = licenseId,
        Status = status,
        LicenseClass = licenseClass,
        ExpirationDate = expirationDate,
        Message = message,
        ErrorMessage = null
    };

    public static LicenseVerificationResult Failed(string error) => new()
    {
        Success = false,
        LicenseId = null,
        Status = null,
        LicenseClass = null,
        ExpirationDate = null,
        Message = null,
        ErrorMessage = error
    };
}

/// <summary>
/// Result of fetching the current verification status.
/// </summary>
public sealed record LicenseStatusResult
{
    public required bool Success { get; init; }
    public LicenseStatus? Status { get; init; }
    public string? ErrorMessage { get; init; }

    public static LicenseStatusResult Succeeded(LicenseStatus status) => new()
    {
        Success = true,
        Status = status,
        ErrorMessage = null
    };

    public static LicenseStatusResult Failed(string error) => new()
    {
        Success = false,
        Status = null,
        ErrorMessage = error
    };
}

// Server response model for callsign verification.
internal sealed record VerifyCallsignResponse
{
    public string? LicenseId { get; init; }
    public string? Status { get; init; }
    public string? LicenseClass { get; init; }
    public string? ExpirationDate { get; init; }
    public string? Message { get; init; }
}

/// <summary>
/// Result of fetching the signed-in user's profile.
/// </summary>
public sealed record UserProfileResult
{
    public required bool Success { get; init; }
    public UserProfile? Profile { get; init; }
    public string? ErrorMessage { get; init; }

    public static UserProfileResult Succeeded(UserProfile profile) => new()
    {
        Success = true,
        Profile = profile
    };

    public static UserProfileResult Failed(string error) => new()
    {
        Success = false,
        ErrorMessage = error
    };
}

/// <summary>
/// One entry of the account's balance history.
/// </summary>
public sealed record BalanceTransaction
{
    public DateTimeOffset CreatedAt { get; init; }
    public string? Description { get; init; }
    public decimal Amount { get; init; }
    public decimal BalanceAfter { get; init; }
}

/// <summary>
/// Result of fetching the account's transaction history.
/// </summary>
public sealed record TransactionsResult
{
    public required bool Success { get; init; }
    public IEnumerable<BalanceTransaction> Transactions { get; init; } = [];
    public string? ErrorMessage { get; init; }

    public static TransactionsResult Succeeded(BalanceTransaction[] transactions) => new()
    {
        Success = true,
        Transactions = transactions
    };

    public static TransactionsResult Failed(string error) => new()
    {
        Success = false,
        ErrorMessage = error
    };
}

/// <summary>
/// Request body for changing the profile's display name.
/// </summary>
public sealed record UpdateProfileRequest
{
    public string? DisplayName { get; init; }
}

/// <summary>
/// Request body for changing the billing address.
/// </summary>
public sealed record UpdateBillingAddressRequest
{
    public string? BillingName { get; init; }
    public string? AddressLine1 { get; init; }
    public string? AddressLine2 { get; init; }
    public string? City { get; init; }
    public string? State { get; init; }
    public string? PostalCode { get; init; }
    public string? Country { get; init; }
}

// Server response model for the balance request.
internal sealed record BalanceResponse
{
    public decimal? Balance { get; init; }
}
