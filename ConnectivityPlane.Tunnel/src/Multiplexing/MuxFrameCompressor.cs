using K4os.Compression.LZ4;

namespace ConnectivityPlane.Tunnel.Multiplexing;

/// <summary>
/// LZ4 compression of data frame payloads.
/// </summary>
public static class MuxFrameCompressor
{
    /// <summary>
    /// Audio channels are left uncompressed: their samples gain little and are latency-bound.
    /// </summary>
    public static bool ShouldCompress(ChannelType type)
        => type is not (ChannelType.Audio or ChannelType.FlexAudioRxUdp or ChannelType.FlexTxUdp);

    /// <summary>
    /// Compresses the payload; false when the result would not be smaller.
    /// </summary>
    public static bool TryCompress(ReadOnlySpan<byte> payload, out byte[] compressed)
    {
        compressed = LZ4Pickler.Pickle(payload);
        return compressed.Length < payload.Length;
    }

    /// <summary>
    /// Restores a payload compressed by <see cref="TryCompress"/>.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> compressed) => LZ4Pickler.Unpickle(compressed);
}
