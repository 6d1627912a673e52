using System.Threading.Channels;

namespace ConnectivityPlane.Contracts;

/// <summary>
/// Implémentation in-memory de <see cref="ITxChannel"/> pour les tests.
/// Simule un canal de diffusion sans communication réseau.
/// </summary>
public sealed class InMemoryTxChannel : ITxChannel
{
    /// <summary>
    /// Both channels are unbounded, so writes never wait for a reader and sent datagrams pile up
    /// until a test drains SentEnvelopes.
    /// </summary>
    private readonly Channel<UdpDatagramEnvelope> _sent = Channel.CreateUnbounded<UdpDatagramEnvelope>();
    private readonly Channel<UdpDatagramEnvelope> _received = Channel.CreateUnbounded<UdpDatagramEnvelope>();

    /// <summary>
    /// Obtient ou définit si le canal est simulé comme connecté.
    /// </summary>
    public bool IsConnected { get; set; } = true;

    /// <summary>
    /// Obtient le lecteur des datagrammes envoyés (pour vérification dans les tests).
    /// </summary>
    public ChannelReader<UdpDatagramEnvelope> SentEnvelopes => _sent.Reader;

    /// <summary>
    /// Obtient le writer pour injecter des datagrammes simulés en entrée.
    /// </summary>
    public ChannelWriter<UdpDatagramEnvelope> InjectReceived => _received.Writer;

    /// <inheritdoc />
    public ValueTask SendAsync(UdpDatagramEnvelope envelope, CancellationToken cancellationToken = default)
    {
        // Throwing here lets tests exercise the caller's handling of a dropped link by setting
        // IsConnected to false.
        if (!IsConnected)
            throw new InvalidOperationException("Channel not connected");

        return _sent.Writer.WriteAsync(envelope, cancellationToken);
    }

    /// <inheritdoc />
    public async ValueTask<UdpDatagramEnvelope?> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Waits until a test writes to InjectReceived; completing that writer makes this throw
            // ChannelClosedException, which is not caught.
            return await _received.Reader.ReadAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a null result instead of an exception, so callers must
            // treat null as "no datagram".
            return null;
        }
    }
}
