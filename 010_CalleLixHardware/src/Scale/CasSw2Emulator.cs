using System.Globalization;
using System.Text;
using static CalleLix.Hardware.Scale.CasSw2Scale;

namespace CalleLix.Hardware.Scale;

/// <summary>
/// CAS SW-II terazisinin PC iletişim kipini taklit eder: ENQ'ya ACK, DC1'e ağırlık çerçevesi.
/// <see cref="LoopbackTransport"/>'a yanıtlayıcı olarak verilir.
/// </summary>
public sealed class CasSw2Emulator
{
    public decimal Kg { get; set; }
    public bool Stable { get; set; } = true;
    /// <summary>Hiç yanıt vermez (kablo çıkmış gibi).</summary>
    public bool Silent { get; set; }
    /// <summary>Çerçevenin denetim baytı bozuk gider.</summary>
    public bool Corrupt { get; set; }

    public byte[]? Respond(byte[] request)
    {
        if (Silent) return null;
        var reply = new List<byte>();
        foreach (var b in request)
        {
            if (b == ENQ) reply.Add(ACK);
            else if (b == DC1) reply.AddRange(Frame());
        }
        return [.. reply];
    }

    private byte[] Frame()
    {
        var abs = Math.Abs(Kg);
        // Six characters with the point, "01.250"; heavier loads keep fewer decimals.
        var w = abs.ToString("00.000", CultureInfo.InvariantCulture);
        if (w.Length > 6) w = abs.ToString("000.00", CultureInfo.InvariantCulture);
        var f = new byte[FrameLength];
        f[0] = SOH; f[1] = STX;
        f[2] = (byte)(Stable ? 'S' : 'U');
        f[3] = (byte)(Kg < 0 ? '-' : ' ');
        Encoding.ASCII.GetBytes(w.PadLeft(6)[..6], 0, 6, f, 4);
        f[10] = (byte)'K'; f[11] = (byte)'G';
        f[12] = Bcc(f);
        if (Corrupt) f[12] ^= 0x5A;
        f[13] = ETX; f[14] = EOT;
        return f;
    }
}
