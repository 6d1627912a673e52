namespace ConnectivityPlane.Contracts;

/// <summary>
/// In-memory TX authorization provider for testing and development.
/// </summary>
public sealed class InMemoryTxAuthorizationProvider : ITxAuthorizationProvider
{
    private readonly Dictionary<Guid, TxAuthorization> _authorizations = new();
    private readonly Lock _lock = new();

    /// <inheritdoc />
    public ValueTask<TxAuthorizationResult> RequestAuthorizationAsync(
        Guid sessionId,
        string callsign,
        LicenseClass licenseClass,
        CancellationToken cancellationToken = default)
    {
        // Only LicenseClass.None is refused; every other class is granted an authorization of its
        // own class.
        if (licenseClass == LicenseClass.None)
        {
            return ValueTask.FromResult(TxAuthorizationResult.Denied(
                6440,
                "No license class specified",
                "LicenseClass.None is not valid for TX"));
        }

        // The authorization carries the requested licence class. Technicians hold the bands from
        // 6 m up; the other classes keep the bands, modes and power of the default.
        var template = TxAuthorization.DefaultExtra(sessionId, callsign);
        var auth = new TxAuthorization
        {
            SessionId = sessionId,
            Callsign = callsign,
            LicenseClass = licenseClass,
            MaxPowerWatts = template.MaxPowerWatts,
            AllowedBands = licenseClass == LicenseClass.Technician
                ? [TxBand.Band6m, TxBand.Band2m, TxBand.Band70cm]
                : template.AllowedBands,
            AllowedModes = template.AllowedModes
        };
        auth.State = TxAuthorizationState.Granted;
        using (_lock.EnterScope())
        {
            // Indexed assignment replaces any entry that has the same AuthorizationId instead of
            // throwing.
            _authorizations[auth.AuthorizationId] = auth;
        }

        return ValueTask.FromResult(TxAuthorizationResult.Success(auth));
    }

    /// <inheritdoc />
    public ValueTask RevokeAuthorizationAsync(
        Guid authorizationId,
        CancellationToken cancellationToken = default)
    {
        using (_lock.EnterScope())
        {
            // Unknown IDs are ignored, so revoking twice or revoking an unissued ID is a silent
            // no-op.
            if (_authorizations.TryGetValue(authorizationId, out var auth))
            {
                // The entry is changed in place, so a reference already returned by
                // GetAuthorization sees the revoked state.
                auth.State = TxAuthorizationState.Revoked;
                auth.StateChangedAt = DateTimeOffset.UtcNow;
            }
        }

        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask<bool> IsAuthorizationValidAsync(
        Guid authorizationId,
        CancellationToken cancellationToken = default)
    {
        using (_lock.EnterScope())
        {
            if (_authorizations.TryGetValue(authorizationId, out var auth))
            {
                // Validity comes from the authorization itself, so it can change with its state;
                // unknown IDs give false.
                return ValueTask.FromResult(auth.IsValid);
            }
        }

        return ValueTask.FromResult(false);
    }

    /// <summary>
    /// Gets an authorization by ID for testing purposes.
    /// </summary>
    public TxAuthorization? GetAuthorization(Guid authorizationId)
    {
        using (_lock.EnterScope())
        {
            // Returns the live stored object, not a copy; writes to it change what the provider
            // reports.
            return _authorizations.GetValueOrDefault(authorizationId);
        }
    }
}
