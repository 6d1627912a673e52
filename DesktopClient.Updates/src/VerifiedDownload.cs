using System.Net.Http;
using System.Security.Cryptography;

namespace DesktopClient.Updates;

/// <summary>Fetches the file the signed manifest names - after the signature has been checked - and refuses
/// to return it unless its bytes are exactly the file that was signed.</summary>
/// <remarks>
/// The manifest is what vouches for the file, not the URL: this class only accepts a file matching the
/// SHA-256 the release CI wrote and the length it states.
/// </remarks>
public sealed class VerifiedDownload
{
    /// <summary>A stream that has sent <i>nothing</i> for this long is hung, not slow.</summary>
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// 81,920 bytes, below the 85,000-byte large object heap threshold.
    /// </summary>
    private const int BufferSize = 80 * 1024;

    private readonly HttpClient _http;

    private readonly string _folder;

    private readonly TimeSpan _idleTimeout;

    public VerifiedDownload(HttpClient http, string folder, TimeSpan? idleTimeout = null)
    {
        _http = http;
        _folder = folder;
        _idleTimeout = idleTimeout ?? DefaultIdleTimeout;
    }

    /// <summary>Returns the path of a file in the download folder that <i>is</i> the signed file - from
    /// the cache when it already is, otherwise freshly downloaded.</summary>
    public async Task<string?> FetchAsync(UpdateManifest manifest, Uri url, IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(_folder);

        // The manifest must already have passed Problem: its file-name rule, with no separators,
        // is what keeps this path inside the folder.
        var cached = Path.Combine(_folder, manifest.File);

        // A file already on disk that matches the signed digest is used directly.
        if (File.Exists(cached) && await MatchesAsync(cached, manifest, ct).ConfigureAwait(false))
            return cached;

        // Written beside the final name, so the move below stays within one folder.
        var part = cached + ".part";

        try
        {
            await DownloadAsync(url, part, manifest, progress, ct).ConfigureAwait(false);

            // The decision is made on the whole file before it can become the update: a match of the SHA is
            // what "good" is, and anything else - a mirror that stopped mid-way, a disk that lied - is a
            // failure to redo, not a file to keep.
            if (!await MatchesAsync(part, manifest, ct).ConfigureAwait(false))
                throw new UpdateDownloadException($"{manifest.File} does not match the signed digest.");

            // Overwrites a cached file of the same name that failed the match above.
            File.Move(part, cached, overwrite: true);

            return cached;
        }
        finally
        {
            // After a successful move the .part file is gone and this does nothing; after any
            // failure it removes the partial download.
            TryDelete(part);
        }
    }

    /// <summary>Deletes every file in the update folder except <paramref name="keep" /> (a signed file name,
    /// or <see langword="null" /> for "all of them"). Best-effort: a file the OS will not let us touch is
    /// skipped, never turned into a failure.</summary>
    public void RemoveOthers(string? keep)
    {
        if (!Directory.Exists(_folder))
            return;

        foreach (var path in Directory.EnumerateFiles(_folder))
        {
            // Ordinal comparison, so keep must match the name exactly. Leftover .part files are
            // removed as well.
            if (keep is null || !string.Equals(Path.GetFileName(path), keep, StringComparison.Ordinal))
                TryDelete(path);
        }
    }

    private async Task DownloadAsync(Uri url, string path, UpdateManifest manifest, IProgress<double>? progress, CancellationToken ct)
    {
        // A timeout, but not an absolute one. A large install can take hours on a slow line, and a
        // wall-clock limit on it would abort the update of a slow but healthy connection, forever. What
        // tells a download that is still downloading from one that has hung is whether <i>anything</i> has
        // arrived lately, so the token is re-armed after every chunk that lands, and fires only after this
        // long with nothing at all.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This first arm also bounds the connection and the wait for headers.
        idle.CancelAfter(_idleTimeout);

        using var reply = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, idle.Token)
                                     .ConfigureAwait(false);

        if (!reply.IsSuccessStatusCode)
            throw new UpdateDownloadException($"{manifest.File}: the server answered {(int)reply.StatusCode}.");

        await using var source = await reply.Content.ReadAsStreamAsync(idle.Token).ConfigureAwait(false);
        await using var destination = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize,
                                                     useAsync: true);

        var buffer = new byte[BufferSize];
        long written = 0;
        int read;

        while ((read = await source.ReadAsync(buffer, idle.Token).ConfigureAwait(false)) > 0)
        {
            // Re-arming resets the timer, so only a gap of _idleTimeout with no bytes cancels.
            idle.CancelAfter(_idleTimeout);
            // Counted before writing, so a chunk that breaks the cap never reaches the disk. A
            // file shorter than Size is caught by the length check in MatchesAsync.
            written += read;

            // The file is capped by the signed size <i>before</i> the payload has proven itself: refusing
            // here keeps a forged link from filling the disk while the hash check is still pending.
            if (written > manifest.Size)
                throw new UpdateDownloadException($"{manifest.File} is larger than the signed manifest says.");

            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            // A fraction from 0 to 1: 50 MiB of a 200 MiB file reports 0.25. The cap above keeps
            // it from passing 1.
            progress?.Report(written / (double)manifest.Size);
        }
    }

    /// <summary>Whether a whole file is the signed one: its length first, so a download that has not even
    /// finished does not get hashed for nothing.</summary>
    internal static async Task<bool> MatchesAsync(string path, UpdateManifest manifest, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize,
                                                useAsync: true);

        return await MatchesAsync(stream, manifest, ct).ConfigureAwait(false);
    }

    /// <summary>Whether an open file <b>is</b> the signed one, hashed from position 0. Taking the handle
    /// itself lets a caller hash the exact handle it then goes on to use.</summary>
    public static async Task<bool> MatchesAsync(FileStream stream, UpdateManifest manifest, CancellationToken ct)
    {
        // A length mismatch returns false without reading the file.
        if (stream.Length != manifest.Size)
            return false;

        // Reset because a caller's handle may already have been read or written.
        stream.Position = 0;
        // Lower-case hex, the only form Hex64 admits in a manifest.
        var digest = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));

        return string.Equals(digest, manifest.Sha256, StringComparison.Ordinal);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Cache hygiene, nothing more: a leftover file is replaced by name on the next download.
        }
    }
}

/// <summary>The failures this package reports by exception because they have no sensible answer: a link
/// that does not answer, or bytes that are not what was signed.</summary>
public sealed class UpdateDownloadException(string message, Exception? inner = null) : Exception(message, inner);
