using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>
/// İndirim hesapları — saf fonksiyonlar. Kural: satır indirimi satırın kendi
/// içinde azaltır; sepet indirimi tüm satırlara yüzdelik dağıtılır (yuvarlama
/// kuruş farkı en büyük kalan tutarlı satıra).
/// </summary>
public static class DiscountMath
{
    /// <summary>Tutardan yüzde kadar kesinti (0..100 aralığı doğrular).</summary>
    public static decimal Percent(decimal amount, decimal percent)
    {
        if (percent < 0 || percent > 100) throw new PosException("İndirim yüzdesi 0–100 arasında olmalı.");
        // For example, 200 at 12.5 percent gives 25.
        return Money.Round(amount * percent / 100m);
    }

    /// <summary>Sepet tutarını aşamaz; aşarsa hata.</summary>
    public static decimal[] Allocate(IReadOnlyList<decimal> lineTotals, decimal discount)
    {
        var shares = new decimal[lineTotals.Count];
        // A zero or negative discount returns all-zero shares without validating totals.
        if (discount <= 0) return shares;
        decimal sum = lineTotals.Sum();
        if (discount > sum) throw new PosException("Sepet indirimi toplam tutarı aşamaz.");
        for (int i = 0; i < shares.Length; i++)
            shares[i] = sum == 0 ? 0 : Money.Round(lineTotals[i] * discount / sum);
        // Yuvarlama kuruş artığını en büyük kalan tutarlı satıra ver.
        decimal diff = discount - shares.Sum();
        if (diff != 0)
        {
            // The leftover may be positive or negative; ties go to the lowest index, since
            // OrderByDescending keeps input order.
            int big = Enumerable.Range(0, shares.Length)
                .OrderByDescending(i => lineTotals[i] - shares[i]).First();
            shares[big] += diff;
        }
        return shares;
    }
}
