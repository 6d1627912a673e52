/*
 * Four test doubles with the same body stand in for the audio, waterfall, FFT and meter receive
 * channels, each built on two unbounded in-memory channels. SendAsync records outgoing envelopes,
 * and a test drains them through SentEnvelopes to check what was sent. Incoming traffic exists
 * only when a test writes it into InjectReceived, which ReceiveAsync then reads in first-in,
 * first-out order. IsConnected is shared by the send path alone, so a test can flip it to simulate
 * a dropped link on send.
 */
using System.Threading.Channels;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// In-memory audio receive channel for testing and development.
/// </summary>
public sealed class InMemoryAudioRxChannel : IAudioRxChannel
{
    /// <summary>
    /// Because the channel is unbounded, WriteAsync in SendAsync completes without waiting for a
    /// test to read SentEnvelopes.
    /// </summary>
    private readonly Channel<UdpDatagramEnvelope> _sent = Channel.CreateUnbounded<UdpDatagramEnvelope>();
    /// <summary>
    /// Nothing in the class writes here; a receive waits until a test injects an envelope through
    /// InjectReceived.
    /// </summary>
    private readonly Channel<UdpDatagramEnvelope> _received = Channel.CreateUnbounded<UdpDatagramEnvelope>();

    /// <summary>
    /// Only SendAsync checks this flag; ReceiveAsync still returns injected envelopes when it is
    /// false.
    /// </summary>
    public bool IsConnected { get; set; } = true;

    public ChannelReader<UdpDatagramEnvelope> SentEnvelopes => _sent.Reader;
    public ChannelWriter<UdpDatagramEnvelope> InjectReceived => _received.Writer;

    public ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default)
    {
        // The method is not async, so this exception is thrown straight from the call rather than
        // carried in the returned ValueTask.
        if (!IsConnected) throw new InvalidOperationException("Channel not connected");
        return _sent.Writer.WriteAsync(envelope, cancellationToken);
    }

    public async ValueTask<UdpDatagramEnvelope?> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation, including a token that is already canceled, comes back as null instead of
        // an exception, so null here always means the wait was canceled.
        try { return await _received.Reader.ReadAsync(cancellationToken); }
        catch (OperationCanceledException) { return null; }
    }
}

/// <summary>
/// In-memory waterfall receive channel for testing.
/// </summary>
public sealed class InMemoryWaterfallChannel : IWaterfallChannel
{
    private readonly Channel<UdpDatagramEnvelope> _sent = Channel.CreateUnbounded<UdpDatagramEnvelope>();
    private readonly Channel<UdpDatagramEnvelope> _received = Channel.CreateUnbounded<UdpDatagramEnvelope>();

    /// <summary>
    /// Same rule as the audio channel: false makes SendAsync throw but leaves receiving untouched.
    /// </summary>
    public bool IsConnected { get; set; } = true;

    public ChannelReader<UdpDatagramEnvelope> SentEnvelopes => _sent.Reader;
    public ChannelWriter<UdpDatagramEnvelope> InjectReceived => _received.Writer;

    public ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default)
    {
        if (!IsConnected) throw new InvalidOperationException("Channel not connected");
        return _sent.Writer.WriteAsync(envelope, cancellationToken);
    }

    public async ValueTask<UdpDatagramEnvelope?> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        // Waits until a test injects a waterfall envelope or the token is canceled.
        try { return await _received.Reader.ReadAsync(cancellationToken); }
        catch (OperationCanceledException) { return null; }
    }
}

/// <summary>
/// In-memory FFT receive channel for testing.
/// </summary>
public sealed class InMemoryFFTChannel : IFFTChannel
{
    private readonly Channel<UdpDatagramEnvelope> _sent = Channel.CreateUnbounded<UdpDatagramEnvelope>();
    private readonly Channel<UdpDatagramEnvelope> _received = Channel.CreateUnbounded<UdpDatagramEnvelope>();

    /// <summary>
    /// Toggle to false to make the next FFT send throw InvalidOperationException.
    /// </summary>
    public bool IsConnected { get; set; } = true;

    public ChannelReader<UdpDatagramEnvelope> SentEnvelopes => _sent.Reader;
    public ChannelWriter<UdpDatagramEnvelope> InjectReceived => _received.Writer;

    public ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default)
    {
        if (!IsConnected) throw new InvalidOperationException("Channel not connected");
        return _sent.Writer.WriteAsync(envelope, cancellationToken);
    }

    public async ValueTask<UdpDatagramEnvelope?> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        try { return await _received.Reader.ReadAsync(cancellationToken); }
        catch (OperationCanceledException) { return null; }
    }
}

/// <summary>
/// In-memory meter receive channel for testing.
/// </summary>
public sealed class InMemoryMeterChannel : IMeterChannel
{
    private readonly Channel<UdpDatagramEnvelope> _sent = Channel.CreateUnbounded<UdpDatagramEnvelope>();
    private readonly Channel<UdpDatagramEnvelope> _received = Channel.CreateUnbounded<UdpDatagramEnvelope>();

    public bool IsConnected { get; set; } = true;

    public ChannelReader<UdpDatagramEnvelope> SentEnvelopes => _sent.Reader;
    public ChannelWriter<UdpDatagramEnvelope> InjectReceived => _received.Writer;

    public ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default)
    {
        // A disconnected meter channel rejects the send before anything reaches SentEnvelopes.
        if (!IsConnected) throw new InvalidOperationException("Channel not connected");
        return _sent.Writer.WriteAsync(envelope, cancellationToken);
    }

    public async ValueTask<UdpDatagramEnvelope?> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        // A null result lets a meter receive loop end on cancellation without a try/catch of its
        // own.
        try { return await _received.Reader.ReadAsync(cancellationToken); }
        catch (OperationCanceledException) { return null; }
    }
}
