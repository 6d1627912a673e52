/*
 * Runs the radio's TCP API through a client bridge and a gateway bridge joined by an in-memory
 * tunnel pair, with a fake radio on loopback port 4992. Along the way it checks the command
 * interceptor's rules: the udpport rewrite to the session's VITA port, TX blocking, TX state
 * callbacks and the gateway's own commands. A second test calls TcpCommandInterceptor directly to
 * check that tuning is held to the allowed bands.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using ConnectivityPlane.Contracts;
using ConnectivityPlane.SmartSdrCompat.Client;
using ConnectivityPlane.SmartSdrCompat.Gateway;
using ConnectivityPlane.Tunnel.Multiplexing;

namespace SmartSdrCompat.Tests;

public class GatewayTcpBridgeTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task RadioApiThroughBothBridgesFollowsTheSessionRules()
    {
        // The client bridge always asks for the radio's API port, so the radio listens there.
        using var radio = new TcpListener(IPAddress.Loopback, 4992);
        // ReuseAddress lets the fixed port 4992 be bound again soon after an earlier run released
        // it.
        radio.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        radio.Start();
        var radioLines = Channel.CreateUnbounded<string>();
        // Runs in the background; each line it receives goes into radioLines, so the test can
        // check what actually reached the radio.
        _ = ServeRadioAsync(radio, radioLines.Writer);

        var sessionId = Guid.NewGuid();
        var allocator = new UdpPortAllocator(new UdpPortRange(15000, 15600));
        var txStates = new List<bool>();
        // Records only the on/off flag of each TX transition the interceptor reports.
        var interceptor = new TcpCommandInterceptor(allocator) { OnTxStateChanged = (_, on, _) => txStates.Add(on) };
        // From here on, udpport commands from this session are rewritten to 4991, and keying is
        // refused until UnblockTxForSession is called.
        interceptor.SetSessionVitaPort(sessionId, 4991);
        interceptor.BlockTxForSession(sessionId);

        // Whatever one end writes, the other end reads, so the two adapters talk directly to each
        // other.
        var (clientEnd, gatewayEnd) = MemoryTunnelChannel.CreatePair(ChannelType.FlexTcpPassthrough);
        await using var gatewayAdapter = new GatewayTcpChannelAdapter(gatewayEnd, sessionId);
        // RadioAddress points the gateway at the fake radio's loopback listener.
        await using var gateway = new GatewayTcpBridge(sessionId, sessionId, gatewayAdapter, null, interceptor) { RadioAddress = IPAddress.Loopback };
        gateway.Start();
        await using var clientAdapter = new TunnelTcpChannelAdapter(clientEnd, sessionId);
        await using var client = new ClientTcpBridge(sessionId, clientAdapter, null, null, IPAddress.Loopback, 0);
        client.Start();

        using var program = new TcpClient();
        await program.ConnectAsync(IPAddress.Loopback, client.ActualListenPort);
        var stream = program.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        // The radio's two greeting lines pass through both bridges unchanged.
        Assert.Equal("V1.4.0.0", await ReadLineAsync(reader));
        Assert.Equal("H12345678", await ReadLineAsync(reader));

        // Sends one command and returns the next line the program reads, which is the reply to it.
        async Task<string> CommandAsync(string line)
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(line + "\n"));
            return await ReadLineAsync(reader);
        }

        // The program sees success while the radio receives 4991 in place of 5555, and the
        // allocator keeps 5555 as the port the program asked for.
        Assert.Equal("R1|0|", await CommandAsync("C1|client udpport 5555"));
        Assert.Equal("C1|client udpport 4991", await radioLines.Reader.ReadAsync().AsTask().WaitAsync(Timeout));
        Assert.Equal(5555, allocator.GetAllocation(sessionId)!.ClientRequestedPort);

        // While TX is blocked, xmit 1 gets an error reply that is produced without the radio.
        Assert.StartsWith("R2|00001928|", await CommandAsync("C2|xmit 1"));
        interceptor.UnblockTxForSession(sessionId);
        Assert.Equal("R3|0|", await CommandAsync("C3|xmit 1"));
        // The refused key never reached the radio.
        Assert.Equal("C3|xmit 1", await radioLines.Reader.ReadAsync().AsTask().WaitAsync(Timeout));

        // The agent's own unkey goes to the radio and its reply stays with the gateway.
        await gateway.SendCommandToRadioAsync("xmit 0");
        // The gateway's command carries a sequence number chosen by the gateway, so only the end
        // of the line is checked.
        Assert.EndsWith("|xmit 0", await radioLines.Reader.ReadAsync().AsTask().WaitAsync(Timeout));
        // The C4 reply arriving next is what shows the radio's answer to the gateway's command was
        // held back.
        Assert.Equal("R4|0|", await CommandAsync("C4|info"));
        // The exchange reported exactly two transitions: on, then off.
        Assert.Equal([true, false], txStates);
    }

    /// <summary>
    /// Tuning inside 20m passes; tuning to 7.150 or creating a slice at 10.120 falls outside the
    /// allowed bands and is answered locally; a mode change sets no frequency and passes.
    /// </summary>
    [Theory]
    [InlineData("C5|slice tune 0 14.200", true)]
    [InlineData("C5|slice tune 0 7.150", false)]
    [InlineData("C5|slice create freq=10.120 ant=ANT1", false)]
    [InlineData("C5|slice set 0 mode=USB", true)]
    public void TuningIsHeldToTheAllowedBands(string command, bool passes)
    {
        var interceptor = new TcpCommandInterceptor(new UdpPortAllocator(new UdpPortRange(15000, 15600)));
        var sessionId = Guid.NewGuid();
        // The padded, upper-case " 6M " entry exercises parsing of the band list; none of the
        // cases tune near it.
        interceptor.SetAllowedBands(sessionId, ImmutableArray.Create("20m", " 6M "));

        // Returns the line to forward, or null with reply set when the command is refused.
        var forwarded = interceptor.InterceptCommand(sessionId, command, out var reply);

        Assert.Equal(passes ? command : null, forwarded);
        Assert.Equal(passes, reply is null);
    }

    private static async Task<string> ReadLineAsync(StreamReader reader) =>
        (await reader.ReadLineAsync().WaitAsync(Timeout))!;

    /// <summary>A radio's TCP API: greeting, then an OK reply to every command.</summary>
    private static async Task ServeRadioAsync(TcpListener listener, ChannelWriter<string> received)
    {
        // Accepts only the first connection, which is the gateway bridge's.
        using var connection = await listener.AcceptTcpClientAsync();
        var stream = connection.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        // Sends the greeting the test expects to read back through both bridges.
        await stream.WriteAsync("V1.4.0.0\nH12345678\n"u8.ToArray());
        while (await reader.ReadLineAsync() is { } line)
        {
            received.TryWrite(line);
            // Echoes the sequence number back: for "C12|info", IndexOf('|') is 3, so line[1..3] is
            // "12" and the reply is "R12|0|".
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"R{line[1..line.IndexOf('|')]}|0|\n"));
        }
    }
}
