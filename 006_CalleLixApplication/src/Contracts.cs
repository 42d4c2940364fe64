namespace CalleLix.Application;

/// <summary>Вариант смены для выбора.</summary>
public sealed record DayShiftOption(Guid ShiftId, string Label);

/// <summary>
/// Сводка подневного отчёта закрытия дня. Неизменяемый снимок фактов дня:
/// дата, кто и когда закрыл, продажи/возвраты, ожидаемая и фактическая наличность, расхождение,
/// незакрытые смены и примечание.
/// </summary>
public sealed record DayCloseInfo(
    DateTime BusinessDate,
    DateTime ClosedAt,
    string ClosedBy,
    int SaleCount,
    decimal NetSales,
    decimal RefundTotal,
    decimal ExpectedCash,
    decimal? CountedCash,
    decimal? Difference,
    int OpenShifts,
    string Note);
