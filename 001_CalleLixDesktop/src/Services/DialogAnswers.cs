using CalleLix.Application;
using CalleLix.Domain;

namespace CalleLix.Desktop.Services;

/// <summary>Kasa devri: sayılan tutar, not ve devralan kullanıcı.</summary>
public sealed record HandoverAnswer(decimal Counted, string Note, SessionUser Receiver);

/// <summary>Gün sonu kapanış notu.</summary>
public sealed record DayCloseAnswer(string Note);

/// <summary>Veresiye satış: peşinat ve peşinatın ödeme yöntemi.</summary>
public sealed record CreditSaleAnswer(decimal DownPayment, PaymentMethod DownMethod);
