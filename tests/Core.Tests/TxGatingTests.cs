/*
 * Checks the transmit gate for client-to-gateway datagrams and the in-memory authorization
 * provider. Granted builds a policy that holds a default grant for one callsign. From there each
 * test switches off one condition and expects that condition's own reason code, covering the
 * session gates, missing or revoked authorization, destination port, payload size and band. The
 * provider must keep the licence class it was asked for, and with it the bands that class allows.
 */
using System.Net;
using ConnectivityPlane.Contracts;

namespace Core.Tests;

public class TxGatingTests
{
    /// <summary>
    /// The defaults, port 5001 and a 100-byte payload, make a datagram that passes once authorized;
    /// the tests change one of them at a time.
    /// </summary>
    private static UdpDatagramEnvelope Datagram(ushort port = 5001, int size = 100) => new()
    {
        SessionId = Guid.NewGuid(),
        Direction = UdpDirection.ClientToGateway,
        DestinationAddress = IPAddress.Loopback,
        DestinationPort = port,
        Payload = new byte[size],
    };

    private static TxGatingPolicy Granted()
    {
        var policy = new TxGatingPolicy(FlexTxConfig.Default);
        var auth = TxAuthorization.DefaultExtra(Guid.NewGuid(), "W1AW");
        policy.SetAuthorization(auth);
        return policy;
    }

    [Fact]
    public void GrantedAuthorizationPassesTxDatagram()
    {
        var result = Granted().ValidatePacket(Datagram(), sessionLeaseActive: true, rxChannelsActive: true, billingAllowsTx: true, band: TxBand.Band20m);
        Assert.True(result.IsValid);
    }

    /// <summary>
    /// Each case switches off one session gate while a grant is held: no lease gives 6313, no
    /// receive channels gives 6448, and billing that does not allow TX gives 6445.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, 6313)]
    [InlineData(true, false, true, 6448)]
    [InlineData(true, true, false, 6445)]
    public void SessionGatesRefuseBeforeAuthorization(bool lease, bool rx, bool billing, int code)
    {
        // No band is passed here, so ValidatePacket uses its default for that parameter.
        Assert.Equal(code, Granted().ValidatePacket(Datagram(), lease, rx, billing).ReasonCode);
    }

    [Fact]
    public void AuthorizationPortSizeAndBandRefusals()
    {
        var none = new TxGatingPolicy(FlexTxConfig.Default);
        // A policy that was never given an authorization refuses with 6440, while a revoked one
        // refuses with 6446, so the two cases stay distinguishable.
        Assert.Equal(6440, none.ValidatePacket(Datagram(), true, true, true).ReasonCode);

        var revoked = Granted();
        revoked.RevokeAuthorization();
        Assert.False(revoked.IsTxAuthorized);
        Assert.Equal(6446, revoked.ValidatePacket(Datagram(), true, true, true).ReasonCode);

        var policy = Granted();
        // Port 4991 is refused with 6449 and a 1473-byte payload with 6447, whereas the default
        // port 5001 and 100 bytes passed above.
        Assert.Equal(6449, policy.ValidatePacket(Datagram(port: 4991), true, true, true).ReasonCode);
        Assert.Equal(6447, policy.ValidatePacket(Datagram(size: 1473), true, true, true).ReasonCode);
        // The default grant passed on 20 m above but refuses 2 m with 6443.
        Assert.Equal(6443, policy.ValidatePacket(Datagram(), true, true, true, band: TxBand.Band2m).ReasonCode);
    }

    [Fact]
    public async Task AuthorizationKeepsTheRequestedLicenceClass()
    {
        var provider = new InMemoryTxAuthorizationProvider();

        // A Technician grant allows 2 m but not 20 m, while a General grant allows 20 m, so the
        // requested class decides the bands rather than a fixed default.
        var technician = (await provider.RequestAuthorizationAsync(Guid.NewGuid(), "KD9ABC", LicenseClass.Technician)).Authorization!;
        Assert.Equal(LicenseClass.Technician, technician.LicenseClass);
        Assert.True(technician.IsBandAllowed(TxBand.Band2m));
        Assert.False(technician.IsBandAllowed(TxBand.Band20m));

        var general = (await provider.RequestAuthorizationAsync(Guid.NewGuid(), "N0GEN", LicenseClass.General)).Authorization!;
        Assert.Equal(LicenseClass.General, general.LicenseClass);
        Assert.True(general.IsBandAllowed(TxBand.Band20m));
    }
}
