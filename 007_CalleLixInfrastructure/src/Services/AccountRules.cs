using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>Cari bakiye ve veresiye kuralı: cari ekranı, belge onayı ve kasa satışı aynı
/// hesabı kullanır. Bakiye = hareketlerin (Borç − Alacak) toplamı; pozitif = müşteri borçlu.</summary>
internal static class AccountRules
{
    public static async Task<decimal> BalanceAsync(PosDbContext db, Guid accountId)
    {
        // Amounts are stored as scaled integers, so the sum runs in memory like ListAsync's.
        var rows = await db.AccountTransactions.AsNoTracking()
            .Where(t => t.AccountId == accountId)
            .Select(t => new { t.Debit, t.Credit })
            .ToListAsync();
        return rows.Sum(t => t.Debit - t.Credit);
    }

    /// <summary>Cariye satış öncesi: cari var ve aktif olmalı; borç limiti varsa mevcut bakiye +
    /// yeni borç limiti aşamaz (limite eşit kalmak serbest). Tutar 0 ise limite bakılmaz.</summary>
    public static async Task<Account> RequireForSaleAsync(PosDbContext db, Guid accountId, decimal amount)
    {
        var acc = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == accountId)
                  ?? throw new PosException("Cari bulunamadı.");
        if (!acc.IsActive) throw new PosException($"“{acc.Name}” pasif; bu cariye satış yapılamaz.");
        if (amount > 0 && acc.HasCreditLimit)
        {
            var balance = await BalanceAsync(db, acc.Id);
            if (balance + amount > acc.CreditLimit)
                throw new PosException($"“{acc.Name}” borç limiti {acc.CreditLimit:N2} TL aşılıyor: "
                    + $"bakiye {balance:N2} TL + yeni borç {amount:N2} TL. Satış yapılmadı.");
        }
        return acc;
    }
}
