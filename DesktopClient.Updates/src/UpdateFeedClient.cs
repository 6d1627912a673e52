using System.Net.Http;
using System.Net.Http.Json;

namespace DesktopClient.Updates;

/// <summary>Reads the release feed the server publishes, and answers one question:
/// what, if anything, should the operator install next?</summary>
/// <remarks>
/// The feed is unauthenticated on purpose: any build of the client must be able to find an upgrade, and a
/// shared secret here would have to ship in the client - and every copy of it is one more secret to rotate.
/// Trust rests entirely on the signature over the manifest instead.
///
/// Everything below the network edges - reading and signature checking a manifest, deciding whether it is
/// newer than the running build, building the download URL - is pure, so the tests drive it from signed
/// bytes produced inside the test itself, with no HTTP and no server.
/// </remarks>
public sealed class UpdateFeedClient
{
    public const string FeedPath = "/api/desktop/update/";
    public const string DownloadsPath = "/downloads/";

    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(30);

    /// <summary>What a feed answer can legitimately be: far above any real reply, but small enough that a
    /// hostile one fails here instead of being buffered and parsed.</summary>
    private const int MaxResponseBytes = 64 * 1024;

    private readonly HttpClient _http;

    private readonly Uri _server;

    private readonly IReadOnlyList<string> _trustedKeys;

    public UpdateFeedClient(HttpClient http, Uri server, IReadOnlyList<string> trustedKeys)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(server);

        // Both relative-URI joins below need an absolute base, so a relative one is refused here
        // rather than on the first check.
        if (!server.IsAbsoluteUri)
            throw new ArgumentException("The update server must be an absolute address.", nameof(server));

        // With no key there is nothing to check a signature against, so an empty list fails at
        // construction instead of on every check.
        if (trustedKeys.Count == 0)
            throw new ArgumentException("At least one trusted key is needed.", nameof(trustedKeys));

        _http = http;
        _server = server;
        _trustedKeys = trustedKeys;
    }

    /// <summary>Asks the server for the newest build of <paramref name="platform" />.</summary>
    public async Task<UpdateCheck> CheckAsync(string platform, string runningVersion, CancellationToken ct)
    {
        // The platform is appended to the URL path unescaped, so only the known tags may reach the
        // request.
        if (!UpdatePlatform.IsKnown(platform))
            return new UpdateCheck.Unavailable($"no releases are built for platform '{platform}'");

        if (!ReleaseVersion.TryParse(runningVersion, out _))
            return new UpdateCheck.Unavailable($"'{runningVersion}' is not a release build");

        FeedResponse response;

        try
        {
            // Linked, so the caller's token still cancels; the deadline is armed on this source
            // only.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(CheckTimeout);

            // Headers only, so the body is not read before the size cap below is applied.
            using var reply = await _http.GetAsync(new Uri(_server, FeedPath + platform),
                                                   HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                                          .ConfigureAwait(false);

            if (!reply.IsSuccessStatusCode)
                return new UpdateCheck.Unavailable($"the server answered {(int)reply.StatusCode}");

            // Buffered under the cap before the JSON reader touches it.
            await reply.Content.LoadIntoBufferAsync(MaxResponseBytes, timeout.Token).ConfigureAwait(false);
            // A body of the JSON literal null yields a null response, which Evaluate treats as "no
            // manifest".
            response = await reply.Content.ReadFromJsonAsync<FeedResponse>(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException
                                       or NotSupportedException or OperationCanceledException
                                  && !ct.IsCancellationRequested)
        {
            // OperationCanceledException here is the deadline, not the caller (the linked token and this
            // filter); the updater must never die of someone else's network problem, so every way the
            // check can end becomes an answer.
            return new UpdateCheck.Unavailable($"the feed could not be read ({e.GetType().Name})");
        }

        // Outside the try, so the catch above covers only reading the feed and never the
        // evaluation.
        return Evaluate(response, platform, runningVersion);
    }

    /// <summary>The decision proper, separated from the network so the tests can aim every kind of feed -
    /// and every way of tampering with one - straight at it.</summary>
    internal UpdateCheck Evaluate(FeedResponse response, string platform, string runningVersion)
    {
        // The response itself may be null here, not just its manifest.
        var packed = response?.Manifest;

        if (packed is not { Length: > 0 })
            return new UpdateCheck.Unavailable("the feed sent no manifest");

        byte[] bytes;

        try
        {
            bytes = Convert.FromBase64String(packed);
        }
        catch (FormatException)
        {
            return new UpdateCheck.Unavailable("the manifest is not base64");
        }

        // First: a feed that is not signed by somebody we trust is not believable about anything else in it.
        if (!ManifestSignature.Verify(bytes, response!.Signature, _trustedKeys))
            return new UpdateCheck.Unavailable("the manifest is not signed by a trusted key", Refused: true);

        // Parsed only after the signature holds, so no field is read from unverified bytes.
        var manifest = UpdateManifest.TryParse(bytes, out var reason);

        if (manifest is null)
            return new UpdateCheck.Unavailable(reason);

        // A genuinely signed manifest for another platform is still refused, for example a
        // macos-arm64 manifest served on the linux-x64 path.
        if (manifest.Platform != platform)
            return new UpdateCheck.Unavailable($"the manifest is for {manifest.Platform}, not {platform}");

        // Strictly greater: applying the same version again would only loop.
        if (!ReleaseVersion.IsNewer(manifest.Version, runningVersion))
            return new UpdateCheck.UpToDate(manifest.Version);

        return new UpdateCheck.Available(manifest, new Uri(_server, DownloadsPath + Uri.EscapeDataString(manifest.File)));
    }

    /// <summary>
    /// ReadFromJsonAsync without options uses the web defaults, so "manifest" and "signature" match
    /// case-insensitively.
    /// </summary>
    internal sealed record FeedResponse(string Manifest, string Signature);
}
