using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using ConnectivityPlane.Contracts;
using Microsoft.Extensions.Logging;

namespace ConnectivityPlane.SmartSdrCompat.Gateway;

/// <summary>
/// Splits the radio's VITA-49 streams of one session into its tunnel channels by packet class:
/// meters, panadapter (FFT), waterfall and audio. Each datagram goes to the program's
/// <c>client udpport</c>. With audio stream filtering on, only the session's own DAX RX streams
/// pass.
/// </summary>
public sealed class GatewayVitaMediaBridge : IAsyncDisposable
{
    /// <summary>Packet class codes: the low 16 bits of the class-ID word (bytes 12-15).</summary>
    private const ushort MeterClass = 0x8002;
    private const ushort PanadapterClass = 0x8003;
    private const ushort WaterfallClass = 0x8004;
    private static readonly HashSet<ushort> AudioClasses = [0x03E3, 0x0123, 0x8005];

    private readonly Guid _sessionId;
    private readonly Guid _leaseId;
    private readonly IAudioRxChannel _audioChannel;
    private readonly IWaterfallChannel _waterfallChannel;
    private readonly IFFTChannel _fftChannel;
    private readonly IMeterChannel _meterChannel;
    private readonly IRxMediaBillingHook _billingHook;
    private readonly UdpPortAllocator _portAllocator;
    private readonly ILogger<GatewayVitaMediaBridge>? _logger;
    private readonly TcpCommandInterceptor? _interceptor;
    private readonly TimeProvider _timeProvider;
    private SharedVitaListener? _listener;
    private volatile bool _filterAudio;
    private bool _disposed;

    /// <param name="txChannel">
    /// Not read here: TX audio rides <see cref="GatewayTxBridge"/> on this bridge's socket.
    /// </param>
    public GatewayVitaMediaBridge(
        Guid sessionId,
        Guid leaseId,
        IAudioRxChannel audioChannel,
        IWaterfallChannel waterfallChannel,
        IFFTChannel fftChannel,
        IMeterChannel meterChannel,
        ITxChannel? txChannel,
        IRxMediaBillingHook? billingHook,
        UdpPortAllocator portAllocator,
        ILogger<GatewayVitaMediaBridge>? logger = null,
        TcpCommandInterceptor? interceptor = null,
        TimeProvider? timeProvider = null)
    {
        _sessionId = sessionId;
        _leaseId = leaseId;
        _audioChannel = audioChannel;
        _waterfallChannel = waterfallChannel;
        _fftChannel = fftChannel;
        _meterChannel = meterChannel;
        _billingHook = billingHook ?? NullRxMediaBillingHook.Instance;
        _portAllocator = portAllocator;
        _logger = logger;
        _interceptor = interceptor;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>The radio the streams come from.</summary>
    public IPAddress? RadioAddress { get; init; }

    public bool SessionReady { get; set; }
    public bool LeaseActive { get; set; }
    public bool RxAllowed { get; set; }

    /// <summary>The shared listener's socket once started; TX is sent from it.</summary>
    public UdpClient? SharedSocket => _listener?.Socket;

    /// <summary>Pass only the audio streams the radio reported as this session's DAX RX streams.</summary>
    public void EnableAudioStreamFiltering() => _filterAudio = true;

    public void StartShared(SharedVitaListener listener)
    {
        _listener = listener;
        listener.Add(this);
        _logger?.LogInformation("VITA media bridge for session {SessionId} started on the shared listener", _sessionId);
        _ = EmitAsync(RxMediaEventType.Started);
    }

    /// <summary>Sends one datagram from the radio into its channel, or drops it.</summary>
    internal async ValueTask HandleDatagramAsync(UdpReceiveResult datagram, CancellationToken cancellationToken)
    {
        var packet = datagram.Buffer;
        // Without a class ID (C bit, byte 0 bit 3) nothing tells the stream's kind.
        if (!SessionReady || !LeaseActive || !RxAllowed || packet.Length < 16 || (packet[0] & 0x08) == 0)
            return;

        var classCode = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(14, 2));
        var streamId = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(4, 4));
        var envelope = new UdpDatagramEnvelope
        {
            SessionId = _sessionId,
            Direction = UdpDirection.GatewayToClient,
            SourceAddress = datagram.RemoteEndPoint.Address,
            SourcePort = (ushort)datagram.RemoteEndPoint.Port,
            DestinationAddress = IPAddress.Loopback,
            DestinationPort = (ushort)ClientPort(),
            Payload = packet,
            TimestampMs = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds()
        };

        switch (classCode)
        {
            case MeterClass when _interceptor is null || _interceptor.IsMeterSubscribed(_sessionId):
                await _meterChannel.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
                break;
            case PanadapterClass:
                await _fftChannel.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
                break;
            case WaterfallClass:
                await _waterfallChannel.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
                break;
            case var audio when AudioClasses.Contains(audio):
                if (_filterAudio && _interceptor?.IsDaxStream(_sessionId, streamId) != true)
                    break;
                await _audioChannel.SendAsync(envelope, cancellationToken).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>The port the program named with <c>client udpport</c>, else the radio's default.</summary>
    private int ClientPort() =>
        _portAllocator.GetAllocation(_sessionId)?.ClientRequestedPort is > 0 and var port ? port : FlexRuntimeConfig.DefaultVitaPort;

    private async Task EmitAsync(RxMediaEventType eventType)
    {
        try
        {
            await _billingHook.OnRxMediaEventAsync(new RxMediaEvent
            {
                SessionId = _sessionId,
                LeaseId = _leaseId,
                EventType = eventType,
                MediaType = "vita",
                Timestamp = _timeProvider.GetUtcNow()
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "RX media billing event {EventType} failed", eventType);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        _listener?.Remove(this);
        if (_listener is not null)
            await EmitAsync(RxMediaEventType.Stopped).ConfigureAwait(false);
    }
}
