using System.Text;

namespace ConnectivityPlane.SmartSdrCompat.Client;

/// <summary>
/// Cuts the radio API's text, which arrives in pieces of any size, into whole lines; the text after
/// the last newline waits for the rest. Latin-1 maps every byte to one char and back, so bytes
/// outside ASCII pass unchanged.
/// </summary>
public sealed class TcpLineBuffer
{
    private string _pending = string.Empty;

    /// <summary>Adds received bytes and returns the lines they complete, without their newlines.</summary>
    public string[] Append(ReadOnlySpan<byte> data)
    {
        var text = _pending + Encoding.Latin1.GetString(data);
        var end = text.LastIndexOf('\n') + 1;
        _pending = text[end..];
        return end == 0 ? [] : text[..(end - 1)].Split('\n');
    }
}
