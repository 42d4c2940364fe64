namespace CalleLix.Domain;

/// <summary>
/// Vardiya devir kaydı. Eski kasiyer çalışma gününü kapatmadan
/// başka birine aynı cihazı devrettiğinde, hiçbir veri silinmeden "bu geçiş hangi
/// cihazda, ne zaman, hangi iki açık vardiya arasında ve o anki nakit dökümüyle
/// yapıldı" bilgisi burada kalır.
///
/// Her kayıt, onu yazan cihazın (<see cref="IHasTerminal.TerminalId"/>)
/// altında tutulur.
/// </summary>
/// <remarks>
/// Nakit, banka, fatura veya stok hareketi yapmaz — yetki/izlenebilirlik kaydıdır.
/// </remarks>
public class ShiftHandover : IHasTerminal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? TerminalId { get; set; }
    public Guid FromUserId { get; set; }
    public Guid ToUserId { get; set; }
    /// <summary>
    /// Both shift ids are required, so a handover always sits between two shifts, the outgoing and
    /// the incoming.
    /// </summary>
    public Guid FromShiftId { get; set; }
    public Guid ToShiftId { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal CountedCash { get; set; }
    /// <summary>
    /// This is stored, not derived; keep it consistent with ExpectedCash and CountedCash whenever
    /// either is written.
    /// </summary>
    public decimal Difference { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
