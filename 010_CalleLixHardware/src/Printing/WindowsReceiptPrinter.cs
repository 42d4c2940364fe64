using System.Text;
using CalleLix.Application;

namespace CalleLix.Hardware.Printing;

/// <summary>
/// Hazır fiş metnini (ReceiptFormatter çıktısı) ayarlardaki fiş yazıcısına ESC/POS olarak basar:
/// yazıcıyı sıfırlar, Türkçe kod sayfasını (PC857) seçer, metni gönderir, kâğıdı ilerletip
/// ayarda açıksa keser. Metni kendisi biçimlendirmez.
/// </summary>
public sealed class WindowsReceiptPrinter : IReceiptPrinter
{
    private static readonly Encoding Pc857;

    static WindowsReceiptPrinter()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Pc857 = Encoding.GetEncoding(857);
    }

    private readonly IPrinterTransport _transport;

    public WindowsReceiptPrinter() : this(new PrinterTransport()) { }

    public WindowsReceiptPrinter(IPrinterTransport transport) => _transport = transport;

    public Task PrintAsync(string text, PosSettings settings, CancellationToken ct)
    {
        var target = PrinterTarget.Parse(settings.PrinterName);
        if (target.Connection == PrinterConnection.None)
            throw new PosException("Fiş yazıcısı seçilmedi. Ayarlar > Cihazlar bölümünden yazıcıyı seçin.");
        return _transport.SendAsync(target, Bytes(text, settings.CutPaper), ct);
    }

    /// <summary>ESC @, ESC t 13 (PC857 Türkçe), metin, 4 satır ilerlet (ESC d 4), isteğe bağlı GS V B 0 kesim.</summary>
    private static byte[] Bytes(string text, bool cut)
    {
        using var ms = new MemoryStream();
        ms.Write([0x1B, 0x40, 0x1B, 0x74, 13]);
        // The printer moves to a new line on LF alone, so CR from Windows line endings is dropped.
        ms.Write(Pc857.GetBytes(text.Replace("\r\n", "\n")));
        ms.Write([0x1B, 0x64, 4]);
        if (cut) ms.Write([0x1D, 0x56, 0x42, 0x00]);
        return ms.ToArray();
    }
}
