/*
 * Stores PosSettings as key/value rows and maps them onto its properties by reflection, using the
 * invariant culture in both directions. When per-terminal devices are enabled and a terminal scope
 * is set, the keys in DeviceKeys are read from and written to rows prefixed with that terminal's
 * id. On read, a device key with no terminal row falls back to the shared value. SaveAsync first
 * loads the current settings through GetAsync so it can compare old and new flags. Turning the
 * fiscal or scale-barcode feature on requires the matching license module, turning fiscal off
 * requires that no fiscal transactions are open, and any change to the fiscal flag is audited.
 */
using System.Globalization;
using System.Reflection;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Application;
using CalleLix.Domain;
using Fiscal = CalleLix.Application.Fiscal;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// With a null license, module checks are skipped. With perTerminalDevices false, every key is
/// shared.
/// </summary>
public sealed class SettingsService(IDbContextFactory<PosDbContext> factory,
    Application.ILicenseGate? license = null, bool perTerminalDevices = false) : ISettingsService
{
    /// <summary>Cihaz kurulumu (yazıcı/çekmece/terazi) terminale özel; "T:{terminalId}:" eki.
    /// Hem yönetici ayarlar formunda görülen, hem fiş/çekmece/teraziyi kullanan taraf aynı anahtarı okur.</summary>
    private string? Prefix => perTerminalDevices
        && Persistence.TerminalScope.Current is { } t ? $"T:{t:N}:" : null;

    /// <summary>Terminale özgü cihaz ayarı anahtarları.</summary>
    public static readonly string[] DeviceKeys =
    [
        nameof(PosSettings.PrinterName), nameof(PosSettings.PaperWidthMm), nameof(PosSettings.CutPaper),
        nameof(PosSettings.AutoPrint), nameof(PosSettings.OpenDrawerOnCash)
    ];


    public async Task<PosSettings> GetAsync()
    {
        await using var db = factory.CreateDbContext();
        // Prefixed terminal rows are loaded too. Their keys never equal a property name, so they
        // only take effect through the overlay below.
        var map = await db.Settings.AsNoTracking().ToDictionaryAsync(x => x.Key, x => x.Value);
        // Cihaz anahtarları önce terminale özel; yoksa ortak değere düş.
        var pre = Prefix;
        // Example: in terminal mode, a "T:{id}:PrinterName" row replaces the shared "PrinterName"
        // value, while a terminal without its own row keeps the shared one.
        if (pre != null)
            foreach (var k in DeviceKeys)
                if (map.TryGetValue(pre + k, out var pv)) map[k] = pv;
        var s = new PosSettings();
        foreach (var p in typeof(PosSettings).GetProperties())
        {
            // A property with no row keeps its PosSettings default. Stored strings are converted
            // with the invariant culture, so "True" becomes a bool for a bool property.
            if (!map.TryGetValue(p.Name, out var v)) continue;
            p.SetValue(s, Convert.ChangeType(v, p.PropertyType, CultureInfo.InvariantCulture));
        }
        return Fiscal.FiscalPolicy.Apply(s);
    }

    /// <summary>0 ise mali entegrasyon kapatılabilir; >0 ise kapatma engellenir (mutabakat gerekir).</summary>
    public async Task<int> CountOpenFiscalTransactionsAsync()
    {
        await using var db = factory.CreateDbContext();
        // Every transaction's state is loaded, and the count with FiscalStateMachine.IsOpen runs
        // in memory.
        var states = await db.FiscalTransactions.AsNoTracking().Select(t => t.State).ToListAsync();
        return states.Count(FiscalStateMachine.IsOpen);
    }

    /// <summary>Değişiklik yapan kullanıcı <paramref name="userId"/> günlüğe işlenir.</summary>
    public async Task SaveAsync(PosSettings s, Guid? userId)
    {
        await using var db = factory.CreateDbContext();
        // The old values come from GetAsync on a separate context, so the comparisons use the same
        // terminal overlay and FiscalPolicy.Apply result that readers see.
        var old = await GetAsync();
        // Kill switch: yazarkasa politikası kapalı (mevcut satır/mutabakat akışı korunur).
        if (s.FiscalEnabled && !Fiscal.FiscalPolicy.Available)
            throw new PosException("Yazarkasa POS entegrasyonları (Hugin, Pavo, inPOS ve diğer yeni nesil ödeme kaydedici cihazlar) ileri bir geliştirme dönemine ertelenmiştir ve bu sürümde kullanıma sunulmamaktadır. CalleLix mali fiş düzenlemez ve bir yazarkasa POS cihazının yerine geçmez. Mali cihaz kullanımı zorunlu olan işletmelerde mali fişi yazarkasanızdan ayrıca düzenleyin.");
        // License checks run only on an off-to-on change, so saving with an already enabled
        // feature still works without the module.
        if (!old.FiscalEnabled && s.FiscalEnabled && license != null && !license.HasModule("fiscal-pos"))
            throw new PosException("Lisansınız Yazarkasa POS Entegrasyonu modülünü içermiyor.");
        if (!old.ScaleBarcodeEnabled && s.ScaleBarcodeEnabled && license != null && !license.HasModule("cas-scale"))
            throw new PosException("Lisansınız CAS Terazi Entegrasyonu modülünü içermiyor.");
        // This blocks only the on-to-off change. Saving while fiscal stays on is not checked.
        if (old.FiscalEnabled && !s.FiscalEnabled && await CountOpenFiscalTransactionsAsync() > 0)
            throw new PosException("Açık veya sonucu belirsiz mali işlemler var. Yazarkasa entegrasyonunu kapatmadan önce mutabakat yapılmalıdır.");
        var pre = Prefix;
        foreach (var p in typeof(PosSettings).GetProperties())
        {
            // Every property is rewritten on each save and formatted with the invariant culture,
            // so it converts back cleanly in GetAsync.
            var v = Convert.ToString(p.GetValue(s), CultureInfo.InvariantCulture) ?? "";
            // Cihaz anahtarı (yalnız terminal modunda) bu terminalin kendi kaydına; diğerleri ortak.
            var key = pre != null && DeviceKeys.Contains(p.Name) ? pre + p.Name : p.Name;
            // This is an upsert by key. The inserts, the updates and the audit entry below are all
            // committed by the single SaveChangesAsync.
            var row = await db.Settings.FindAsync(key);
            if (row == null) db.Settings.Add(new AppSetting { Key = key, Value = v });
            else row.Value = v;
        }
        // An entry is written only when the fiscal flag actually changes, and userId may be null.
        if (old.FiscalEnabled != s.FiscalEnabled)
            db.AuditLogs.Add(new AuditLog { UserId = userId, Action = "Yazarkasa entegrasyonu", Detail = s.FiscalEnabled ? "Açıldı" : "Kapatıldı" });
        await db.SaveChangesAsync();
    }
}
