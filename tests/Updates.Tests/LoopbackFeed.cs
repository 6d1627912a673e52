/*
 * Serves fixed HTTP responses on a loopback port the OS picks, one connection at a time. The
 * constructor starts the listener, publishes the port in Address and starts the accept loop
 * without awaiting it. Each request's path is queued in Requests before the lookup, so tests also
 * see paths that got a 404. Dispose stops the listener, which faults the pending accept and ends
 * the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Updates.Tests;

/// <summary>An HTTP server on 127.0.0.1 that serves fixed bodies by path and records each path asked for.</summary>
public sealed class LoopbackFeed : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, which is read back from LocalEndpoint after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Dictionary<string, byte[]> _files;

    public LoopbackFeed(Dictionary<string, byte[]> files)
    {
        _files = files;
        _listener.Start();
        Address = new Uri($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}");
        _ = ServeAsync();
    }

    public Uri Address { get; }

    public ConcurrentQueue<string> Requests { get; } = new();

    private async Task ServeAsync()
    {
        try
        {
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
                // The path is the second space-separated token of the request line, so "GET /a
                // HTTP/1.1" gives "/a".
                var path = (await reader.ReadLineAsync())!.Split(' ')[1];
                // Discards the header lines up to the blank line or end of stream, so the reply
                // goes out only after the whole request head is read.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                Requests.Enqueue(path);
                var found = _files.TryGetValue(path, out var body);
                // A missing path gets an empty body, so the 404 carries Content-Length 0.
                body ??= [];
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            }
        }
        catch (Exception e) when (e is ObjectDisposedException or SocketException or IOException)
        {
            // stopped
        }
    }

    public void Dispose() => _listener.Stop();
}
