using System.Text.Json;
using ConnectivityPlane.Tunnel.Crypto;

namespace StationAgent.Core;

/// <summary>
/// Where the agent keeps its Noise static keypair, between runs, as Base64 inside one JSON file.
/// </summary>
/// <remarks>
/// <para><b>Pairing depends on this.</b> The public half is what the control plane holds
/// for this station, and is already trusted by every client paired with it. A fresh key
/// on every start would orphan every existing pairing with no error anywhere, because a
/// client only notices a moved key at the next handshake.</para>
/// </remarks>
public static class NoiseKeyStore
{
    public const string FileName = "noise-key.json";

    /// <remarks>
    /// A corrupt file is <i>not</i> silently replaced. Doing so would mint a new key behind
    /// the back of the control plane, which still holds the old public key, and strand
    /// every paired client with no way to tell what went wrong. Refusing to start is the
    /// honest behaviour: the operator needs to re-register the station and re-pair,
    /// deliberately.
    /// </remarks>
    public static NoiseKeyPair LoadOrCreate(string dataDir)
    {
        var path = Path.Combine(dataDir, FileName);
        // An existing file always wins. A corrupt one throws rather than falling through to
        // generating a new key.
        if (File.Exists(path))
            return Load(path);

        // Does nothing if the directory already exists.
        Directory.CreateDirectory(dataDir);
        var pair = NoiseKeyPair.Generate();
        var stored = new StoredKeyPair(
            Convert.ToBase64String(pair.PrivateKey),
            Convert.ToBase64String(pair.PublicKey));
        var json = JsonSerializer.Serialize(stored);

        // On Windows the file relies on the ACLs inherited from its directory. On Unix an
        // explicit owner-only mode is set.
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllText(path, json);
        }
        else
        {
            // The file is created owner-only, so the key is never readable by others, not even
            // before the mode below is applied.
            using (var writer = new StreamWriter(path, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
            {
                writer.Write(json);
            }
            // The owner-only mode is applied again after the write, for a file that already existed.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return pair;
    }

    private static NoiseKeyPair Load(string path)
    {
        // Only JSON, Base64 and key-shape errors count as corruption. Other errors, such as an
        // unreadable file, escape unwrapped.
        try
        {
            // A file that parses but is `null` throws NullReferenceException rather than
            // JsonException, and would escape this catch and crash startup outside it.
            var stored = JsonSerializer.Deserialize<StoredKeyPair>(File.ReadAllText(path))
                ?? throw new JsonException("file deserialized to null");
            // An ArgumentException from FromKeys, for example a key of the wrong length, is
            // reported as corruption as well.
            return NoiseKeyPair.FromKeys(
                Convert.FromBase64String(stored.PrivateKeyBase64),
                Convert.FromBase64String(stored.PublicKeyBase64));
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException)
        {
            // The inner exception is kept so the operator can see which part of the file failed.
            throw new InvalidOperationException(
                $"Noise key file '{path}' is corrupt. Refusing to regenerate automatically because "
                + "the registered public key would be orphaned. Restore the file from backup, or "
                + "delete it AND re-register the agent to rotate the key.",
                ex);
        }
    }

    private sealed record StoredKeyPair(string PrivateKeyBase64, string PublicKeyBase64);
}
