/*
 * Runs a two-message X25519 key exchange that ends in a pair of directional ChaCha20-Poly1305
 * cipher states. The initiator calls InitiateHandshake with the responder's static public key,
 * then ProcessMessage on the reply; the responder calls RespondToHandshake with its static key
 * pair and the first message, then CompleteHandshake. Each side first derives a key from the
 * ephemeral-static DH, then feeds the ephemeral-ephemeral DH into HKDF with that key as salt, so
 * the final secret depends on both exchanges. Each message is a 32-byte ephemeral key, a
 * big-endian two-byte length and an optional AEAD payload, and _state decides which call may come
 * next.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NSec.Cryptography;

namespace ConnectivityPlane.Tunnel.Crypto;

/// Noise-style handshake (X25519, HKDF-SHA256, ChaCha20-Poly1305) using NSec.Cryptography
public sealed class RealNoiseHandshake : INoiseHandshake, IDisposable
{
    private static readonly KeyAgreementAlgorithm DhAlgo = KeyAgreementAlgorithm.X25519;
    private static readonly AeadAlgorithm AeadAlgo = AeadAlgorithm.ChaCha20Poly1305;
    private static readonly HashAlgorithm HashAlgo = HashAlgorithm.Sha256;

    /// <summary>
    /// HKDF info labels: the first one derives the handshake keys, and the other two split the
    /// final secret into one key per direction.
    /// </summary>
    private static readonly byte[] handshakeKeyInfo = Encoding.UTF8.GetBytes("Noise_Handshake");
    private static readonly byte[] initKeyInfo = Encoding.UTF8.GetBytes("Noise_Initiator");
    private static readonly byte[] respKeyInfo = Encoding.UTF8.GetBytes("Noise_Responder");

    private readonly bool _isInitiator;
    private NoiseHandshakeState _state;
    private byte[]? _remotePublicKey;
    /// <summary>
    /// Set by RespondToHandshake on the responder and by ProcessMessage on the initiator;
    /// CompleteHandshake and CreateResult read it.
    /// </summary>
    private byte[]? _sharedSecret;
    private byte[]? _staticDerivedKey; // initiator: HKDF of DH(e, rs), binds the responder's static key

    // Key objects (kept for dispose)
    private Key? _localEphemeralKey;  // ephemeral X25519 key pair for this handshake
    /// <summary>
    /// The peer's ephemeral public key, taken from whichever handshake message arrived last.
    /// </summary>
    private PublicKey? _remoteEphemeralKey;
    private Key? _staticKey;          // our static key (keep for NSec Key object)

    public NoiseHandshakeState State => _state;

    /// <summary>
    /// Private, so the role is fixed through CreateInitiator or CreateResponder and cannot change
    /// later.
    /// </summary>
    private RealNoiseHandshake(bool isInitiator) => _isInitiator = isInitiator;

    public static RealNoiseHandshake CreateInitiator() => new(isInitiator: true);
    public static RealNoiseHandshake CreateResponder() => new(isInitiator: false);

    /// Initiator: create ephemeral, send e with an optional payload encrypted under DH(e, rs)
    public NoiseHandshakeResult InitiateHandshake(byte[] remoteStaticPublicKey, byte[]? payload = null)
    {
        if (!_isInitiator)
            return NoiseHandshakeResult.Failed("Cannot initiate handshake as responder");
        // Each instance runs one handshake; a second call after a successful start finds
        // InProgress and fails.
        if (_state != NoiseHandshakeState.Initial)
            return NoiseHandshakeResult.Failed("Handshake already started");

        try
        {
            // Cloned so later edits to the caller's array cannot change the key used here.
            _remotePublicKey = (byte[])remoteStaticPublicKey.Clone();

            // Create ephemeral key pair (for this handshake)
            _localEphemeralKey = Key.Create(DhAlgo);
            var ephemeralPub = _localEphemeralKey.PublicKey.Export(KeyBlobFormat.RawPublicKey);

            // First message format:
            // [32-byte ephemeral public key][2 bytes payload length][payload if present]
            var msg = new List<byte>();
            msg.AddRange(ephemeralPub);

            // DH(e, rs) - our ephemeral key with the remote static key
            var remoteStatic = PublicKey.Import(DhAlgo, _remotePublicKey, KeyBlobFormat.RawPublicKey);
            var staticSharedBytes = DhAlgo.Agree(_localEphemeralKey, remoteStatic)
                ?? throw new InvalidOperationException("Key agreement failed");
            // HKDF with no salt and the Noise_Handshake label; the responder repeats this with
            // DH(s, re), which yields the same bytes, so both sides hold the same 32-byte key.
            _staticDerivedKey = KeyDerivationAlgorithm.HkdfSha256.DeriveBytes(staticSharedBytes, null, handshakeKeyInfo, 32);

            if (payload != null && payload.Length > 0)
            {
                var nonce = new byte[12]; // zero nonce; the key is used only once
                var payloadKey = Key.Import(AeadAlgo, _staticDerivedKey, KeyBlobFormat.RawSymmetricKey);
                try
                {
                    var encrypted = AeadAlgo.Encrypt(payloadKey, nonce, default, payload);
                    // The length goes out big-endian: a 10-byte payload seals to 26 bytes,
                    // GetBytes gives 1A 00 on a little-endian host, reversing makes it 00 1A, and
                    // the reader's (b32 << 8) | b33 yields 26.
                    var lenBytes = BitConverter.GetBytes((ushort)encrypted.Length);
                    if (BitConverter.IsLittleEndian) Array.Reverse(lenBytes);
                    msg.AddRange(lenBytes);
                    msg.AddRange(encrypted);
                }
                finally
                {
                    payloadKey.Dispose();
                }
            }
            else
            {
                // Two zero bytes tell the reader there is no payload, so it skips decryption.
                msg.AddRange(new byte[2]); // zero length payload
            }

            // InProgress lets ProcessMessage accept the responder's reply next.
            _state = NoiseHandshakeState.InProgress;
            return new NoiseHandshakeResult
            {
                Success = true,
                MessageToSend = msg.ToArray(),
            };
        }
        catch (Exception ex)
        {
            // Exceptions from key import, agreement or sealing come back as a failed result.
            return NoiseHandshakeResult.Failed($"Initiate failed: {ex.Message}");
        }
    }

    /// Responder: process e, do DH(static, re) for the payload, create own e and do DH(e, re)
    public NoiseHandshakeResult RespondToHandshake(NoiseKeyPair staticKeyPair, ReadOnlySpan<byte> firstMessage)
    {
        if (_isInitiator)
            return NoiseHandshakeResult.Failed("Cannot respond as initiator");
        if (_state != NoiseHandshakeState.Initial)
            return NoiseHandshakeResult.Failed("Handshake already started");

        // 34 bytes is the smallest valid message: the ephemeral key plus the length field with an
        // empty payload.
        if (firstMessage.Length < 32 + 2)
            return NoiseHandshakeResult.Failed("Message too short");

        try
        {
            // Import our static private key for DH(static, re)
            _staticKey = Key.Import(DhAlgo, staticKeyPair.PrivateKey, KeyBlobFormat.RawPrivateKey);

            // Extract ephemeral key (first 32 bytes)
            var ephemeralBytes = firstMessage[..32].ToArray();
            _remoteEphemeralKey = PublicKey.Import(DhAlgo, ephemeralBytes, KeyBlobFormat.RawPublicKey);

            var len = (firstMessage[32] << 8) | firstMessage[33];
            // Bytes past 34 + len are ignored; a length pointing beyond the message fails here,
            // before any DH work.
            if (firstMessage.Length < 34 + len)
                return NoiseHandshakeResult.Failed("Payload truncated");

            // Static DH: DH(static, remote_ephemeral)
            var staticSharedBytes = DhAlgo.Agree(_staticKey, _remoteEphemeralKey)
                ?? throw new InvalidOperationException("Key agreement failed");
            // Kept local because the responder needs this key only to decrypt the first payload
            // and to salt the final secret.
            var staticDerivedKey = KeyDerivationAlgorithm.HkdfSha256.DeriveBytes(staticSharedBytes, null, handshakeKeyInfo, 32);

            byte[]? decrypted = null;
            if (len > 0)
            {
                var encrypted = firstMessage.Slice(34, len).ToArray();
                var nonce = new byte[12];
                var payloadKey = Key.Import(AeadAlgo, staticDerivedKey, KeyBlobFormat.RawSymmetricKey);
                try
                {
                    decrypted = AeadAlgo.Decrypt(payloadKey, nonce, default, encrypted);
                    // A tag mismatch, for example a first message built for a different static
                    // key, returns a failed result.
                    if (decrypted == null)
                        return NoiseHandshakeResult.Failed("Decryption failed");
                }
                finally
                {
                    payloadKey.Dispose();
                }
            }

            // Generate our reply ephemeral key for second DH
            _localEphemeralKey = Key.Create(DhAlgo);

            // Second DH: DH(e, re), mixed with the static DH - the handshake-derived shared secret
            var ephemeralSharedBytes = DhAlgo.Agree(_localEphemeralKey, _remoteEphemeralKey)
                ?? throw new InvalidOperationException("EE agreement failed");
            // Salting with the static-derived key ties the final secret to the responder's static
            // key; the initiator repeats this in ProcessMessage with its _staticDerivedKey.
            _sharedSecret = KeyDerivationAlgorithm.HkdfSha256.DeriveBytes(ephemeralSharedBytes, staticDerivedKey, handshakeKeyInfo, 32);

            // The responder stays InProgress until CompleteHandshake sends its ephemeral key and
            // derives the ciphers.
            _state = NoiseHandshakeState.InProgress;

            return new NoiseHandshakeResult
            {
                Success = true,
                DecryptedPayload = decrypted,
            };
        }
        catch (Exception ex)
        {
            return NoiseHandshakeResult.Failed($"Respond failed: {ex.Message}");
        }
    }

    /// CompleteHandshake - sends our ephemeral key with an optional payload encrypted
    /// under the handshake shared secret, and derives the cipher states
    public NoiseHandshakeResult CompleteHandshake(byte[]? payload = null)
    {
        if (_state != NoiseHandshakeState.InProgress)
            return NoiseHandshakeResult.Failed("Handshake not in progress");

        try
        {
            // The common ephemeral key exchange for this handshake
            // Both sides derive the same ephemeral-ephemeral secret
            var ephemeralPub = _localEphemeralKey!.PublicKey.Export(KeyBlobFormat.RawPublicKey);

            var msg = new List<byte>();
            msg.AddRange(ephemeralPub);

            if (payload != null && payload.Length > 0)
            {
                // Encrypt payload with the derived shared secret
                var sharedImported = Key.Import(AeadAlgo, _sharedSecret!, KeyBlobFormat.RawSymmetricKey);
                try
                {
                    // The raw shared secret seals only this one payload under a zero nonce;
                    // traffic keys come from separate HKDF labels in CreateResult.
                    var encrypted = AeadAlgo.Encrypt(sharedImported, new byte[12], default, payload);
                    var lenBytes = BitConverter.GetBytes((ushort)encrypted.Length);
                    if (BitConverter.IsLittleEndian) Array.Reverse(lenBytes);
                    msg.AddRange(lenBytes);
                    msg.AddRange(encrypted);
                }
                finally
                {
                    sharedImported.Dispose();
                }
            }
            else
            {
                msg.AddRange(new byte[2]);
            }

            // Set before CreateResult, so a later call to either message method is rejected.
            _state = NoiseHandshakeState.Complete;

            return CreateResult(msg.ToArray());
        }
        catch (Exception ex)
        {
            return NoiseHandshakeResult.Failed($"Complete failed: {ex.Message}");
        }
    }

    public NoiseHandshakeResult ProcessMessage(ReadOnlySpan<byte> message)
    {
        if (_state != NoiseHandshakeState.InProgress)
            return NoiseHandshakeResult.Failed("Handshake not in progress");

        if (message.Length < 32 + 2)
            return NoiseHandshakeResult.Failed("Message too short");

        try
        {
            // Extract sender's ephemeral key
            var ephemeralBytes = message[..32].ToArray();
            // Overwrites the field with the responder's ephemeral key from the second message.
            _remoteEphemeralKey = PublicKey.Import(DhAlgo, ephemeralBytes, KeyBlobFormat.RawPublicKey);

            // Decrypt payload
            var len = (message[32] << 8) | message[33];
            if (message.Length < 34 + len)
                return NoiseHandshakeResult.Failed("Payload truncated");

            // Ephemeral-ephemeral DH, mixed with the static DH, derives the ultimate shared secret
            var ephemeralSharedBytes = DhAlgo.Agree(_localEphemeralKey!, _remoteEphemeralKey!)
                ?? throw new InvalidOperationException("EE agreement failed");
            // Mirrors the responder's derivation: both ephemeral DHs give equal bytes and both
            // salts are the same static-derived key, so the 32-byte secrets match.
            _sharedSecret = KeyDerivationAlgorithm.HkdfSha256.DeriveBytes(ephemeralSharedBytes, _staticDerivedKey!, handshakeKeyInfo, 32);

            byte[]? decrypted = null;
            if (len > 0)
            {
                // Must use NEW _sharedSecret from ephemeral DH, not the static-derived key
                var newSharedImported = Key.Import(AeadAlgo, _sharedSecret, KeyBlobFormat.RawSymmetricKey);
                try
                {
                    var nonce = new byte[12];
                    var encrypted = message.Slice(34, len).ToArray();
                    decrypted = AeadAlgo.Decrypt(newSharedImported, nonce, default, encrypted);
                    // A null result means the tag failed, which also happens when the two sides
                    // derived different secrets.
                    if (decrypted == null)
                        return NoiseHandshakeResult.Failed("Decryption failed");
                }
                finally
                {
                    newSharedImported.Dispose();
                }
            }

            // Complete blocks any further message processing on this instance.
            _state = NoiseHandshakeState.Complete;

            return CreateResult(decryptedPayload: decrypted);
        }
        catch (Exception ex)
        {
            return NoiseHandshakeResult.Failed($"Process failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Derives one traffic key per direction from the shared secret and wraps each key in a new
    /// RealCipherState placed in the result.
    /// </summary>
    private NoiseHandshakeResult CreateResult(byte[]? messageToSend = null, byte[]? decryptedPayload = null)
    {
        // The labels swap by role: the initiator's send key uses Noise_Initiator, and the
        // responder's receive key picks the same label, so one side's sending cipher opens what
        // the other side sends; the reverse holds for Noise_Responder.
        var sendKeyBytes = KeyDerivationAlgorithm.HkdfSha256.DeriveBytes(SharedSecret.Import(_sharedSecret!, SharedSecretBlobFormat.RawSharedSecret), null, _isInitiator ? initKeyInfo : respKeyInfo, 32);
        var recvKeyBytes = KeyDerivationAlgorithm.HkdfSha256.DeriveBytes(SharedSecret.Import(_sharedSecret!, SharedSecretBlobFormat.RawSharedSecret), null, _isInitiator ? respKeyInfo : initKeyInfo, 32);

        return new NoiseHandshakeResult
        {
            Success = true,
            MessageToSend = messageToSend,
            DecryptedPayload = decryptedPayload,
            SendCipher = new RealCipherState(sendKeyBytes),
            ReceiveCipher = new RealCipherState(recvKeyBytes),
        };
    }

    public void Dispose() 
    { 
        _localEphemeralKey?.Dispose(); 
        _staticKey?.Dispose(); 
        // Zeroes the derived byte secrets before dropping the references; the cipher states
        // already returned imported their own keys and do not depend on these arrays.
        if (_sharedSecret != null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(_sharedSecret);
        _sharedSecret = null;
        if (_staticDerivedKey != null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(_staticDerivedKey);
        _staticDerivedKey = null;
    }
}
