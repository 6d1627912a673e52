/*
 * Wraps one 32-byte ChaCha20-Poly1305 key and seals or opens packets with it, building a 12-byte
 * nonce from a counter. In the main overloads the caller passes a 32-bit counter, written
 * little-endian into the first four bytes with the remaining eight left zero. Array-returning and
 * span-writing overloads share that layout. The obsolete pair instead takes the counter from an
 * internal 64-bit field, and both methods of that pair advance it.
 */
using System;
using NSec.Cryptography;

namespace ConnectivityPlane.Tunnel.Crypto;

/// AEAD encryption using ChaCha20-Poly1305 via NSec.Cryptography
public sealed class RealCipherState : ICipherState, IDisposable
{
    /// <summary>
    /// Owned by this instance and released in Dispose.
    /// </summary>
    private readonly Key _key;
    private ulong _internalNonce;

    public RealCipherState(byte[] keyBytes)
    {
        // Import throws unless keyBytes holds exactly 32 bytes, the ChaCha20-Poly1305 key size.
        _key = Key.Import(AeadAlgorithm.ChaCha20Poly1305, keyBytes, KeyBlobFormat.RawSymmetricKey);
    }

    // Transport interface methods (required by ICipherState)
    // Nonce is used as-is (full 4 bytes written). Counter must already be unique per packet per session.
    public byte[] Encrypt(ReadOnlySpan<byte> plaintext, uint nonce, ReadOnlySpan<byte> associatedData = default)
    {
        // Example: nonce 5 gives bytes 05 00 00 00 followed by eight zeros, and the result is the
        // ciphertext with a 16-byte tag appended.
        var nonceWithPadding = new byte[12];
        // Write full 4-byte nonce
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(nonceWithPadding, nonce);
        return AeadAlgorithm.ChaCha20Poly1305.Encrypt(_key, nonceWithPadding, associatedData, plaintext);
    }

    public byte[]? Decrypt(ReadOnlySpan<byte> ciphertext, uint nonce, ReadOnlySpan<byte> associatedData = default)
    {
        var nonceWithPadding = new byte[12];
        // Write full 4-byte nonce
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(nonceWithPadding, nonce);
        // Returns null rather than throwing when the tag does not verify, which includes a wrong
        // nonce or changed associated data.
        return AeadAlgorithm.ChaCha20Poly1305.Decrypt(_key, nonceWithPadding, associatedData, ciphertext);
    }

    [Obsolete("Use Encrypt with explicit nonce for UDP transport")]
    public byte[] Encrypt(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        var nonce = new byte[12];
        // The post-increment uses the current value, so the first call gets counter 0.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(nonce, _internalNonce++);
        return AeadAlgorithm.ChaCha20Poly1305.Encrypt(_key, nonce, associatedData, plaintext);
    }

    [Obsolete("Use Decrypt with explicit nonce for UDP transport")]
    public byte[]? Decrypt(ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> associatedData = default)
    {
        var nonce = new byte[12];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(nonce, _internalNonce++);
        return AeadAlgorithm.ChaCha20Poly1305.Decrypt(_key, nonce, associatedData, ciphertext);
    }

    public void Rekey() { }

    public void Dispose() => _key.Dispose();

    public void Encrypt(ReadOnlySpan<byte> plaintext, Span<byte> destination, uint nonce, ReadOnlySpan<byte> associatedData = default)
    {
        Span<byte> nonceBytes = stackalloc byte[12];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(nonceBytes, nonce);
        // destination needs room for the plaintext plus the 16-byte tag.
        AeadAlgorithm.ChaCha20Poly1305.Encrypt(_key, nonceBytes, associatedData, plaintext, destination);
    }

    public bool Decrypt(ReadOnlySpan<byte> ciphertext, Span<byte> destination, uint nonce, ReadOnlySpan<byte> associatedData = default)
    {
        Span<byte> nonceBytes = stackalloc byte[12];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(nonceBytes, nonce);
        // False signals a failed tag check; destination is sized to the ciphertext length minus 16
        // bytes.
        return AeadAlgorithm.ChaCha20Poly1305.Decrypt(_key, nonceBytes, associatedData, ciphertext, destination);
    }
}
