using System.Security.Cryptography;
using ConnectivityPlane.Contracts;

namespace ConnectivityPlane.Rendezvous.Domain;

/// <summary>
/// Handles gateway registration proof-of-possession verification.
/// </summary>
public static class GatewaySignatureVerifier
{
    /// <summary>
    /// Verifies the registration signature from a gateway.
    /// </summary>
    public static bool VerifyRegistrationSignature(GatewayRegistrationRequest request)
    {
        // The signed message is the station ID and the round-trip ("O") timestamp joined by '|';
        // it must match CreateRegistrationMessage character for character. The timestamp is not
        // checked for age here.
        var message = $"{request.StationId}|{request.Timestamp:O}";
        return CryptoService.Verify(request.PublicKey, message, request.Signature);
    }

    /// <summary>
    /// Creates the registration message that a gateway signs with its private key.
    /// </summary>
    public static string CreateRegistrationMessage(Guid stationId, DateTimeOffset timestamp)
    {
        return $"{stationId}|{timestamp:O}";
    }
}
