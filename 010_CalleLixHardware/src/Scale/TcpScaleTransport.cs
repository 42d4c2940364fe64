/*
 * Carries the same scale byte stream over a raw TCP connection with Nagle's algorithm off, so
 * short commands are sent at once. OpenAsync must connect before reading or writing, and it closes
 * any earlier connection first. ReadAsync returns whatever the network stream yields, which is 0
 * once the peer has closed the connection.
 */
using System.Net.Sockets;

namespace CalleLix.Hardware.Scale;

/// <summary>RS-232/Ethernet dönüştürücü üzerinden hat: seri baytlar ham TCP'de taşınır.</summary>
public sealed class TcpScaleTransport(string host, int port) : IScaleTransport
{
    private TcpClient? _client;

    public string Describe => $"{host}:{port}";
    public bool IsOpen => _client?.Connected == true;

    public async Task OpenAsync(CancellationToken ct)
    {
        Close();
        var c = new TcpClient { NoDelay = true };
        // A failed connect disposes the new client and rethrows, so _client stays null and IsOpen
        // false.
        try { await c.ConnectAsync(host, port, ct); }
        catch { c.Dispose(); throw; }
        _client = c;
    }

    public async Task WriteAsync(byte[] data, CancellationToken ct)
    {
        var c = _client ?? throw new InvalidOperationException("Bağlantı açık değil.");
        await c.GetStream().WriteAsync(data, ct);
    }

    public async Task<int> ReadAsync(byte[] buffer, CancellationToken ct)
    {
        var c = _client ?? throw new InvalidOperationException("Bağlantı açık değil.");
        return await c.GetStream().ReadAsync(buffer, ct);
    }

    public void DiscardInput()
    {
        if (_client is not { Connected: true } c) return;
        var junk = new byte[256];
        while (c.Available > 0) c.Client.Receive(junk, Math.Min(junk.Length, c.Available), SocketFlags.None);
    }

    public void Close()
    {
        _client?.Dispose();
        _client = null;
    }

    public ValueTask DisposeAsync()
    {
        Close();
        return ValueTask.CompletedTask;
    }
}
