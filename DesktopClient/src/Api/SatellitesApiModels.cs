namespace DesktopClient.Api;

/// <summary>
/// Result of fetching a satellite activation token.
/// </summary>
/// <param name="Success">Whether the request succeeded.</param>
/// <param name="Nonce">The satellite activation token.</param>
/// <param name="Url">The satellite URL to navigate to before activation.</param>
/// <param name="ErrorMessage">Error message if the request failed.</param>
public sealed record SatelliteTokenResult
{
    public required bool Success { get; init; }
    public string? Nonce { get; init; }
    public string? Url { get; init; }
    public string? ErrorMessage { get; init; }

    public static SatelliteTokenResult Succeeded(string nonce, string url) => new()
    {
        Success = true,
        Nonce = nonce,
        Url = url,
        ErrorMessage = null
    };

    /// <summary>
    /// Nonce and Url are null on failure, so check Success before reading them.
    /// </summary>
    public static SatelliteTokenResult Failed(string error) => new()
    {
        Success = false,
        Nonce = null,
        Url = null,
        ErrorMessage = error
    };
}

// Server response model for the satellite token request.
internal sealed record SatelliteTokenResponse
{
    /// <summary>
    /// Required members make System.Text.Json reject a response that lacks Nonce or Url.
    /// </summary>
    public required string Nonce { get; init; }
    public required string Url { get; init; }
}
