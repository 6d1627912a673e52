// Stand-in for the radio: a plain replacement for the real transceiver so that the station agent
// and the operator's bridges can run against something on this machine. It serves the radio's TCP
// command API, sends discovery packets, streams VITA-49 meter/FFT/waterfall/audio packets to the
// port that `client udpport` names, and counts the TX packets it receives.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs.Radio;

/// <summary>Settings of the radio stand-in; every port and address can be pointed elsewhere.</summary>
public sealed record RadioStubOptions
{
    public IPAddress BindAddress { get; init; } = IPAddress.Loopback;
    public int TcpPort { get; init; } = 4992;
    public int VitaPort { get; init; } = 4991;
    public IPEndPoint DiscoveryTarget { get; init; } = new(IPAddress.Loopback, 4992);
    public string Serial { get; init; } = "1234-5678-9012-3456";
    public string Model { get; init; } = "FLEX-6600";
}

/// <summary>A running radio stand-in.</summary>
public sealed class RadioStub : IAsyncDisposable
{
    /// <summary>VITA-49 packet class codes the radio streams: meter, panadapter (FFT), waterfall, audio.</summary>
    private static readonly ushort[] StreamClasses = [0x8002, 0x8003, 0x8004, 0x03E3];

    private readonly RadioStubOptions _options;
    private readonly TcpListener _listener;
    private readonly UdpClient _vita;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Task> _loops = [];
    private IPEndPoint? _streamTarget;
    private long _txPackets;
    private int _sequence;

    private RadioStub(RadioStubOptions options)
    {
        _options = options;
        _listener = new TcpListener(options.BindAddress, options.TcpPort);
        _vita = new UdpClient(new IPEndPoint(options.BindAddress, options.VitaPort));
    }

    /// <summary>TCP API port actually bound.</summary>
    public int TcpPort => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>VITA/TX UDP port actually bound.</summary>
    public int VitaPort => ((IPEndPoint)_vita.Client.LocalEndPoint!).Port;

    /// <summary>TX packets received on the VITA port.</summary>
    public long TxPackets => Interlocked.Read(ref _txPackets);

    public static RadioStub Start(RadioStubOptions options)
    {
        var radio = new RadioStub(options);
        radio._listener.Start();
        radio._loops.Add(radio.AcceptLoopAsync());
        radio._loops.Add(radio.TxLoopAsync());
        radio._loops.Add(radio.DiscoveryLoopAsync());
        radio._loops.Add(radio.StreamLoopAsync());
        return radio;
    }

    private async Task AcceptLoopAsync()
    {
        var handle = 0x10000000;
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            _ = ServeAsync(client, ++handle);
        }
    }

    private async Task ServeAsync(TcpClient client, int handle)
    {
        using var _ = client;
        var peer = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
        var stream = client.GetStream();
        var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\n", AutoFlush = true };
        var reader = new StreamReader(stream, Encoding.ASCII);
        try
        {
            await writer.WriteLineAsync("V1.4.0.0");
            await writer.WriteLineAsync($"H{handle:X8}");
            while (await reader.ReadLineAsync(_cts.Token) is { } line)
            {
                var bar = line.IndexOf('|');
                if (!line.StartsWith('C') || bar < 0) continue;
                var seq = line[1..bar];
                var command = line[(bar + 1)..].Trim();
                Console.WriteLine($"radio: {command}");

                var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words is ["client", "udpport", var port] && int.TryParse(port, out var udpPort))
                    _streamTarget = new IPEndPoint(peer, udpPort);

                // Every command gets a success reply with code 0 and an empty body, whatever the
                // command says, where a real radio answers unknown or malformed commands with a
                // non-zero error code; the only effects kept here are the `client udpport` stream
                // target and an interlock status line after `xmit`.
                await writer.WriteLineAsync($"R{seq}|0|");
                if (words is ["xmit", var state])
                    await writer.WriteLineAsync($"S{handle:X8}|interlock state={(state == "1" ? "TRANSMITTING" : "READY")}");
            }
        }
        catch (Exception) when (_cts.IsCancellationRequested || client.Connected == false) { }
        catch (IOException) { }
    }

    private async Task TxLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // Received TX packets are only counted and their contents dropped; nothing is
                // modulated or transmitted, unlike the real transceiver.
                await _vita.ReceiveAsync(_cts.Token);
                Interlocked.Increment(ref _txPackets);
            }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { }
        }
    }

    private async Task DiscoveryLoopAsync()
    {
        using var socket = new UdpClient(AddressFamily.InterNetwork);
        while (!_cts.IsCancellationRequested)
        {
            var text = $"discovery_protocol_version=3.0.0.2 model={_options.Model} serial={_options.Serial} " +
                       $"version=3.4.0.0 nickname=Stand-in callsign=N0CALL " +
                       $"ip={_options.BindAddress} port={TcpPort} status=Available";
            var packet = BuildPacket(0x00000800, 0x534CFFFF, Encoding.ASCII.GetBytes(text));
            try { await socket.SendAsync(packet, _options.DiscoveryTarget, _cts.Token); }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { }
            try { await Task.Delay(TimeSpan.FromSeconds(1), _cts.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task StreamLoopAsync()
    {
        long reported = 0;
        while (!_cts.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromMilliseconds(100), _cts.Token); }
            catch (OperationCanceledException) { return; }
            if (TxPackets != reported)
                Console.WriteLine($"radio: {reported = TxPackets} TX packets received");
            if (_streamTarget is not { } target) continue;

            for (var i = 0; i < StreamClasses.Length; i++)
            {
                var classCode = StreamClasses[i];
                // Each stream packet carries 64 zero bytes, sent every 100 ms for each class, in
                // place of real meter readings, spectrum, waterfall or audio samples from a
                // receiver.
                var packet = BuildPacket((uint)(0x40000000 + i), 0x534C0000u | classCode, new byte[64]);
                try { await _vita.SendAsync(packet, target); }
                catch (SocketException) { }
            }
        }
    }

    /// <summary>Builds a VITA-49 extension-data packet with class id and the given payload, padded to whole words.</summary>
    private byte[] BuildPacket(uint streamId, uint classWord, byte[] payload)
    {
        var padded = (payload.Length + 3) / 4 * 4;
        var packet = new byte[28 + padded];
        var words = packet.Length / 4;
        var count = Interlocked.Increment(ref _sequence) & 0xF;
        BinaryPrimitives.WriteUInt32BigEndian(packet, (uint)(0x3 << 28 | 1 << 27 | 0x5 << 20 | count << 16 | words));
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), streamId);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), 0x00001C2D);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(12), classWord);
        payload.CopyTo(packet, 28);
        return packet;
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _listener.Stop();
        _vita.Dispose();
        await Task.WhenAll(_loops);
        _cts.Dispose();
    }
}
