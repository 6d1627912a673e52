/*
 * Wraps the control plane's HTTP API for a desktop client: sign-in with an optional second factor,
 * token renewal, station and session calls, and profile, billing and license queries. Sign-in
 * state lives in four fields guarded by one semaphore: LoginAsync or Verify2faAsync fill them,
 * LogoutAsync clears them, and a refused renewal clears the two tokens. Every authenticated call
 * first runs EnsureAuthenticatedAsync, which throws if no access token is held and renews it
 * through RefreshTokenInternalAsync when it is within 30 seconds of expiry; AddAuthHeader then
 * attaches the current token as a bearer header. Most calls turn HTTP and transport failures into
 * result objects, false or null, while the station listings rethrow and agent key provisioning
 * throws. Errors from EnsureAuthenticatedAsync escape from every authenticated call, because it
 * runs before each method's try block.
 */
using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Text.Json;
using ConnectivityPlane.Contracts;
using Microsoft.Extensions.Logging;

namespace DesktopClient.Api;

/// <summary>
/// Client for the StationGateway cloud control plane API.
/// Handles authentication, session management, and station discovery.
/// </summary>
public sealed class ControlPlaneApiClient : IDisposable
{
    /// <summary>
    /// Shared by every request. Its BaseAddress must be set, because each call passes a relative
    /// path such as /api/stations and HttpClient rejects a relative URI without one. Dispose does
    /// not dispose it, so its lifetime stays with whoever passed it in.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Optional; every log call goes through ?., so a null logger just turns logging off.
    /// </summary>
    private readonly ILogger<ControlPlaneApiClient>? _logger;
    /// <summary>
    /// Built once in the constructor and used for every request and response body in this class.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// An initial and maximum count of one makes this an async mutex around the token fields. It is
    /// awaited rather than locked because the renewal it guards awaits an HTTP call. It is not
    /// re-entrant, which is why RefreshTokenInternalAsync runs under its caller's hold instead of
    /// taking it again.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);

    /// <summary>
    /// Null means signed out; IsAuthenticated, AddAuthHeader and the first check in
    /// EnsureAuthenticatedAsync all depend on this field alone.
    /// </summary>
    private string? _accessToken;
    /// <summary>
    /// Sent to /api/auth/refresh and replaced by the value in each renewal response; a null here
    /// makes the next renewal attempt throw.
    /// </summary>
    private string? _refreshToken;
    /// <summary>
    /// Absolute UTC expiry computed when the token arrives from ExpiresInSeconds: a value of 900
    /// received at time T gives T plus 15 minutes. LogoutAsync resets it to the default value,
    /// which lies before any current time.
    /// </summary>
    private DateTimeOffset _tokenExpiry;
    /// <summary>
    /// Set by LoginAsync and Verify2faAsync and cleared by LogoutAsync; renewal does not touch it.
    /// </summary>
    private Guid? _userId;
    /// <summary>
    /// Makes a second Dispose call a no-op.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Gets the authenticated user ID, or null if not logged in.
    /// </summary>
    public Guid? UserId => _userId;

    /// <summary>
    /// Gets whether the client is signed in. An expired access token still counts: the next call
    /// renews it with the refresh token, and a failed renewal signs the client out.
    /// </summary>
    public bool IsAuthenticated => _accessToken is not null;

    /// <summary>
    /// Gets the base URL of the control plane API.
    /// </summary>
    public string BaseUrl => _httpClient.BaseAddress?.ToString().TrimEnd('/') ?? "";

    /// <summary>
    /// Gets the current access token for authenticated requests.
    /// </summary>
    public string? AccessToken => _accessToken;

    public ControlPlaneApiClient(
        HttpClient httpClient,
        ILogger<ControlPlaneApiClient>? logger = null)
    {
        _httpClient = httpClient;
        _logger = logger;
        // Outgoing bodies use camelCase names and incoming bodies bind case-insensitively, so a
        // response field written as userId or UserId lands on the same property.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };
    }

    /// <summary>
    /// Logs in with email and password.
    /// Returns login result with tokens on success, or indicates if 2FA is required.
    /// </summary>
    /// <param name="email">User email</param>
    /// <param name="password">User password</param>
    /// <param name="trustedDeviceToken">Optional trusted device token to bypass 2FA</param>
    public async Task<LoginResult> LoginAsync(string email, string password, string? trustedDeviceToken = null, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger?.LogInformation("Logging in as {Email}", email);

            // The fingerprint is a SHA-256 digest of machine name, OS version and user name, so it
            // is the same for one account on one machine. A null trustedDeviceToken is still sent,
            // as JSON null, because these options do not skip null values.
            var request = new { email, password, deviceFingerprint = GetDeviceFingerprint(), trustedDeviceToken };
            var response = await _httpClient.PostAsJsonAsync("/api/auth/login", request, _jsonOptions, cancellationToken)
                .ConfigureAwait(false);

            // On a non-success status no token field is touched; the failure text is the server's
            // message or status text from TryParseErrorAsync.
            if (!response.IsSuccessStatusCode)
            {
                var error = await TryParseErrorAsync(response, cancellationToken).ConfigureAwait(false);
                _logger?.LogWarning("Login failed: {Error}", error);
                return LoginResult.Failed(error);
            }

            // The body is read once as text because it is bound to two shapes in turn: first the
            // second-factor response, then the token response.
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // Check if 2FA is required
            var twoFactorCheck = System.Text.Json.JsonSerializer.Deserialize<TwoFactorLoginResponse>(json, _jsonOptions);
            // Both the flag and the session token must be present; a body with RequiresTwoFactor
            // true but no session token falls through and is read as a normal login. In the
            // second-factor case nothing is stored, so the token fields keep their earlier values
            // until Verify2faAsync succeeds.
            if (twoFactorCheck?.RequiresTwoFactor == true && twoFactorCheck.TwoFactorSessionToken is not null)
            {
                _logger?.LogInformation("2FA required for login");
                return LoginResult.TwoFactorRequired(twoFactorCheck.TwoFactorSessionToken, twoFactorCheck.ToChallenge());
            }

            // Normal login success
            var result = System.Text.Json.JsonSerializer.Deserialize<LoginResponse>(json, _jsonOptions);
            // A null result comes from a body holding the JSON literal null; malformed JSON throws
            // instead and is reported by the catch below.
            if (result is null)
            {
                return LoginResult.Failed("Invalid response from server");
            }

            // All four fields are written inside one hold of the lock, so EnsureAuthenticatedAsync
            // never sees a new access token paired with an old expiry or refresh token.
            await _tokenLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                _accessToken = result.AccessToken;
                _refreshToken = result.RefreshToken;
                // Example: ExpiresInSeconds 3600 stored at time T gives an expiry of T plus 3600
                // s; EnsureAuthenticatedAsync starts renewing 30 s earlier, from T plus 3570 s.
                _tokenExpiry = DateTimeOffset.UtcNow.AddSeconds(result.ExpiresInSeconds);
                _userId = result.UserId;
            }
            finally
            {
                _tokenLock.Release();
            }

            _logger?.LogInformation("Login successful for user {UserId}", _userId);
            // The result carries the same expiry just stored, not a second reading of the clock.
            return LoginResult.Succeeded(result.AccessToken, result.RefreshToken, result.UserId, _tokenExpiry);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, a JSON error or a cancelled lock wait, is
            // returned as a Failed result prefixed with Request failed: rather than thrown.
            _logger?.LogError(ex, "Login request failed");
            return LoginResult.Failed($"Request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Verifies a 2FA TOTP code to complete the login process.
    /// Call this after LoginAsync returns RequiresTwoFactor.
    /// </summary>
    /// <param name="sessionToken">The temporary 2FA session token from login</param>
    /// <param name="code">The 6-digit TOTP code from authenticator app</param>
    /// <param name="trustDevice">Whether to trust this device for future logins</param>
    public async Task<LoginResult> Verify2faAsync(string sessionToken, string code, bool trustDevice = true, CancellationToken cancellationToken = default, string? method = null)
    {
        try
        {
            _logger?.LogInformation("Verifying 2FA code");

            // Sends the same fingerprint as LoginAsync, plus the machine name as a readable device
            // label.
            var deviceFingerprint = GetDeviceFingerprint();
            var deviceName = Environment.MachineName;

            // A null method is still sent, serialized as JSON null.
            var request = new { sessionToken, code, trustDevice, deviceFingerprint, deviceName, method };
            var response = await _httpClient.PostAsJsonAsync("/api/auth/verify-2fa", request, _jsonOptions, cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var error = await TryParseErrorAsync(response, cancellationToken).ConfigureAwait(false);
                _logger?.LogWarning("2FA verification failed: {Error}", error);
                return LoginResult.Failed(error);
            }

            // Unlike LoginAsync, the body is bound straight to the token shape with no
            // second-factor check.
            var result = await response.Content.ReadFromJsonAsync<LoginResponse>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);

            if (result is null)
            {
                return LoginResult.Failed("Invalid response from server");
            }

            // Same locked four-field update as in LoginAsync, so a completed second factor leaves
            // the client signed in exactly as a one-step login does.
            await _tokenLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                _accessToken = result.AccessToken;
                _refreshToken = result.RefreshToken;
                _tokenExpiry = DateTimeOffset.UtcNow.AddSeconds(result.ExpiresInSeconds);
                _userId = result.UserId;
            }
            finally
            {
                _tokenLock.Release();
            }

            _logger?.LogInformation("2FA verification successful for user {UserId}", _userId);
            var loginResult = LoginResult.Succeeded(result.AccessToken, result.RefreshToken, result.UserId, _tokenExpiry);
            // The trusted-device token from the response is copied onto the result; a caller can
            // keep it and pass it to a later LoginAsync as trustedDeviceToken.
            loginResult.TrustedDeviceToken = result.TrustedDeviceToken;
            return loginResult;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "2FA verification request failed");
            // Exceptions, cancellation included, become a Failed result, matching LoginAsync.
            return LoginResult.Failed($"Request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Asks the server to send a second-factor code by the chosen method for a pending sign-in. The
    /// body is read for every status code and all interpretation is left to
    /// ParseTwoFactorSendResponse; only exceptions from sending or reading reach the catch below.
    /// </summary>
    public async Task<TwoFactorSendResult> SendTwoFactorCodeAsync(
        string sessionToken,
        string method,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger?.LogInformation("Requesting 2FA code by {Method}", method);
            var request = new { sessionToken, method };
            var response = await _httpClient.PostAsJsonAsync("/api/auth/2fa/send", request, _jsonOptions, cancellationToken)
                .ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);
            // The status is passed as a plain int so the parser depends on no client state.
            return ParseTwoFactorSendResponse((int)response.StatusCode, json, _jsonOptions);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "2FA send request failed");
            // A transport failure says nothing about the second-factor session, so SessionEnded
            // stays false here.
            return new TwoFactorSendResult
            {
                Success = false,
                ErrorMessage = $"Request failed: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Parses the <c>/api/auth/2fa/send</c> response: HTTP 200 is a
    /// <see cref="TwoFactorSendResult"/> carrying the updated challenge; a body that fails to
    /// deserialize is a generic HTTP error rather than an exception.
    /// </summary>
    internal static TwoFactorSendResult ParseTwoFactorSendResponse(
        int statusCode,
        string json,
        JsonSerializerOptions options)
    {
        try
        {
            // Any 2xx status counts as success, not just 200.
            if (statusCode is >= 200 and < 300)
            {
                // A literal null body gives the invalid-response failure; malformed or empty JSON
                // throws JsonException and falls to the catch.
                var result = System.Text.Json.JsonSerializer.Deserialize<TwoFactorLoginResponse>(json, options);
                return result is not null
                    ? new TwoFactorSendResult { Success = true, Challenge = result.ToChallenge() }
                    : new TwoFactorSendResult { Success = false, ErrorMessage = "Invalid response from server" };
            }

            // Non-success bodies are read as the error shape, which may carry a message, a
            // session-ended flag and a refreshed challenge.
            var error = System.Text.Json.JsonSerializer.Deserialize<TwoFactorSendErrorResponse>(json, options);
            return new TwoFactorSendResult
            {
                Success = false,
                ErrorMessage = error?.Message ?? $"HTTP {statusCode}",
                SessionEnded = statusCode == 401 || (error?.SessionEnded ?? false),
                Challenge = error?.Challenge?.ToChallenge()
            };
        }
        catch (JsonException)
        {
            // Unparseable JSON, including an empty body, yields plain status text: a 401 gives
            // HTTP 401 with SessionEnded true, a 500 gives HTTP 500 with SessionEnded false. A 2xx
            // with bad JSON also lands here and is reported as a failure.
            return new TwoFactorSendResult
            {
                Success = false,
                ErrorMessage = $"HTTP {statusCode}",
                SessionEnded = statusCode == 401
            };
        }
    }

    /// <summary>
    /// The operator-posted notice, formatted in the operator's timezone. Informational only:
    /// <c>null</c> when there is no notice, the read fails, or the server predates the endpoint
    /// (a 404 is the common case for an older server and must not be treated as an error).
    /// A slow or down server can therefore never delay or block sign-in.
    /// </summary>
    public async Task<string?> GetPlatformNoticeTextAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // No auth header is added, so the notice can be read before sign-in.
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/public/notice");
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Any non-success status, including the 404 from an older server, returns null without
            // logging.
            if (!response.IsSuccessStatusCode)
                return null;

            var body = await response.Content.ReadFromJsonAsync<PlatformNoticeResponse>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // A missing outer body or a missing notice inside it both give null; Describe formats
            // the notice for the machine's local time zone.
            return body?.Notice?.Describe(TimeZoneInfo.Local);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter on this catch lets an OperationCanceledException escape only when this
            // caller's token was cancelled. A cancellation from elsewhere, such as an HttpClient
            // timeout while the token is still live, is logged at debug level and returns null
            // like any other failure.
            _logger?.LogDebug(ex, "Platform notice could not be read");
            return null;
        }
    }

    /// <summary>
    /// Gets the list of stations available to the authenticated user.
    /// </summary>
    public async Task<IReadOnlyList<StationInfo>> GetStationsAsync(CancellationToken cancellationToken = default)
    {
        // Runs before the try, so a missing sign-in or a refused renewal propagates as
        // InvalidOperationException without the error log below.
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/stations");
            AddAuthHeader(request);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A non-success status throws HttpRequestException, which the catch logs and rethrows.
            response.EnsureSuccessStatusCode();

            var stations = await response.Content.ReadFromJsonAsync<StationInfo[]>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);

            // A body of the literal null becomes an empty list rather than a null return.
            return stations ?? Array.Empty<StationInfo>();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get stations");
            throw;
        }
    }

    /// <summary>
    /// Gets the stations the authenticated user owns/hosts.
    /// </summary>
    public async Task<IReadOnlyList<OwnedStationInfo>> GetMyStationsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/stations/mine");
            AddAuthHeader(request);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Same error handling as GetStationsAsync: failures are logged and rethrown, and a
            // null body becomes an empty list.
            response.EnsureSuccessStatusCode();

            var stations = await response.Content.ReadFromJsonAsync<OwnedStationInfo[]>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);

            return stations ?? Array.Empty<OwnedStationInfo>();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get owned stations");
            throw;
        }
    }

    /// <summary>
    /// Mints a per-station agent API key via the web-authenticated endpoint. The returned
    /// plaintext replaces the previously stored key; a (re)install calls this instead of asking
    /// the operator to paste a key. Uses the existing JWT, so it works even if the stored agent
    /// key was revoked.
    /// </summary>
    public async Task<string> ProvisionStationAgentKeyAsync(Guid stationId, CancellationToken cancellationToken = default)
    {
        // Nothing in this method is caught, so sign-in, HTTP status and JSON errors all reach the
        // caller unlogged.
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/stations/{stationId}/agent/key");
        AddAuthHeader(request);

        var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<AgentKeyResponse>(_jsonOptions, cancellationToken)
            .ConfigureAwait(false);
        // A null result, a null key and an empty key all throw, so a returned key is never empty.
        if (string.IsNullOrEmpty(result?.AgentKey))
            throw new InvalidOperationException("Server returned no agent key");

        return result.AgentKey;
    }

    /// <summary>
    /// Gets the authenticated user's active sessions with enriched details.
    /// Used on startup to check if user already has an active session that can be auto-attached.
    /// </summary>
    public async Task<IReadOnlyList<UserActiveSession>> GetMyActiveSessionsAsync(CancellationToken cancellationToken = default)
    {
        // Only errors from this call propagate; everything inside the try is swallowed below.
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/sessions/mine");
            AddAuthHeader(request);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var sessions = await response.Content.ReadFromJsonAsync<UserActiveSession[]>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);

            return sessions ?? Array.Empty<UserActiveSession>();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get user's active sessions");
            // Every failure inside the try, including a non-success status, returns an empty list,
            // so an empty result does not tell no sessions from a failed read.
            return Array.Empty<UserActiveSession>();
        }
    }

    /// <summary>
    /// Starts a new session with the specified station.
    /// </summary>
    /// <param name="stationId">The station to connect to.</param>
    /// <param name="requestTx">Whether to request TX permission (start as TX operator).</param>
    /// <param name="sessionMode">"Rx" for a listen-only session; null for duplex. Optional.</param>
    public async Task<SessionStartResult> StartSessionAsync(
        Guid stationId,
        bool requestTx = true,
        string? sessionMode = null,
        CancellationToken cancellationToken = default)
    {
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            _logger?.LogInformation("Starting session for station {StationId}", stationId);

            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/sessions/start");
            AddAuthHeader(request);
            request.Content = JsonContent.Create(new StartSessionRequest
            {
                StationId = stationId,
                RequestTx = requestTx,
                SessionMode = sessionMode
            }, options: _jsonOptions);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // Defaults come from the status alone: a 409 with no readable message gives the
                // message HTTP 409 and reason code 409.
                var errorMessage = $"HTTP {(int)response.StatusCode}";
                // In this branch the reason code is the HTTP status; the failure paths further
                // down use 0, so a non-zero code marks a refusal by the server and 0 a local or
                // transport failure.
                int reasonCode = (int)response.StatusCode;
                try
                {
                    var errorJson = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(errorJson))
                    {
                        // A body that is not the error shape, or not JSON at all, is swallowed by
                        // the bare catch and leaves the status-based message in place.
                        var apiError = JsonSerializer.Deserialize<ApiErrorResponse>(errorJson, _jsonOptions);
                        if (apiError?.Message is not null)
                        {
                            errorMessage = apiError.Message;
                        }
                    }
                }
                catch
                {
                    // Failed to parse error response - use HTTP status code
                }
                
                _logger?.LogWarning("Failed to start session: {Error} (code {ReasonCode})", errorMessage, reasonCode);
                return SessionStartResult.Failed(errorMessage, reasonCode);
            }

            var result = await response.Content.ReadFromJsonAsync<SessionStartResponse>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);

            if (result is null)
            {
                // A literal null body is treated as a local failure, with reason code 0.
                return SessionStartResult.Failed("Invalid response from server", 0);
            }

            // Missing band and mode lists become empty arrays and a missing duration becomes null
            // rather than zero; for example MaxSessionDurationSeconds 5400 becomes a 90-minute
            // TimeSpan.
            var permissions = new SessionPermissions
            {
                TxAllowed = result.Permissions.TxAllowed,
                AllowedBands = result.Permissions.AllowedBands is null ? [] : [.. result.Permissions.AllowedBands],
                AllowedModes = result.Permissions.AllowedModes is null ? [] : [.. result.Permissions.AllowedModes],
                MaxPowerWatts = result.Permissions.MaxPowerWatts,
                MaxSessionDuration = result.Permissions.MaxSessionDurationSeconds.HasValue
                    ? TimeSpan.FromSeconds(result.Permissions.MaxSessionDurationSeconds.Value)
                    : null
            };

            ImmutableArray<IceCandidateDto>? iceCandidates = null;
            // A null array and an empty array both leave iceCandidates null, so callers see either
            // null or a non-empty list.
            if (result.IceCandidates is not null && result.IceCandidates.Length > 0)
            {
                // Each wire candidate is copied field by field into the contract type, so later
                // changes to the response shape stay local to this method.
                iceCandidates = ImmutableArray.ToImmutableArray(result.IceCandidates.Select(c => new IceCandidateDto
                {
                    Type = c.Type,
                    Transport = c.Transport,
                    Address = c.Address,
                    Port = c.Port,
                    Priority = c.Priority,
                    RelatedAddress = c.RelatedAddress,
                    RelatedPort = c.RelatedPort,
                    TlsHostname = c.TlsHostname,
                    GatewayPublicKeyBase64 = c.GatewayPublicKeyBase64
                }));
            }

            IceCredentialsDto? iceCredentials = null;
            // Without credentials in the response, the result carries null rather than an empty
            // credentials object.
            if (result.IceCredentials is not null)
            {
                iceCredentials = new IceCredentialsDto
                {
                    UsernameFragment = result.IceCredentials.UsernameFragment,
                    Password = result.IceCredentials.Password
                };
            }

            _logger?.LogInformation("Session {SessionId} started, gateway: {Gateway}, TX: {TxAllowed}, ICE candidates: {CandidateCount}",
                result.SessionId, result.GatewayEndpoint, permissions.TxAllowed, iceCandidates?.Length ?? 0);

            // Ticket and gateway key arrive as base64 and are decoded here; an invalid or null
            // value throws, and the catch turns that into a failure with reason code 0.
            return SessionStartResult.Succeeded(
                result.SessionId,
                result.GatewayEndpoint,
                Convert.FromBase64String(result.TicketBase64),
                Convert.FromBase64String(result.GatewayPublicKeyBase64),
                permissions,
                iceCandidates,
                iceCredentials,
                result.HasSatellite,
                result.SessionMode);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Start session request failed");
            // Exceptions never leave this method past this point; only EnsureAuthenticatedAsync
            // can throw to the caller.
            return SessionStartResult.Failed($"Request failed: {ex.Message}", 0);
        }
    }

    /// <summary>
    /// Stops the authenticated user's session on the specified session.
    /// </summary>
    /// <param name="sessionId">The session ID to stop.</param>
    public async Task<bool> StopSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            _logger?.LogInformation("Stopping session {SessionId}", sessionId);

            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/sessions/stop");
            AddAuthHeader(request);

            // Unlike ForceStopSessionAsync, the session id travels in a JSON body rather than the
            // path.
            request.Content = JsonContent.Create(new StopSessionRequest { SessionId = sessionId }, options: _jsonOptions);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // Only the status is logged on failure; the response body is not read.
                _logger?.LogWarning("Failed to stop session {SessionId}: {StatusCode}",
                    sessionId, response.StatusCode);
                return false;
            }

            _logger?.LogInformation("Session {SessionId} stopped", sessionId);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Stop session request failed");
            // Exceptions, cancellation included, also return false, so false covers both a refused
            // stop and one that never reached the server.
            return false;
        }
    }

    /// <summary>
    /// Force-stops a session, including orphaned sessions not owned by the current user.
    /// </summary>
    public async Task<bool> ForceStopSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            _logger?.LogInformation("Force-stopping session {SessionId}", sessionId);

            // The session id is in the path and the request has no body.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/sessions/{sessionId}/force-stop");
            AddAuthHeader(request);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // The server's message is read only for the log; the caller just gets false.
                var error = await TryParseErrorAsync(response, cancellationToken).ConfigureAwait(false);
                _logger?.LogWarning("Failed to force-stop session {SessionId}: {Error}", sessionId, error);
                return false;
            }

            _logger?.LogInformation("Session {SessionId} force-stopped", sessionId);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Force-stop session request failed");
            return false;
        }
    }

    /// <summary>
    /// Gets a one-shot Satellite token + RRC URL for the operator's session.
    /// The token is the login gate for SmartSDR-brand clients connecting to the
    /// WAN-local RRC socket.
    /// </summary>
    public async Task<SatelliteTokenResult> GetSatelliteTokenAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"/api/sessions/{sessionId}/satellite-token");
            // The session id goes in the path and the request has no body; the bearer header alone
            // identifies the caller.
            AddAuthHeader(request);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = await TryParseErrorAsync(response, cancellationToken).ConfigureAwait(false);
                _logger?.LogWarning("Failed to get satellite token: {Error}", error);
                return SatelliteTokenResult.Failed(error);
            }

            var result = await response.Content
                .ReadFromJsonAsync<SatelliteTokenResponse>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);

            if (result is null)
            {
                // A literal null body is the only parse outcome turned into a message here;
                // malformed JSON goes through the catch.
                return SatelliteTokenResult.Failed("Invalid response from server");
            }

            // Nonce and URL are passed on exactly as received.
            return SatelliteTokenResult.Succeeded(result.Nonce, result.Url);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Get satellite token request failed");
            return SatelliteTokenResult.Failed($"Request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Logs out and clears stored tokens.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Only local state is cleared and no request is sent to the server. Waiting for the lock
        // can throw OperationCanceledException, the one way this method fails.
        await _tokenLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _accessToken = null;
            _refreshToken = null;
            // Resetting the expiry means a later sign-in starts from a clean value rather than an
            // old one.
            _tokenExpiry = default;
            _userId = null;
        }
        finally
        {
            _tokenLock.Release();
        }

        _logger?.LogInformation("Logged out");
    }

    /// <summary>
    /// Gets the authenticated user's profile including billing address.
    /// </summary>
    public async Task<UserProfileResult> GetUserProfileAsync(CancellationToken cancellationToken = default)
    {
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/users/me/profile");
            AddAuthHeader(request);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // Failure text comes from TryParseErrorAsync, so it is the server's message when
                // one is present.
                var error = await TryParseErrorAsync(response, cancellationToken).ConfigureAwait(false);
                _logger?.LogWarning("Failed to get user profile: {Error}", error);
                return UserProfileResult.Failed(error);
            }

            var profile = await response.Content.ReadFromJsonAsync<UserProfile>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);

            if (profile is null)
            {
                return UserProfileResult.Failed("Invalid response from server");
            }

            _logger?.LogInformation("Retrieved profile for user {UserId}", profile.UserId);
            return UserProfileResult.Succeeded(profile);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Get profile request failed");
            return UserProfileResult.Failed($"Request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Gets the authenticated user's transaction history.
    /// </summary>
    public async Task<TransactionsResult> GetTransactionsAsync(int limit = 50, int offset = 0, CancellationToken cancellationToken = default)
    {
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // limit and offset are inserted without checks: the defaults give
            // /api/billing/transactions?limit=50&offset=0, and the second page of 50 uses
            // offset=50.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/billing/transactions?limit={limit}&offset={offset}");
            AddAuthHeader(request);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var error = await TryParseErrorAsync(response, cancellationToken).ConfigureAwait(false);
                _logger?.LogWarning("Failed to get transactions: {Error}", error);
                return TransactionsResult.Failed(error);
            }

            var transactions = await response
                .Content.ReadFromJsonAsync<BalanceTransaction[]>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);

            _logger?.LogInformation("Retrieved {Count} transactions", transactions?.Length ?? 0);
            // A null body counts as success with an empty list.
            return TransactionsResult.Succeeded(transactions ?? []);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Get transactions request failed");
            return TransactionsResult.Failed($"Request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Updates the authenticated user's personal profile (name).
    /// </summary>
    public async Task<bool> UpdateProfileAsync(UpdateProfileRequest profileRequest, CancellationToken cancellationToken = default)
    {
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Put, "/api/users/me/profile");
            AddAuthHeader(request);
            // The caller's request object is serialized as it is, with the camelCase options.
            request.Content = JsonContent.Create(profileRequest, options: _jsonOptions);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // Only the status is logged; the body is not read, so the caller gets false with
                // no message.
                _logger?.LogWarning("Failed to update profile: {StatusCode}", response.StatusCode);
                return false;
            }

            _logger?.LogInformation("Profile updated successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Update profile request failed");
            return false;
        }
    }

    /// <summary>
    /// Updates the authenticated user's billing address (including non-EU flag).
    /// </summary>
    public async Task<bool> UpdateBillingAddressAsync(UpdateBillingAddressRequest addressRequest, CancellationToken cancellationToken = default)
    {
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Put, "/api/users/me/billing-address");
            AddAuthHeader(request);
            // Same request pattern as UpdateProfileAsync, with the address object serialized as
            // the body.
            request.Content = JsonContent.Create(addressRequest, options: _jsonOptions);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // As in UpdateProfileAsync, false is the only failure signal.
                _logger?.LogWarning("Failed to update billing address: {StatusCode}", response.StatusCode);
                return false;
            }

            _logger?.LogInformation("Billing address updated successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Update billing address request failed");
            return false;
        }
    }

    /// <summary>
    /// Gets the authenticated user's current balance.
    /// </summary>
    public async Task<decimal?> GetBalanceAsync(CancellationToken cancellationToken = default)
    {
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/users/me/balance");
            AddAuthHeader(request);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            // Null is returned for a refused request, a null body and any exception, so null does
            // not mean a zero balance.
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("Failed to get balance: {StatusCode}", response.StatusCode);
                return null;
            }

            var result = await response.Content.ReadFromJsonAsync<BalanceResponse>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);
            return result?.Balance;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Get balance request failed");
            return null;
        }
    }

    /// <summary>
    /// Gets authenticated user's license verification status.
    /// </summary>
    public async Task<LicenseStatusResult> GetLicenseStatusAsync(CancellationToken cancellationToken = default)
    {
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/license/status");
            AddAuthHeader(request);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var error = await TryParseErrorAsync(response, cancellationToken).ConfigureAwait(false);
                _logger?.LogWarning("Failed to get license status: {Error}", error);
                return LicenseStatusResult.Failed(error);
            }

            var licenseStatus = await response.Content.ReadFromJsonAsync<LicenseStatus>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);

            if (licenseStatus is null)
            {
                return LicenseStatusResult.Failed("Invalid response from server");
            }

            // Only the verification status is logged, not the rest of the license record.
            _logger?.LogInformation("Retrieved license status: {Status}", licenseStatus.VerificationStatus);
            return LicenseStatusResult.Succeeded(licenseStatus);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Get license status request failed");
            return LicenseStatusResult.Failed($"Request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Triggers license verification for authenticated user's callsign.
    /// </summary>
    public async Task<LicenseVerificationResult> VerifyCallsignAsync(string callsign, CancellationToken cancellationToken = default)
    {
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/license/verify-callsign");
            AddAuthHeader(request);
            // The callsign is wrapped in a one-property object and serialized as a camelCase
            // callsign field.
            request.Content = JsonContent.Create(new { callsign }, options: _jsonOptions);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var error = await TryParseErrorAsync(response, cancellationToken).ConfigureAwait(false);
                _logger?.LogWarning("Failed to verify callsign {Callsign}: {Error}", callsign, error);
                return LicenseVerificationResult.Failed(error);
            }

            var verifyResponse = await response.Content.ReadFromJsonAsync<VerifyCallsignResponse>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);

            if (verifyResponse is null)
            {
                return LicenseVerificationResult.Failed("Invalid response from server");
            }

            _logger?.LogInformation("Callsign {Callsign} verification result: {Status}", callsign, verifyResponse.Status);
            return LicenseVerificationResult.Succeeded(
                verifyResponse.LicenseId ?? "",
                verifyResponse.Status ?? "",
                verifyResponse.LicenseClass,
                verifyResponse.ExpirationDate,
                verifyResponse.Message);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Verify callsign request failed");
            return LicenseVerificationResult.Failed($"Request failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Holds the token lock across the check and any renewal, so concurrent callers that find the
    /// token near expiry queue up: the first renews, and the rest then see the new expiry and skip
    /// renewing.
    /// </summary>
    private async Task EnsureAuthenticatedAsync(CancellationToken cancellationToken)
    {
        await _tokenLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_accessToken is null)
            {
                throw new InvalidOperationException("Not authenticated. Call LoginAsync first.");
            }

            // Refresh if token expires within 30 seconds
            if (_tokenExpiry < DateTimeOffset.UtcNow.AddSeconds(30))
            {
                // Example: with expiry at 12:00:00, a call at 11:59:40 compares 12:00:00 with
                // 12:00:10 and renews, while a call at 11:59:20 compares it with 11:59:50 and does
                // not.
                await RefreshTokenInternalAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    /// <summary>
    /// Must run with _tokenLock held; it writes the token fields directly and takes no lock of its
    /// own, since the semaphore is not re-entrant and its caller already owns it.
    /// </summary>
    private async Task RefreshTokenInternalAsync(CancellationToken cancellationToken)
    {
        // After a refused renewal both tokens are null, so EnsureAuthenticatedAsync stops at its
        // own null check before it reaches this point.
        if (_refreshToken is null)
        {
            throw new InvalidOperationException("No refresh token available");
        }

        _logger?.LogDebug("Refreshing access token");

        var request = new { refreshToken = _refreshToken };
        var response = await _httpClient.PostAsJsonAsync("/api/auth/refresh", request, _jsonOptions, cancellationToken)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // A refused renewal signs the client out locally: IsAuthenticated turns false and
            // later calls throw Not authenticated until the next sign-in.
            _accessToken = null;
            _refreshToken = null;
            throw new InvalidOperationException("Token refresh failed. Please login again.");
        }

        var result = await response.Content.ReadFromJsonAsync<LoginResponse>(_jsonOptions, cancellationToken)
            .ConfigureAwait(false);

        if (result is null)
        {
            // A literal null body throws without clearing anything, so the old tokens and expiry
            // stay and the next call tries the renewal again.
            throw new InvalidOperationException("Invalid refresh response");
        }

        _accessToken = result.AccessToken;
        // The refresh token is replaced as well; if the response carried none, the next renewal
        // throws No refresh token available.
        _refreshToken = result.RefreshToken;
        _tokenExpiry = DateTimeOffset.UtcNow.AddSeconds(result.ExpiresInSeconds);

        _logger?.LogDebug("Token refreshed, expires at {Expiry}", _tokenExpiry);
    }

    private void AddAuthHeader(HttpRequestMessage request)
    {
        if (_accessToken is not null)
        {
            // Reads the token without the lock, after EnsureAuthenticatedAsync has released it;
            // with no token the request goes out with no Authorization header.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);
        }
    }

    private static string GetDeviceFingerprint()
    {
        // Create a stable fingerprint from machine info
        var raw = $"{Environment.MachineName}|{Environment.OSVersion}|{Environment.UserName}";
        // Only the digest is sent, not the raw names. SHA-256 gives 32 bytes, rendered below as 64
        // lowercase hex characters, and the value changes whenever any of the three parts changes,
        // such as an OS version string after an update.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Never throws: a parsed message wins, a parsed body without a message gives status text such
    /// as HTTP 404, and any read or parse failure gives the status with its reason phrase, such as
    /// HTTP 404: Not Found.
    /// </summary>
    private async Task<string> TryParseErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ApiErrorResponse>(_jsonOptions, cancellationToken)
                .ConfigureAwait(false);
            return error?.Message ?? $"HTTP {(int)response.StatusCode}";
        }
        catch
        {
            return $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}";
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Only the semaphore is released here, not the HttpClient. Any later call that waits on
        // the lock then fails with ObjectDisposedException.
        _tokenLock.Dispose();
    }
}
