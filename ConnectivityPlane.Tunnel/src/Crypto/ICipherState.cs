namespace ConnectivityPlane.Tunnel.Crypto;

/// <summary>
/// Represents a bidirectional cipher state for encrypting/decrypting messages.
/// </summary>
public interface ICipherState : IDisposable
{
    /// <summary>
    /// Encrypts plaintext for sending.
    /// </summary>
    byte[] Encrypt(ReadOnlySpan<byte> plaintext, uint nonce, ReadOnlySpan<byte> associatedData = default);
    
    /// <summary>
    /// Decrypts ciphertext received from peer.
    /// </summary>
    byte[]? Decrypt(ReadOnlySpan<byte> ciphertext, uint nonce, ReadOnlySpan<byte> associatedData = default);
    
    /// <summary>
    /// Encrypts into a pre-allocated buffer.
    /// </summary>
    void Encrypt(
        ReadOnlySpan<byte> plaintext, 
        Span<byte> destination,
        uint nonce, 
        ReadOnlySpan<byte> associatedData = default);
    
    /// <summary>
    /// Decrypts into a pre-allocated buffer.
    /// Returns false if decryption fails.
    /// </summary>
    bool Decrypt(
        ReadOnlySpan<byte> ciphertext, 
        Span<byte> destination,
        uint nonce, 
        ReadOnlySpan<byte> associatedData = default);
    
    /// <summary>
    /// Rekeys the cipher state (for forward secrecy).
    /// </summary>
    void Rekey();
}
