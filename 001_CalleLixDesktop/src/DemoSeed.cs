/*
 * Seeds a fresh installation with demo data, but only when no user account exists yet. It creates
 * an owner account first, because that account's Id is passed to every later save. It then stores
 * shop settings marked as demo data, creates the categories, and finally creates products that
 * point at those categories' Ids.
 */
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace CalleLix.Desktop;

internal static class DemoSeed
{
    public static async Task RunAsync(IServiceProvider sp)
    {
        var auth = sp.GetRequiredService<IAuthService>();
        var cat = sp.GetRequiredService<ICatalogService>();
        var set = sp.GetRequiredService<ISettingsService>();

        // This guard lets the method run at every start-up; once any user exists, nothing is
        // seeded again.
        if (await auth.HasUsersAsync()) return;

        var user = await auth.CreateOwnerAsync("yonetici", "Deniz Arslan", "demo1234");
        await set.SaveAsync(new PosSettings
        {
            IsDemoData = true,
            BusinessName = "Örnek Bakkal",
            Address = "Örnek Sok. No:1 Merkez",
            Phone = "0216 000 00 00",
            AutoPrint = true,
            PrinterName = "FILE:" + Path.Combine(AppPaths.DataDir, "fis-cikti"),
        }, user.Id);

        // The Category returned by each save is kept by name, because products need its Id.
        // cats.Count is read before the new entry is added, so the sort orders run 0 to 6 in list
        // order.
        var cats = new Dictionary<string, Category>();
        foreach (var name in new[] { "Süt & Kahvaltılık", "Fırın", "İçecek", "Atıştırmalık", "Temel Gıda", "Temizlik", "Manav" })
            cats[name] = await cat.SaveCategoryAsync(new Category { Name = name, SortOrder = cats.Count });

        // Each Cat value must match one of the category names above exactly, or the cats[c] lookup
        // below throws KeyNotFoundException.
        var items = new (string Name, string Bc, string Cat, decimal Price, decimal Vat, UnitType Unit)[]
        {
            ("Süt 1L","8690000000011","Süt & Kahvaltılık",27.55m,10,UnitType.Piece),("Beyaz Peynir 500g","8690000000028","Süt & Kahvaltılık",129.90m,10,UnitType.Piece),
            ("Yumurta 15'li","8690000000035","Süt & Kahvaltılık",89.50m,10,UnitType.Piece),("Zeytin 400g","8690000000042","Süt & Kahvaltılık",74.00m,10,UnitType.Piece),
            ("Ekmek","8690000000059","Fırın",12.50m,1,UnitType.Piece),("Simit","8690000000066","Fırın",15.00m,1,UnitType.Piece),
            ("Su 1.5L","8690000000073","İçecek",9.00m,10,UnitType.Piece),("Kola 2.5L","8690000000080","İçecek",54.90m,20,UnitType.Piece),
            ("Çay 500g","8690000000097","Temel Gıda",189.00m,10,UnitType.Piece),("Makarna 500g","8690000000103","Temel Gıda",22.75m,10,UnitType.Piece),
            ("Pirinç 1kg","8690000000110","Temel Gıda",64.90m,10,UnitType.Piece),("Ayçiçek Yağı 1L","8690000000127","Temel Gıda",92.00m,10,UnitType.Piece),
            ("Çikolata","8690000000134","Atıştırmalık",24.00m,20,UnitType.Piece),("Cips","8690000000141","Atıştırmalık",39.90m,20,UnitType.Piece),
            ("Bulaşık Deterjanı","8690000000158","Temizlik",79.90m,20,UnitType.Piece),
            ("Domates (kg)","8690000000165","Manav",44.90m,1,UnitType.Kilogram),("Elma (kg)","8690000000172","Manav",36.00m,1,UnitType.Kilogram),("Muz (kg)","8690000000189","Manav",79.00m,1,UnitType.Kilogram),
        };
        foreach (var (name, bc, c, price, vat, unit) in items)
        {
            // PurchasePrice is 70% of the sale price, rounded to two decimals with Math.Round's
            // default to-even rule: 27.55 × 0.7 = 19.285 becomes 19.28. Only the three kilogram
            // items get a PLU (101 to 103); every other product gets null.
            await cat.SaveProductAsync(new Product
            {
                Name = name, Barcode = bc, CategoryId = cats[c].Id, SalePrice = price,
                PurchasePrice = Math.Round(price * 0.7m, 2), VatRate = vat, Unit = unit,
                Stock = 100, CriticalStock = 10,
                IsFavorite = name is "Ekmek" or "Su 1.5L" or "Simit" or "Süt 1L",
                Plu = name switch { "Domates (kg)" => 101, "Elma (kg)" => 102, "Muz (kg)" => 103, _ => null },
            }, user.Id);
        }
    }
}
