/*
 * Exercises the in-memory rendezvous service and its sessions. A gateway registers with a request
 * signed by its own Ed25519 key, and a ticket for that station is then signed by the service key;
 * the ticket must stop verifying when a field changes or another key is used. Further tests check
 * the reason codes for stale or forged registrations and for tickets to a station with no gateway,
 * and that a finished session ignores a later MarkConnected. SignedRequest makes a new key on each
 * call, so every request carries its own public key.
 */
using System.Collections.Immutable;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.Rendezvous.Domain;
using NSec.Cryptography;

namespace Core.Tests;

public class RendezvousTests
{
    private static GatewayRegistrationRequest SignedRequest(Guid stationId, DateTimeOffset timestamp)
    {
        // The key must allow plaintext export because its raw private bytes seed the signing
        // CryptoService. The signature covers the message built from the station id and the
        // timestamp, so changing either one afterwards breaks it.
        using var key = Key.Create(SignatureAlgorithm.Ed25519,
            new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        var crypto = new CryptoService(key.Export(KeyBlobFormat.RawPrivateKey));
        return new GatewayRegistrationRequest
        {
            StationId = stationId,
            PublicKey = crypto.PublicKeyBase64,
            Signature = crypto.Sign(GatewaySignatureVerifier.CreateRegistrationMessage(stationId, timestamp)),
            Timestamp = timestamp,
            Capabilities = GatewayCapabilities.Standard,
            Version = "1.0",
            DisplayName = "Shack",
        };
    }

    [Fact]
    public async Task RegisteredGatewayGetsTicketThatVerifiesUntilAltered()
    {
        var service = new InMemoryRendezvousService();
        var stationId = Guid.NewGuid();
        var registration = await service.RegisterGatewayAsync(SignedRequest(stationId, DateTimeOffset.UtcNow));
        Assert.True(registration.Success);

        var result = await service.RequestTicketAsync(new ConnectTicketRequest
        {
            UserId = Guid.NewGuid(),
            StationId = stationId,
            RadioSerial = "1234-5678",
            RequestedPermissions = ConnectionPermissions.Full,
        });

        Assert.True(result.Success);
        var ticket = result.Ticket!;
        // The ticket names the gateway id returned by the registration, which ties it to the
        // gateway registered for that station.
        Assert.Equal(registration.GatewayId, ticket.GatewayId);
        Assert.True(CryptoService.VerifyTicket(ticket, service.Crypto.PublicKeyBase64));
        // Changing RadioSerial through a with copy must fail verification, so the serial is among
        // the signed fields. A brand-new CryptoService's public key must fail as well.
        Assert.False(CryptoService.VerifyTicket(ticket with { RadioSerial = "9999-0000" }, service.Crypto.PublicKeyBase64));
        Assert.False(CryptoService.VerifyTicket(ticket, new CryptoService().PublicKeyBase64));
    }

    [Fact]
    public async Task RegistrationAndTicketRefusals()
    {
        var service = new InMemoryRendezvousService();
        var stationId = Guid.NewGuid();

        // A timestamp ten minutes old is refused with reason 1004 even though its signature is
        // valid.
        var stale = await service.RegisterGatewayAsync(SignedRequest(stationId, DateTimeOffset.UtcNow.AddMinutes(-10)));
        Assert.Equal(1004, stale.ReasonCode);

        // Swapping StationId after signing leaves a signature over another station's message,
        // which is refused with 1001.
        var forged = SignedRequest(stationId, DateTimeOffset.UtcNow) with { StationId = Guid.NewGuid() };
        Assert.Equal(1001, (await service.RegisterGatewayAsync(forged)).ReasonCode);

        // Both registration attempts for this station failed, so no gateway is known for it and
        // the ticket request is refused with 2008.
        var noGateway = await service.RequestTicketAsync(new ConnectTicketRequest
        {
            UserId = Guid.NewGuid(),
            StationId = stationId,
            RequestedPermissions = ConnectionPermissions.ReceiveOnly,
        });
        Assert.False(noGateway.Success);
        Assert.Equal(2008, noGateway.ReasonCode);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FinishedSessionIsNotMarkedConnected(bool failed)
    {
        // The session is finished either by MarkFailed with a reason code or by End. A later
        // MarkConnected must leave the state unchanged, keep ConnectedAt null and raise no
        // RendezvousConnectedEvent.
        var session = RendezvousSession.Create(new CryptoService().CreateTicket(
            Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), null, ConnectionPermissions.Full, TimeSpan.FromMinutes(5)));
        if (failed)
            session.MarkFailed(2001);
        else
            session.End("closed");
        var finished = session.State;

        session.MarkConnected(ConnectionPath.DirectUdp);

        Assert.Equal(finished, session.State);
        Assert.Null(session.ConnectedAt);
        Assert.DoesNotContain(session.UncommittedEvents, e => e is RendezvousConnectedEvent);
    }
}
