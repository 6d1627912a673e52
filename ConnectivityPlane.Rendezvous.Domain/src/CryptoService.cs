using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ConnectivityPlane.Contracts;
using NSec.Cryptography;

namespace ConnectivityPlane.Rendezvous.Domain;

/// <summary>
/// Handles Ed25519 cryptographic operations for ticket signing and verification.
/// Uses NSec.Cryptography for high-assurance Ed25519 signing.
/// </summary>
public sealed class CryptoService
{
    private readonly Key _signingKey;
    private readonly PublicKey _verifyingKey;

    /// <summary>
    /// Creates a new CryptoService with a fresh Ed25519 keypair.
    /// </summary>
    public CryptoService()
    {
        // Generate Ed25519 keypair
        _signingKey = Key.Create(SignatureAlgorithm.Ed25519, new KeyCreationParameters
        {
            ExportPolicy = KeyExportPolicies.AllowPlaintextExport
        });
        // The verifying key is derived from the signing key, so tickets this instance signs always
        // verify against its own PublicKeyBase64.
        _verifyingKey = _signingKey.PublicKey;
    }

    /// <summary>
    /// Creates a CryptoService from existing keypair bytes.
    /// </summary>
    public CryptoService(byte[] privateKeyBytes)
    {
        // The bytes must be a raw 32-byte Ed25519 private key; NSec throws on any other length or
        // format, so a bad key fails at construction rather than at first signing.
        _signingKey = Key.Import(
            SignatureAlgorithm.Ed25519,
            privateKeyBytes,
            KeyBlobFormat.RawPrivateKey,
            new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        _verifyingKey = _signingKey.PublicKey;
    }

    /// <summary>
    /// Gets the public key as a Base64 string.
    /// </summary>
    public string PublicKeyBase64 => Convert.ToBase64String(_verifyingKey.Export(KeyBlobFormat.RawPublicKey));

    /// <summary>
    /// Signs a message using Ed25519.
    /// </summary>
    public string Sign(ReadOnlySpan<byte> message)
    {
        var signature = SignatureAlgorithm.Ed25519.Sign(_signingKey, message);
        return Convert.ToBase64String(signature);
    }

    /// <summary>
    /// Signs a UTF-8 string message.
    /// </summary>
    public string Sign(string message)
    {
        return Sign(Encoding.UTF8.GetBytes(message));
    }

    /// <summary>
    /// Verifies an Ed25519 signature.
    /// </summary>
    public static bool Verify(string publicKeyBase64, string message, string signatureBase64)
    {
        // Any malformed input (bad Base64, wrong key length, wrong signature length) is reported
        // as a failed verification instead of an exception, so callers only ever see true or
        // false.
        try
        {
            var publicKeyBytes = Convert.FromBase64String(publicKeyBase64);
            var publicKey = PublicKey.Import(
                SignatureAlgorithm.Ed25519,
                publicKeyBytes,
                KeyBlobFormat.RawPublicKey);
            var messageBytes = Encoding.UTF8.GetBytes(message);
            var signatureBytes = Convert.FromBase64String(signatureBase64);
            // The message is re-encoded as UTF-8 here, matching Sign(string), so signer and
            // verifier must agree on the exact string, not just its meaning.
            return SignatureAlgorithm.Ed25519.Verify(publicKey, messageBytes, signatureBytes);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Generates a cryptographically random nonce.
    /// </summary>
    public static string GenerateNonce()
    {
        // 32 random bytes encode to a 44-character Base64 string; the nonce is part of the signed
        // payload, so two tickets with identical fields still get distinct signatures.
        var nonceBytes = new byte[32];
        RandomNumberGenerator.Fill(nonceBytes);
        return Convert.ToBase64String(nonceBytes);
    }

    /// <summary>
    /// Creates and signs a connect ticket.
    /// </summary>
    public ConnectTicket CreateTicket(
        Guid userId,
        Guid stationId,
        Guid gatewayId,
        Guid? leaseId,
        ConnectionPermissions permissions,
        TimeSpan validity,
        string? radioSerial = null,
        string? radioIpAddress = null)
    {
        // IssuedAt and ExpiresAt come from one clock read, so ExpiresAt - IssuedAt equals validity
        // exactly, e.g. 10:00:00 plus 5 minutes gives 10:05:00.
        var now = DateTimeOffset.UtcNow;
        var ticketId = Guid.CreateVersion7();
        var nonce = GenerateNonce();
        var expiresAt = now + validity;

        // Create ticket without signature
        var ticket = new ConnectTicket
        {
            TicketId = ticketId,
            UserId = userId,
            StationId = stationId,
            GatewayId = gatewayId,
            LeaseId = leaseId,
            RadioSerial = radioSerial,
            RadioIpAddress = radioIpAddress,
            Permissions = permissions,
            IssuedAt = now,
            ExpiresAt = expiresAt,
            Nonce = nonce,
            Signature = string.Empty // Will be set after signing
        };

        // Create canonical payload for signing
        var payload = BuildPayloadJson(ticket);

        // Sign the payload
        var signature = Sign(payload);

        // Return ticket with signature
        return ticket with { Signature = signature };
    }

    /// <summary>
    /// Verifies a ticket's signature against a public key.
    /// </summary>
    public bool VerifyTicket(ConnectTicket ticket)
    {
        return VerifyTicket(ticket, PublicKeyBase64);
    }

    /// <summary>
    /// Verifies a ticket's signature against a specific public key.
    /// </summary>
    public static bool VerifyTicket(ConnectTicket ticket, string publicKeyBase64)
    {
        // The payload is rebuilt from the ticket's current fields, so changing any signed field
        // after issue, including permissions or expiry, makes verification fail. Expiry itself is
        // not checked here.
        var payload = BuildPayloadJson(ticket);
        return Verify(publicKeyBase64, payload, ticket.Signature);
    }

    /// <summary>
    /// Builds the canonical JSON payload used for ticket signing.
    /// This must be deterministic to ensure signing and verification produce identical payloads.
    /// </summary>
    private static string BuildPayloadJson(ConnectTicket ticket)
    {
        // Only these fields are signed; the Signature field is left out, which is why CreateTicket
        // can sign a ticket whose Signature is still empty and attach it afterwards.
        var payload = new TicketPayload
        {
            TicketId = ticket.TicketId,
            UserId = ticket.UserId,
            StationId = ticket.StationId,
            GatewayId = ticket.GatewayId,
            LeaseId = ticket.LeaseId,
            RadioSerial = ticket.RadioSerial,
            RadioIpAddress = ticket.RadioIpAddress,
            TxAllowed = ticket.Permissions.TxAllowed,
            AllowedBands = ticket.Permissions.AllowedBands.ToArray(),
            AllowedModes = ticket.Permissions.AllowedModes.ToArray(),
            MaxPowerWatts = ticket.Permissions.MaxPowerWatts,
            MaxSessionDurationTicks = ticket.Permissions.MaxSessionDuration?.Ticks,
            IssuedAt = ticket.IssuedAt,
            ExpiresAt = ticket.ExpiresAt,
            Nonce = ticket.Nonce
        };

        // Serialization follows the property order declared in TicketPayload with default options;
        // reordering, renaming or adding properties, or changing serializer options, invalidates
        // every ticket already issued.
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Payload structure for ticket signing (deterministic serialization).
    /// </summary>
    private sealed record TicketPayload
    {
        /// <summary>
        /// Property order here defines the signed byte layout; keep it stable.
        /// </summary>
        public required Guid TicketId { get; init; }
        public required Guid UserId { get; init; }
        public required Guid StationId { get; init; }
        public required Guid GatewayId { get; init; }
        public Guid? LeaseId { get; init; }
        public string? RadioSerial { get; init; }
        public string? RadioIpAddress { get; init; }
        public required bool TxAllowed { get; init; }
        public string[] AllowedBands { get; init; } = [];
        public string[] AllowedModes { get; init; } = [];
        public required int MaxPowerWatts { get; init; }
        public long? MaxSessionDurationTicks { get; init; }
        public required DateTimeOffset IssuedAt { get; init; }
        public required DateTimeOffset ExpiresAt { get; init; }
        public required string Nonce { get; init; }
    }
}
