/*
 * Carries scale bytes over a serial port opened with 8 data bits, no parity and one stop bit.
 * OpenAsync must run before WriteAsync or ReadAsync, which throw InvalidOperationException while
 * no port is held. Close and DisposeAsync release the port. Opening again first closes the earlier
 * port, so at most one port is held at a time.
 */
using System.IO.Ports;

namespace CalleLix.Hardware.Scale;

/// <summary>RS-232/USB-seri hat (8 bit, eşliksiz, 1 dur biti).</summary>
public sealed class SerialScaleTransport(string port, int baud) : IScaleTransport
{
    private SerialPort? _port;

    public string Describe => $"{port} · {baud} baud";
    public bool IsOpen => _port?.IsOpen == true;

    /// <summary>Bilgisayardaki seri portlar, COM2 COM10'dan önce gelecek şekilde.</summary>
    public static IReadOnlyList<string> Ports() =>
        SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p.Length).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

    public Task OpenAsync(CancellationToken ct)
    {
        // Closing first means a repeated OpenAsync does not leave the previous port open behind
        // the new one.
        Close();
        var p = new SerialPort(port, baud, Parity.None, 8, StopBits.One) { WriteTimeout = 1000 };
        // If Open fails, the new port is disposed and the exception rethrown, and _port stays null
        // as Close left it, so IsOpen reports false.
        try { p.Open(); }
        catch { p.Dispose(); throw; }
        _port = p;
        return Task.CompletedTask;
    }

    public async Task WriteAsync(byte[] data, CancellationToken ct)
    {
        var p = _port ?? throw new InvalidOperationException("Port açık değil.");
        await p.BaseStream.WriteAsync(data, ct);
    }

    /// <summary>
    /// Waits by polling BytesToRead, because a pending serial read does not honour the token on
    /// every platform.
    /// </summary>
    public async Task<int> ReadAsync(byte[] buffer, CancellationToken ct)
    {
        var p = _port ?? throw new InvalidOperationException("Port açık değil.");
        while (p.BytesToRead == 0) await Task.Delay(10, ct);
        // Reads only what is already buffered and fits, so Read returns without blocking. For
        // example, with 5 bytes waiting and a 64-byte buffer it returns 5.
        return p.Read(buffer, 0, Math.Min(buffer.Length, p.BytesToRead));
    }

    public void DiscardInput()
    {
        if (IsOpen) _port!.DiscardInBuffer();
    }

    public void Close()
    {
        _port?.Dispose();
        _port = null;
    }

    public ValueTask DisposeAsync()
    {
        Close();
        return ValueTask.CompletedTask;
    }
}
