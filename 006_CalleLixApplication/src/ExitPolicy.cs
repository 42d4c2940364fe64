namespace CalleLix.Application;

/// <summary>Sales ekranı kapatılmak istendiğinde ne olacağı — saf karar, diyalogdan ayrı.</summary>
public enum ExitBlock
{
    /// <summary>Kapatmaya serbest — açık satış veya mali işlem yok.</summary>
    None,

    /// <summary>Ödeme penceresi hâlâ açık — önce kapatılmalı.</summary>
    PaymentDialog,

    /// <summary>Sepette mal var, satış tamamlanmadı — kapatılırsa sepet kaybolur.</summary>
    OpenSale,

    /// <summary>Açık veya sonucu belirsiz mali işlem var — mutabakat yapılmadan program kapatılamaz.</summary>
    OpenFiscal,
}

public static class ExitPolicy
{
    /// <summary>
    /// The checks are ordered: an open payment dialog outranks open fiscal records, which outrank
    /// cart lines. A zero or negative count never blocks.
    /// </summary>
    public static ExitBlock Evaluate(int cartLines, int openFiscal, bool paymentDialogOpen)
        => paymentDialogOpen ? ExitBlock.PaymentDialog
        : openFiscal > 0 ? ExitBlock.OpenFiscal
        : cartLines > 0 ? ExitBlock.OpenSale
        : ExitBlock.None;

    /// <summary>
    /// Counts are only shown for their own block. None yields an empty string.
    /// </summary>
    public static string Message(ExitBlock b, int cartLines, int openFiscal) => b switch
    {
        ExitBlock.PaymentDialog => "Açık bir ödeme penceresi var. Ödemeyi tamamlayın veya vazgeçin, sonra kapatın.",
        ExitBlock.OpenFiscal => $"{openFiscal} açık veya sonucu belirsiz mali işlem var. Programı kapatmadan önce mutabakatı tamamlayın; işlemler korunmuştur.",
        ExitBlock.OpenSale => $"Açık satış var ({cartLines} kalem). Kapatırsanız sepet kaybolur. Önce satışı tamamlayın veya sepeti iptal edin.",
        _ => "",
    };
}
