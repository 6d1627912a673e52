using NSec.Cryptography;

namespace ConnectivityPlane.Tunnel.Crypto;

/// <summary>
/// X25519 key pair for Noise protocol.
/// </summary>
public sealed record NoiseKeyPair : IDisposable
{
    /// <summary>
    /// Private key (32 bytes).
    /// </summary>
    public required byte[] PrivateKey { get; init; }

    /// <summary>
    /// Public key (32 bytes).
    /// </summary>
    public required byte[] PublicKey { get; init; }

    /// <summary>
    /// Generate a new X25519 key pair.
    /// </summary>
    public static NoiseKeyPair Generate()
    {
        // Generate 32 random bytes for private key
        var privateKey = new byte[32];
        // X25519 accepts any 32 bytes as a private key, so the random bytes are used as they are.
        System.Security.Cryptography.RandomNumberGenerator.Fill(privateKey);

        // Derive public key by running X25519
        var publicKey = DerivePublicKey(privateKey);

        return new NoiseKeyPair
        {
            PrivateKey = privateKey,
            PublicKey = publicKey
        };
    }

    /// <summary>
    /// Create from existing keys.
    /// </summary>
    public static NoiseKeyPair FromKeys(byte[] privateKey, byte[] publicKey)
    {
        // The copies keep Dispose from zeroing the caller's arrays. Nothing checks that the public
        // key matches the private one.
        return new NoiseKeyPair
        {
            PrivateKey = (byte[])privateKey.Clone(),
            PublicKey = (byte[])publicKey.Clone()
        };
    }

    private static byte[] DerivePublicKey(byte[] privateKey)
    {
        // Use NSec to derive public key from private
        using var key = Key.Import(KeyAgreementAlgorithm.X25519, privateKey, KeyBlobFormat.RawPrivateKey);
        // The imported NSec key is disposed when this method returns; only the exported public
        // bytes survive.
        return key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
    }

    /// <summary>
    /// Dispose sensitive key material.
    /// </summary>
    public void Dispose()
    {
        // This zeroes the array in place. A record copy made with `with` shares the same array, so
        // that copy is wiped too.
        if (PrivateKey != null)
        {
            Array.Clear(PrivateKey, 0, PrivateKey.Length);
        }
    }
}
