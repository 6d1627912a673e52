using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DesktopClient.Updates;

/// <summary>The JSON the release CI signs and the server serves.</summary>
/// <remarks>
/// One format number up front: a signed blob whose layout turns out to be wrong has to be re-issuable
/// under a correct one, so the version of the format travels inside the signed bytes rather than being
/// assumed. A manifest in a format this client does not know - or about a product it is not - is
/// <b>refused</b>.
/// </remarks>
public sealed record UpdateManifest(
    int Format,
    string Product,
    string Version,
    string Platform,
    string File,
    string Sha256,
    long Size,
    DateTimeOffset Published)
{
    /// <summary>The only format this build understands.</summary>
    public const int CurrentFormat = 1;

    /// <summary>What a manifest must say to be believed as ours.</summary>
    public const string ProductName = "SyveVo-Connect";

    /// <summary>The biggest payload a manifest may announce.
    /// <para>
    /// That also makes the size a defence in its own right: a wrong <c>Size</c> in a signed
    /// manifest can never make us read more than this from a file we downloaded ourselves.
    /// </para></summary>
    public const long MaxSize = 1024L * 1024 * 1024;

    /// <summary>
    /// These options both write the bytes to sign and read them back. Never writes null properties
    /// too, so every field is in the signed bytes. Reading is case-sensitive, so the names must be
    /// exactly camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>A downloadable file name, with no path in it - a separator here would name somewhere
    /// outside the download directory.</summary>
    private static readonly Regex FileName = new(@"^SyveVo-[A-Za-z0-9.\-]+\.(exe|dmg|AppImage)\z",
                                                 RegexOptions.CultureInvariant);

    /// <summary>
    /// Lower case only, because the computed digest is lower-case hex compared ordinally.
    /// </summary>
    private static readonly Regex Hex64 = new("^[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);

    /// <summary>The exact bytes to sign: this serialisation and no other, because the signature covers
    /// bytes and bytes only - one space of difference between the writer and the checker is every
    /// manifest failing to verify.</summary>
    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    /// <summary>Reads signed bytes that have already been verified; the reason on failure is for the
    /// operator's log, never parsed back.</summary>
    public static UpdateManifest? TryParse(ReadOnlySpan<byte> bytes, out string reason)
    {
        UpdateManifest? manifest;

        try
        {
            // A property missing from the JSON arrives as its default (null, or 0 for Format and
            // Size), which Problem then refuses.
            manifest = JsonSerializer.Deserialize<UpdateManifest>(bytes, Json);
        }
        catch (JsonException ex)
        {
            reason = $"manifest is not valid JSON ({ex.Message})";
            return null;
        }

        if (manifest is null)
        {
            reason = "manifest is empty";
            return null;
        }

        // An empty reason means success. Callers get a null manifest exactly when the reason is
        // non-empty.
        reason = manifest.Problem() ?? string.Empty;
        return reason.Length == 0 ? manifest : null;
    }

    /// <summary>Everything this client refuses a manifest over once its signature already checks out: a
    /// signed manifest is something <i>we</i> produced, so we also check that the producer stayed consistent.
    /// Kept apart from <see cref="TryParse" /> so a test can interrogate a manifest that is well-formed on
    /// the wire but not what the run requires.</summary>
    public string? Problem()
    {
        if (this is null)
            return "the manifest is empty";

        // The format is checked first, so no other field is judged under a layout this build does
        // not know.
        if (Format != CurrentFormat)
            return $"manifest format {Format} is not {CurrentFormat}";

        if (Product != ProductName)
            return $"manifest is for {Product}, not {ProductName}";

        if (!ReleaseVersion.TryParse(Version, out _))
            return $"version '{Version}' is not a release version";

        if (!UpdatePlatform.IsKnown(Platform))
            return $"platform '{Platform}' is not known";

        // The null test comes first because IsMatch throws on null. \z rather than $ also refuses
        // a trailing newline.
        if (File is null || !FileName.IsMatch(File))
            return $"file name '{File}' is not a release file name";

        if (Sha256 is null || !Hex64.IsMatch(Sha256))
            return "sha256 is not 64 lower-case hex digits";

        // At most 1,073,741,824 bytes (1 GiB); zero is refused too.
        if (Size is <= 0 or > MaxSize)
            return $"size {Size} is out of range";

        return null;
    }
}
