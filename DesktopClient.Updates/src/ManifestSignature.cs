using System.Security.Cryptography;

namespace DesktopClient.Updates;

/// <summary>
/// Signature of the update manifest. The manifest names every byte the installer will run, so it is
/// the thing being authenticated; the installer's own code signature proves who packaged it, not
/// that the release key holder published it, which is what this adds.
/// </summary>
/// <remarks>
/// ECDSA P-256, the raw r∥s form — fixed 64 bytes, nothing to parse. SHA-256 is the digest signed
/// and verified.
/// </remarks>
public static class ManifestSignature
{
    /// <summary>
    /// Signing side. The running app never calls this — the key is an operator input handed to the
    /// release tool.
    /// </summary>
    public static string Sign(ReadOnlySpan<byte> manifest, string privateKeyPem)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        // Other key sizes give signatures of a length other than 64 bytes, which Verify rejects,
        // so signing fails here instead.
        RequireP256(ecdsa);
        return Convert.ToBase64String(
            ecdsa.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    /// <summary>The public half the release tool prints when the key is generated.</summary>
    public static string PublicKeyOf(string privateKeyPem)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        RequireP256(ecdsa);
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// True when <paramref name="signatureBase64"/> is a signature over the exact
    /// <paramref name="manifest"/> bytes by one of <paramref name="trustedPublicKeys"/>. Takes the
    /// bytes rather than the parsed manifest: the caller proves it is verifying what it then reads,
    /// which a parsed manifest cannot show.
    /// </summary>
    public static bool Verify(
        ReadOnlySpan<byte> manifest,
        string? signatureBase64,
        IEnumerable<string> trustedPublicKeys)
    {
        // A missing or blank signature is a non-match, not an exception.
        if (string.IsNullOrWhiteSpace(signatureBase64))
            return false;

        byte[] signature;
        try
        {
            // Trimmed so surrounding whitespace or a trailing newline in the stored value does not
            // make it invalid Base64.
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        // P-256 raw r∥s is exactly 64 bytes; any other length is not a signature this can hold.
        if (signature.Length != 64)
            return false;

        // Any trusted key is enough, which lets Active and Successor both sign during a rotation.
        foreach (var candidate in trustedPublicKeys)
        {
            if (VerifyWith(manifest, signature, candidate))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A malformed or unsupported key entry counts as a non-match, so one bad entry does not stop
    /// the remaining keys from being tried.
    /// </summary>
    private static bool VerifyWith(ReadOnlySpan<byte> manifest, byte[] signature, string publicKey)
    {
        try
        {
            using var ecdsa = ECDsa.Create();

            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.KeySize == 256
                && ecdsa.VerifyData(
                    manifest, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return false;
        }
    }

    private static void RequireP256(ECDsa key)
    {
        if (key.KeySize != 256)
            throw new CryptographicException(
                $"The update signing key must be P-256, not a {key.KeySize}-bit key.");
    }
}
