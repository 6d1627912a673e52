/*
 * Performs a two-message key exchange between two peers. It uses X25519 agreements, HKDF-SHA256,
 * SHA-256 and XOR, and hands each peer a pair of StubCipherState objects, one for sending and one
 * for receiving. The initiator calls InitiateHandshake. The responder feeds that message to
 * RespondToHandshake, then calls CompleteHandshake to build its reply. The initiator passes the
 * reply to ProcessMessage. Both sides end with the same shared secret, and the two directions are
 * separated by hashing with the domain bytes 1 and 2.
 */
using ConnectivityPlane.Tunnel.Framing;
using NSec.Cryptography;
using System.Security.Cryptography;

namespace ConnectivityPlane.Tunnel.Crypto;

/// <summary>
/// Stub Noise handshake for testing purposes.
/// Uses NSec for key generation and proper HKDF key derivation.
/// This is NOT a full Noise protocol implementation.
/// </summary>
public sealed class StubNoiseHandshake : INoiseHandshake
{
    private readonly bool _isInitiator;
    private NoiseHandshakeState _state = NoiseHandshakeState.Initial;
    /// <summary>
    /// The 32-byte HKDF output from the two ephemeral keys, salted with the responder's static
    /// public key. The responder sets it in RespondToHandshake and the initiator sets it in
    /// ProcessMessage.
    /// </summary>
    private byte[]? _sharedSecret;
    private byte[]? _remotePublicKey;
    /// <summary>
    /// Random 32 bytes used as an X25519 private key; Dispose zeroes it together with
    /// _sharedSecret.
    /// </summary>
    private byte[]? _localEphemeralPrivate;
    private byte[]? _localEphemeralPublic;
    private byte[]? _remoteEphemeralPublic;
    /// <summary>
    /// Set only by the responder, and only when the first message carried a non-empty payload.
    /// </summary>
    private byte[]? _receivedPayload;
    /// <summary>
    /// Held only by the responder; CompleteHandshake checks it as proof that RespondToHandshake ran
    /// first.
    /// </summary>
    private NoiseKeyPair? _staticKeyPair;

    /// <summary>
    /// Private, so a role is fixed at creation through CreateInitiator or CreateResponder and
    /// cannot change afterwards.
    /// </summary>
    private StubNoiseHandshake(bool isInitiator)
    {
        _isInitiator = isInitiator;
    }

    public NoiseHandshakeState State => _state;

    public static StubNoiseHandshake CreateInitiator() => new(true);
    public static StubNoiseHandshake CreateResponder() => new(false);

    /// <summary>
    /// Valid only once, on an initiator in the Initial state; every other call returns a failed
    /// result without touching any state.
    /// </summary>
    public NoiseHandshakeResult InitiateHandshake(byte[] remoteStaticPublicKey, byte[]? payload = null)
    {
        if (!_isInitiator)
            return NoiseHandshakeResult.Failed("Cannot initiate handshake as responder");
        
        if (_state != NoiseHandshakeState.Initial)
            return NoiseHandshakeResult.Failed("Handshake already started");

        // Cloned, so later changes to the caller's array do not change the salt used in
        // ProcessMessage.
        _remotePublicKey = (byte[])remoteStaticPublicKey.Clone();
        
        // Generate ephemeral key pair using X25519
        _localEphemeralPrivate = new byte[32];
        RandomNumberGenerator.Fill(_localEphemeralPrivate);
        _localEphemeralPublic = DerivePublicKey(_localEphemeralPrivate);

        // Wire layout is 32 bytes of ephemeral public key, a 2-byte big-endian payload length,
        // then the payload bytes.
        var msg = new List<byte>();
        
        // Add ephemeral public key
        msg.AddRange(_localEphemeralPublic);
        
        // Add encrypted payload if any (XOR with a key from DH(e, rs))
        if (payload is { Length: > 0 })
        {
            // Agrees between the ephemeral private key and the remote static key. The responder
            // reaches the same key from its static private key and this ephemeral public key, and
            // both use the responder's static public key as the HKDF salt.
            var encryptionKey = DeriveSharedSecret(_localEphemeralPrivate, _remotePublicKey, _remotePublicKey);
            var encrypted = XorEncrypt(payload, encryptionKey);
            // The length is written high byte first. For example, a 300-byte payload gives the
            // bytes 0x01 0x2C, which the responder reads back as (1 << 8) | 44.
            var lenBytes = BitConverter.GetBytes((ushort)encrypted.Length);
            if (BitConverter.IsLittleEndian) Array.Reverse(lenBytes);
            msg.AddRange(lenBytes);
            msg.AddRange(encrypted);
        }
        else
        {
            msg.AddRange(new byte[2]); // No payload
        }

        // Moves to InProgress so that InitiateHandshake cannot run twice and ProcessMessage will
        // accept the reply.
        _state = NoiseHandshakeState.InProgress;
        
        return new NoiseHandshakeResult
        {
            Success = true,
            MessageToSend = msg.ToArray()
        };
    }

    /// <summary>
    /// Valid only on a responder in the Initial state. It parses the initiator's message, decrypts
    /// any payload and derives the session secret, but it produces no message to send.
    /// </summary>
    public NoiseHandshakeResult RespondToHandshake(NoiseKeyPair staticKeyPair, ReadOnlySpan<byte> firstMessage)
    {
        if (_isInitiator)
            return NoiseHandshakeResult.Failed("Cannot respond as initiator");
        
        if (_state != NoiseHandshakeState.Initial)
            return NoiseHandshakeResult.Failed("Handshake already started");

        // Any message shorter than 34 bytes lacks the minimum content of an ephemeral key and a
        // length prefix.
        if (firstMessage.Length < 34) // 32 key + 2 len
            return NoiseHandshakeResult.Failed("Message too short");

        // A copy, so that Dispose zeroes only this handshake's key and not the caller's.
        _staticKeyPair = staticKeyPair with { PrivateKey = (byte[])staticKeyPair.PrivateKey.Clone() };
        
        // Extract remote ephemeral public key
        _remoteEphemeralPublic = firstMessage[..32].ToArray();
        
        // Extract payload
        var payloadLen = (firstMessage[32] << 8) | firstMessage[33];
        
        // Checks that the declared payload fits inside the message. For example, a 40-byte message
        // declaring length 10 needs 44 bytes, so it fails here.
        if (firstMessage.Length < 34 + payloadLen)
            return NoiseHandshakeResult.Failed("Payload truncated");
        
        if (payloadLen > 0)
        {
            var encrypted = firstMessage.Slice(34, payloadLen).ToArray();
            
            // Decrypt payload using the key from DH(s, re), the initiator's DH(e, rs)
            var decryptionKey = DeriveSharedSecret(staticKeyPair.PrivateKey, _remoteEphemeralPublic, staticKeyPair.PublicKey);
            // XOR is its own inverse, so the same helper both encrypts and decrypts.
            _receivedPayload = XorEncrypt(encrypted, decryptionKey);
        }

        // Generate our ephemeral key pair
        _localEphemeralPrivate = new byte[32];
        RandomNumberGenerator.Fill(_localEphemeralPrivate);
        _localEphemeralPublic = DerivePublicKey(_localEphemeralPrivate);
        
        // Compute shared secret from ephemeral keys
        _sharedSecret = DeriveSharedSecret(_localEphemeralPrivate, _remoteEphemeralPublic, staticKeyPair.PublicKey);

        // Any failure before this point leaves the state at Initial, so the call can be retried.
        _state = NoiseHandshakeState.InProgress;

        return new NoiseHandshakeResult
        {
            Success = true,
            DecryptedPayload = _receivedPayload
        };
    }

    /// <summary>
    /// Meant for the responder after RespondToHandshake. It builds the reply message and returns
    /// the cipher pair, and it moves the state to Complete.
    /// </summary>
    public NoiseHandshakeResult CompleteHandshake(byte[]? payload = null)
    {
        if (_state != NoiseHandshakeState.InProgress)
            return NoiseHandshakeResult.Failed("Handshake not in progress");

        // A responder in InProgress always has this set. The check separates it from an initiator,
        // which never stores a static key pair.
        if (!_isInitiator && _staticKeyPair == null)
            return NoiseHandshakeResult.Failed("Static key pair not set");

        var msg = new List<byte>();
        
        // Add our ephemeral public key
        msg.AddRange(_localEphemeralPublic!);
        
        // Add encrypted payload if any
        if (payload is { Length: > 0 })
        {
            // Derive encryption key from ephemeral keys, as ProcessMessage derives its decryption key
            var encryptionKey = DeriveKey(_sharedSecret ?? DeriveKey(_localEphemeralPrivate!, _remoteEphemeralPublic!), [2]);
            // The payload key is SHA-256 of the shared secret followed by the byte 2.
            // ProcessMessage on the initiator derives the same key to decrypt it.
            var encrypted = XorEncrypt(payload, encryptionKey);
            var lenBytes = BitConverter.GetBytes((ushort)encrypted.Length);
            if (BitConverter.IsLittleEndian) Array.Reverse(lenBytes);
            msg.AddRange(lenBytes);
            msg.AddRange(encrypted);
        }
        else
        {
            msg.AddRange(new byte[2]); // No payload
        }

        // The state becomes Complete before the result is returned, so any later handshake call
        // fails.
        _state = NoiseHandshakeState.Complete;

        // Create cipher states with separate keys for each direction
        var sharedSecret = _sharedSecret ?? DeriveKey(_localEphemeralPrivate!, _remoteEphemeralPublic!);
        // The responder sends with the raw shared secret and receives with SHA-256 of secret‖1.
        // This is the mirror image of the initiator's choice in ProcessMessage, so each direction
        // uses one key on both ends.
        var receiveKey = DeriveKey(sharedSecret, [1]); // Domain separator for receive
        
        // The returned cipher states copy their keys. Disposing this handshake zeroes
        // _sharedSecret but leaves them working.
        return new NoiseHandshakeResult
        {
            Success = true,
            MessageToSend = msg.ToArray(),
            SendCipher = new StubCipherState(sharedSecret),
            ReceiveCipher = new StubCipherState(receiveKey)
        };
    }

    /// <summary>
    /// Run by the initiator on the responder's reply. It takes the responder's ephemeral key,
    /// derives the same shared secret the responder derived, decrypts the optional payload and
    /// returns the cipher pair.
    /// </summary>
    public NoiseHandshakeResult ProcessMessage(ReadOnlySpan<byte> message)
    {
        if (_state != NoiseHandshakeState.InProgress)
            return NoiseHandshakeResult.Failed("Handshake not in progress");

        // The reply has the same layout as the first message, so it needs the same 34-byte
        // minimum.
        if (message.Length < 34)
            return NoiseHandshakeResult.Failed("Message too short");

        // Extract remote ephemeral public key
        _remoteEphemeralPublic = message[..32].ToArray();
        
        // Extract payload
        var payloadLen = (message[32] << 8) | message[33];
        
        if (message.Length < 34 + payloadLen)
            return NoiseHandshakeResult.Failed("Payload truncated");

        // Compute shared secret from ephemeral keys
        _sharedSecret = DeriveSharedSecret(_localEphemeralPrivate!, _remoteEphemeralPublic, _remotePublicKey!);

        byte[]? decryptedPayload = null;
        
        if (payloadLen > 0)
        {
            var encrypted = message.Slice(34, payloadLen).ToArray();
            // Uses domain byte 2, matching the key the responder derived in CompleteHandshake.
            var decryptionKey = DeriveKey(_sharedSecret, [2]);
            decryptedPayload = XorEncrypt(encrypted, decryptionKey);
        }

        // No failure can occur after the length checks apart from a thrown agreement error. The
        // state therefore becomes Complete in the same call.
        _state = NoiseHandshakeState.Complete;

        // Create cipher states with separate keys for each direction
        var receiveKey = _sharedSecret;
        // Sends with SHA-256(secret‖1) and receives with the raw secret, the reverse of the
        // responder's assignment.
        var sendKey = DeriveKey(_sharedSecret, [1]);
        
        return new NoiseHandshakeResult
        {
            Success = true,
            DecryptedPayload = decryptedPayload,
            SendCipher = new StubCipherState(sendKey),
            ReceiveCipher = new StubCipherState(receiveKey)
        };
    }

    /// <summary>
    /// Zeroes the key material held directly and disposes this handshake's own copy of the static
    /// key pair. It does not touch the cipher states already handed out.
    /// </summary>
    public void Dispose()
    {
        if (_sharedSecret != null)
            Array.Clear(_sharedSecret, 0, _sharedSecret.Length);
        if (_localEphemeralPrivate != null)
            Array.Clear(_localEphemeralPrivate, 0, _localEphemeralPrivate.Length);
        _staticKeyPair?.Dispose();
    }
    
    /// <summary>
    /// Imports the 32 bytes as a raw X25519 private key and exports the matching 32-byte raw public
    /// key.
    /// </summary>
    private static byte[] DerivePublicKey(byte[] privateKey)
    {
        // Use NSec's X25519 to derive public key
        using var key = Key.Import(
            NSec.Cryptography.KeyAgreementAlgorithm.X25519, 
            privateKey, 
            KeyBlobFormat.RawPrivateKey);
        return key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
    }
    
    /// <summary>
    /// Returns SHA-256 of key1 followed by key2. With a one-byte key2 it acts as a domain-separated
    /// hash, giving 32 bytes for any inputs.
    /// </summary>
    private static byte[] DeriveKey(byte[] key1, byte[] key2)
    {
        // SHA256 over the concatenated inputs
        using var sha = SHA256.Create();
        var combined = new byte[key1.Length + key2.Length];
        Buffer.BlockCopy(key1, 0, combined, 0, key1.Length);
        Buffer.BlockCopy(key2, 0, combined, key1.Length, key2.Length);
        return sha.ComputeHash(combined);
    }

    /// <summary>
    /// The X25519 agreement is symmetric, so either side's private key with the other's public key
    /// gives the same raw secret. The additionalKey argument is used as the HKDF salt, so both
    /// sides must pass the same value.
    /// </summary>
    private static byte[] DeriveSharedSecret(byte[] localPrivate, byte[] remotePublic, byte[] additionalKey)
    {
        // Perform X25519 key agreement for ECDH
        using var localKey = Key.Import(
            NSec.Cryptography.KeyAgreementAlgorithm.X25519,
            localPrivate,
            KeyBlobFormat.RawPrivateKey);
        
        var remotePublicKey = PublicKey.Import(
            NSec.Cryptography.KeyAgreementAlgorithm.X25519,
            remotePublic,
            KeyBlobFormat.RawPublicKey);

        // X25519 key agreement gives us the shared secret
        var sharedSecret = KeyAgreementAlgorithm.X25519.Agree(
            localKey, 
            remotePublicKey,
            new SharedSecretCreationParameters
            {
                ExportPolicy = KeyExportPolicies.AllowPlaintextExport
            });

        // A null agreement result is turned into an exception, which the handshake methods do not
        // catch.
        if (sharedSecret == null)
            throw new InvalidOperationException("DH key agreement failed");

        // Derive the final key using HKDF
        using var sharedClone = sharedSecret;
        
        // HKDF-SHA256 with an empty info string, giving exactly 32 bytes. Disposing the shared
        // secret afterwards releases the raw agreement value.
        return KeyDerivationAlgorithm.HkdfSha256.DeriveBytes(
            sharedClone,
            additionalKey,
            ReadOnlySpan<byte>.Empty,
            32);
    }

    /// <summary>
    /// XORs byte by byte and repeats the key every key.Length bytes. With a 32-byte key, byte 33 of
    /// the data reuses key byte 0.
    /// </summary>
    private static byte[] XorEncrypt(byte[] data, byte[] key)
    {
        var result = new byte[data.Length];
        for (int i = 0; i < data.Length; i++)
            result[i] = (byte)(data[i] ^ key[i % key.Length]);
        return result;
    }
}

/// <summary>
/// Stub cipher state for testing - uses simple XOR encryption.
/// NOT cryptographically secure - for testing only.
/// </summary>
public sealed class StubCipherState : ICipherState
{
    /// <summary>
    /// Not readonly, because Rekey replaces it with its own SHA-256 hash.
    /// </summary>
    private byte[] _key;
    /// <summary>
    /// Used only by the legacy overloads. It starts at zero and increases by one on each legacy
    /// Encrypt.
    /// </summary>
    private ulong _internalNonce;

    /// <summary>
    /// Takes a copy, so zeroing the handshake's secret does not affect this instance.
    /// </summary>
    public StubCipherState(byte[] key)
    {
        _key = (byte[])key.Clone();
    }

    /// <summary>
    /// Returns the ciphertext followed by a 16-byte tag. The receiver must supply the same nonce,
    /// because it is not carried in the output.
    /// </summary>
    public byte[] Encrypt(ReadOnlySpan<byte> plaintext, uint nonce, ReadOnlySpan<byte> associatedData = default)
    {
        // Create nonce bytes
        var nonceBytes = new byte[8];
        // The 64-bit nonce is written in the machine's byte order. The legacy overloads write
        // theirs big-endian, so the two formats produce different keys and tags for the same
        // value.
        BitConverter.TryWriteBytes(nonceBytes, (ulong)nonce);
        
        // Derive per-message key using nonce
        var messageKey = DeriveNonceKey(_key, nonceBytes);
        
        // XOR encryption
        var ciphertext = XorEncrypt(plaintext.ToArray(), messageKey);
        
        // Compute tag
        var tag = ComputeTag(nonceBytes, ciphertext, associatedData);
        
        // Return ciphertext + tag (no nonce - it's separate)
        var result = new byte[ciphertext.Length + 16];
        Buffer.BlockCopy(ciphertext, 0, result, 0, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, result, ciphertext.Length, 16);
        
        return result;
    }

    /// <summary>
    /// Returns null when the input is shorter than a tag or when the tag does not match. Nothing is
    /// decrypted before the tag has been checked.
    /// </summary>
    public byte[]? Decrypt(ReadOnlySpan<byte> ciphertext, uint nonce, ReadOnlySpan<byte> associatedData = default)
    {
        // Ciphertext is: encryptedData + tag
        if (ciphertext.Length < 16)
            return null;
        
        // Extract nonce bytes from provided nonce
        var nonceBytes = new byte[8];
        BitConverter.TryWriteBytes(nonceBytes, (ulong)nonce);
        
        // Everything but the last 16 bytes is ciphertext. A 16-byte input gives an empty
        // plaintext.
        var encryptedData = ciphertext[..^16].ToArray();
        var tag = ciphertext[^16..].ToArray();
        
        // Verify tag
        var expectedTag = ComputeTag(nonceBytes, encryptedData, associatedData);
        // Compares in fixed time, so the comparison time does not depend on where the tags differ.
        if (!CryptographicOperations.FixedTimeEquals(tag, expectedTag))
            return null;
        
        // Derive message key
        var messageKey = DeriveNonceKey(_key, nonceBytes);
        
        // XOR decrypt
        return XorEncrypt(encryptedData, messageKey);
    }

    // Legacy methods for backward compatibility
    [Obsolete("Use Encrypt with explicit nonce for UDP transport")]
    public byte[] Encrypt(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        // Takes the current counter value and then increments it, so the first message uses nonce
        // 0.
        var nonceValue = _internalNonce++;
        var nonceBytes = BitConverter.GetBytes(nonceValue);
        // Reversed into big-endian, so the nonce prefix sorts and reads the same on every
        // platform.
        if (BitConverter.IsLittleEndian) Array.Reverse(nonceBytes);
        
        var messageKey = DeriveNonceKey(_key, nonceBytes);
        var ciphertext = XorEncrypt(plaintext.ToArray(), messageKey);
        var tag = ComputeTag(nonceBytes, ciphertext, associatedData);
        
        // Legacy layout is an 8-byte nonce, the ciphertext, then the 16-byte tag, giving 24 bytes
        // of overhead.
        var result = new byte[8 + ciphertext.Length + 16];
        Buffer.BlockCopy(nonceBytes, 0, result, 0, 8);
        Buffer.BlockCopy(ciphertext, 0, result, 8, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, result, 8 + ciphertext.Length, 16);
        
        return result;
    }

    [Obsolete("Use Decrypt with explicit nonce for UDP transport")]
    public byte[]? Decrypt(ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> associatedData = default)
    {
        // Any input under 24 bytes cannot hold both the nonce and the tag.
        if (ciphertext.Length < 8 + 16)
            return null;
        
        var nonceBytes = ciphertext[..8].ToArray();
        var encryptedData = ciphertext[8..^16].ToArray();
        var tag = ciphertext[^16..].ToArray();
        
        var expectedTag = ComputeTag(nonceBytes, encryptedData, associatedData);
        if (!CryptographicOperations.FixedTimeEquals(tag, expectedTag))
            return null;
        
        var messageKey = DeriveNonceKey(_key, nonceBytes);
        return XorEncrypt(encryptedData, messageKey);
    }

    /// <summary>
    /// The new key is SHA-256 of the old one. Both peers must rekey at the same point in the stream
    /// or every later tag check fails.
    /// </summary>
    public void Rekey()
    {
        // Derive new key from current key
        using var sha = SHA256.Create();
        _key = sha.ComputeHash(_key);
    }

    /// <summary>
    /// Zeroes the current key in place. Any call on this instance afterwards uses an all-zero key.
    /// </summary>
    public void Dispose()
    {
        Array.Clear(_key, 0, _key.Length);
    }

    /// <summary>
    /// The per-message key is SHA-256 of the session key followed by the 8 nonce bytes. Each
    /// distinct nonce therefore gets a different 32-byte XOR key.
    /// </summary>
    private static byte[] DeriveNonceKey(byte[] key, byte[] nonce)
    {
        using var sha = SHA256.Create();
        var combined = new byte[key.Length + nonce.Length];
        Buffer.BlockCopy(key, 0, combined, 0, key.Length);
        Buffer.BlockCopy(nonce, 0, combined, key.Length, nonce.Length);
        return sha.ComputeHash(combined);
    }

    private static byte[] XorEncrypt(byte[] data, byte[] key)
    {
        var result = new byte[data.Length];
        for (int i = 0; i < data.Length; i++)
            result[i] = (byte)(data[i] ^ key[i % key.Length]);
        return result;
    }

    /// <summary>
    /// The destination must hold at least plaintext.Length + 16 bytes. The ciphertext goes first
    /// and the tag is written directly after it.
    /// </summary>
    public void Encrypt(ReadOnlySpan<byte> plaintext, Span<byte> destination, uint nonce, ReadOnlySpan<byte> associatedData = default)
    {
        var nonceBytes = new byte[8];
        BitConverter.TryWriteBytes(nonceBytes, (ulong)nonce);
        var key = DeriveNonceKey(_key, nonceBytes);
        
        // XOR encrypt
        for (int i = 0; i < plaintext.Length; i++)
            destination[i] = (byte)(plaintext[i] ^ key[i % key.Length]);
        
        // Compute tag over ciphertext (not plaintext) so decrypt can verify
        var encrypted = destination[..plaintext.Length];
        // The tag is computed from the bytes just written to destination, the same input Decrypt
        // reads back.
        var tag = ComputeTag(nonceBytes, encrypted.ToArray(), associatedData);
        tag.AsSpan().CopyTo(destination.Slice(plaintext.Length, 16));
    }

    /// <summary>
    /// Hashes nonce‖ciphertext‖associated data with SHA-256 and keeps the first 16 bytes. A change
    /// to any of the three inputs changes the tag.
    /// </summary>
    private static byte[] ComputeTag(byte[] nonce, byte[] ciphertext, ReadOnlySpan<byte> associatedData)
    {
        using var sha = SHA256.Create();
        var combined = new byte[nonce.Length + ciphertext.Length + associatedData.Length];
        var offset = 0;
        Buffer.BlockCopy(nonce, 0, combined, offset, nonce.Length);
        offset += nonce.Length;
        Buffer.BlockCopy(ciphertext, 0, combined, offset, ciphertext.Length);
        offset += ciphertext.Length;
        associatedData.CopyTo(combined.AsSpan(offset));
        var hash = sha.ComputeHash(combined);
        // Truncation fixes the tag length at 16, which every Encrypt and Decrypt overload assumes.
        return hash[..16];
    }

    /// <summary>
    /// The destination must hold at least ciphertext.Length − 16 bytes. It is written only after
    /// the tag has been verified.
    /// </summary>
    public bool Decrypt(ReadOnlySpan<byte> ciphertext, Span<byte> destination, uint nonce, ReadOnlySpan<byte> associatedData = default)
    {
        // The input must hold at least the 16-byte tag. Exactly 16 bytes decrypts to nothing and
        // returns true if the tag matches.
        if (ciphertext.Length < 16)
            return false;
        
        var encryptedData = ciphertext[..^16];
        var tag = ciphertext[^16..];
        
        // Verify tag
        var nonceBytes = new byte[8];
        BitConverter.TryWriteBytes(nonceBytes, (ulong)nonce);
        var expectedTag = ComputeTag(nonceBytes, encryptedData.ToArray(), associatedData);
        
        // On a mismatch, false is returned before destination is touched.
        if (!CryptographicOperations.FixedTimeEquals(tag, expectedTag))
            return false;
        
        // Decrypt
        var key = DeriveNonceKey(_key, nonceBytes);
        // Rebuilds the same per-message key Encrypt used from the nonce and XORs it back out.
        for (int i = 0; i < encryptedData.Length; i++)
            destination[i] = (byte)(encryptedData[i] ^ key[i % key.Length]);
        
        return true;
    }
}

/// <summary>
/// Factory for creating stub Noise handshakes for testing.
/// </summary>
public sealed class StubNoiseHandshakeFactory : INoiseHandshakeFactory
{
    /// <summary>
    /// Both methods return a new, unshared instance, so one handshake object serves exactly one
    /// connection attempt.
    /// </summary>
    public INoiseHandshake CreateInitiator() => StubNoiseHandshake.CreateInitiator();
    public INoiseHandshake CreateResponder() => StubNoiseHandshake.CreateResponder();
}
