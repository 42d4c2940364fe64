using CalleLix.Application;
using CalleLix.Application.Fiscal;

namespace CalleLix.Hardware.Fiscal;

/// <summary>
/// "Tanım yoksa simülatördür" artık yok. Marka seçilmemiş olmak ayrı bir durumdur ve
/// kasiyere bunu açıkça söyleriz; sessizce sahte cihaz bağlamak satış raporundaki
/// cihaz referansını anlamsız yapar.
/// </summary>
public sealed class FiscalDeviceProvider : IFiscalDeviceProvider
{
    public const string SimulatorBrand = "Simülatör (test)";

    /// <summary>
    /// One simulator per provider keeps its recorded results and ChargeCount across Resolve calls.
    /// </summary>
    public SimulatedFiscalAdapter Simulator { get; } = new();
    private readonly Func<bool> _available;

    /// <summary>
    /// Tests can pass their own availability check; otherwise FiscalPolicy.Available decides.
    /// </summary>
    public FiscalDeviceProvider(Func<bool>? available = null)
        => _available = available ?? (() => CalleLix.Application.Fiscal.FiscalPolicy.Available);

    public IFiscalDevice Resolve(PosSettings s)
    {
        // Checked before the brand, so even the simulator is refused when unavailable.
        if (!_available())
            throw new PosException(
                "Yazarkasa POS entegrasyonları (Hugin, Pavo, inPOS ve diğer yeni nesil ödeme kaydedici cihazlar) ileri bir geliştirme dönemine ertelenmiştir ve bu sürümde kullanıma sunulmamaktadır. CalleLix mali fiş düzenlemez ve bir yazarkasa POS cihazının yerine geçmez. Mali cihaz kullanımı zorunlu olan işletmelerde mali fişi yazarkasanızdan ayrıca düzenleyin.");
        // Exact string match; SimulatorBrand differs from the adapter's Brand, and a null or
        // unknown brand gets the "not selected" message.
        return s.FiscalBrand switch
        {
            SimulatorBrand => Simulator,
            "Hugin" => new HuginFiscalAdapter(HuginOptions.From(s)),
            // Pavo ve inPOS üreticinin belgesi + tezgâh testiyle geldiğinde bu iki dal
            // sınıfa döner. O zamana kadar boş adaptör yazılmaz.
            "Pavo" => throw new PosException(
                "Pavo adaptörü henüz yok: üreticinin harici satış entegrasyonu dokümanı ve yetkisi bekleniyor."),
            "inPOS" => throw new PosException(
                "inPOS adaptörü henüz yok: üreticinin GMP-3/SDK dokümanı ve yetkisi bekleniyor."),
            _ => throw new PosException("Yazarkasa markası seçilmedi. Ayarlar > Yazarkasa POS bölümünden seçin.")
        };
    }
}
