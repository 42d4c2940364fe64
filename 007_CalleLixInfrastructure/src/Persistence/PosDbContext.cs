using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Reporting;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Persistence;

/// <summary>
/// Kasa (şube) veritabanı. Tablo adları DbSet adlarıdır; ham SQL (yedek, taşıma) bu adlara dayanır.
/// </summary>
public class PosDbContext : DbContext
{
    public PosDbContext(DbContextOptions<PosDbContext> options) : base(options) { }

    // Satış
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleLine> SaleLines => Set<SaleLine>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<Refund> Refunds => Set<Refund>();
    public DbSet<RefundLine> RefundLines => Set<RefundLine>();
    public DbSet<HeldCart> HeldCarts => Set<HeldCart>();
    public DbSet<FiscalTransaction> FiscalTransactions => Set<FiscalTransaction>();
    public DbSet<PrintJob> PrintJobs => Set<PrintJob>();
    public DbSet<Campaign> Campaigns => Set<Campaign>();
    public DbSet<CustomerPrice> CustomerPrices => Set<CustomerPrice>();

    // Ürün ve stok
    public DbSet<Product> Products => Set<Product>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<StockLot> StockLots => Set<StockLot>();
    public DbSet<LotConsumption> LotConsumptions => Set<LotConsumption>();
    public DbSet<BundleItem> BundleItems => Set<BundleItem>();
    public DbSet<CustomFieldDef> CustomFieldDefs => Set<CustomFieldDef>();
    public DbSet<CustomFieldValue> CustomFieldValues => Set<CustomFieldValue>();
    public DbSet<LabelTemplate> LabelTemplates => Set<LabelTemplate>();
    public DbSet<StockTransfer> StockTransfers => Set<StockTransfer>();
    public DbSet<SerialUnit> SerialUnits => Set<SerialUnit>();
    public DbSet<SerialEvent> SerialEvents => Set<SerialEvent>();

    // Kasa, vardiya, gün sonu
    public DbSet<Shift> Shifts => Set<Shift>();
    public DbSet<ShiftHandover> ShiftHandovers => Set<ShiftHandover>();
    public DbSet<CashMovement> CashMovements => Set<CashMovement>();
    public DbSet<DayClose> DayCloses => Set<DayClose>();
    public DbSet<ReportDay> ReportDays => Set<ReportDay>();

    // Cari, ön muhasebe
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<AccountTransaction> AccountTransactions => Set<AccountTransaction>();
    public DbSet<TradeDocument> TradeDocuments => Set<TradeDocument>();
    public DbSet<TradeLine> TradeLines => Set<TradeLine>();
    public DbSet<FinanceEntry> FinanceEntries => Set<FinanceEntry>();
    public DbSet<FinanceAllocation> FinanceAllocations => Set<FinanceAllocation>();
    public DbSet<BankAccount> BankAccounts => Set<BankAccount>();
    public DbSet<BankTransaction> BankTransactions => Set<BankTransaction>();
    public DbSet<ServiceCase> ServiceCases => Set<ServiceCase>();
    public DbSet<ServiceCaseEvent> ServiceCaseEvents => Set<ServiceCaseEvent>();
    public DbSet<SupplierShipment> SupplierShipments => Set<SupplierShipment>();
    public DbSet<SupplierShipmentLine> SupplierShipmentLines => Set<SupplierShipmentLine>();

    // Sistem
    public DbSet<AppUser> Users => Set<AppUser>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<AppSetting> Settings => Set<AppSetting>();
    public DbSet<Terminal> Terminals => Set<Terminal>();
    public DbSet<SyncOutbox> SyncOutbox => Set<SyncOutbox>();

    protected override void ConfigureConventions(ModelConfigurationBuilder b)
    {
        // Para ve miktar ×10 000 tamsayı (DataImport ham toplamları 10000'e böler).
        b.Properties<decimal>().HaveConversion<DecimalLongConverter>();
        b.Properties<decimal?>().HaveConversion<DecimalLongConverter>();
    }

    protected override void OnModelCreating(ModelBuilder m)
    {
        m.Entity<AppSetting>().HasKey(x => x.Key);
        m.Entity<SyncOutbox>().HasKey(x => x.Seq);
        m.Entity<ReportDay>().HasKey(x => new { x.Day, x.DayStartHour });

        // Boş barkod null saklanır; benzersizlik yalnız dolu barkodlar arasındadır.
        m.Entity<Product>().HasIndex(x => x.Barcode).IsUnique();
        // Aynı istek ve aynı bekleyen sepet ikinci kez satışa dönüşmez (eşzamanlı kayıt kaydetmede düşer).
        m.Entity<Sale>().HasIndex(x => x.ClientRequestId).IsUnique();
        m.Entity<Sale>().HasIndex(x => x.HeldCartId).IsUnique();
        // Aynı seri aynı üründe bir kez; başka üründe aynı anahtar olabilir.
        m.Entity<SerialUnit>().HasIndex(x => new { x.ProductId, x.SerialKey }).IsUnique();
        // Bir iş günü bir kez kapatılır.
        m.Entity<DayClose>().HasIndex(x => x.BusinessDate).IsUnique();

        // Ön muhasebe bağlantıları (ilişki değil, arama indeksi).
        m.Entity<StockMovement>().HasIndex(x => x.DocumentId);
        m.Entity<StockMovement>().HasIndex(x => x.SerialUnitId);
        m.Entity<SerialUnit>().HasIndex(x => x.PurchaseDocumentId);
        m.Entity<SerialUnit>().HasIndex(x => x.SaleDocumentId);
        m.Entity<SerialUnit>().HasIndex(x => x.SupplierAccountId);
        m.Entity<AccountTransaction>().HasIndex(x => x.DocumentId);
        m.Entity<AccountTransaction>().HasIndex(x => x.FinanceEntryId);

        // Yabancı anahtar adı varsayılandan farklı olan satır koleksiyonları.
        m.Entity<TradeDocument>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.DocumentId);
        m.Entity<FinanceEntry>().HasMany(x => x.Allocations).WithOne().HasForeignKey(x => x.EntryId);
        m.Entity<ServiceCase>().HasMany(x => x.Events).WithOne().HasForeignKey(x => x.CaseId);
        m.Entity<SupplierShipment>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.ShipmentId);
        m.Entity<StockTransfer>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.TransferId);
        // Banka hareketi hesabına bağlıdır (gezinme özelliği yok).
        m.Entity<BankTransaction>().HasOne<BankAccount>().WithMany().HasForeignKey(x => x.BankAccountId);
        m.Entity<StockTransferLine>().ToTable("StockTransferLines");
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        BeforeSave();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        BeforeSave();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// Yeni kasa kayıtlarına o anki terminal yazılır (açıkça verilmişse dokunulmaz); şube merkeze
    /// bağlıysa satış, iade, ürün ve transfer değişiklikleri aynı kayıtta gönderim kuyruğuna alınır.
    /// Merkezden gelen değişiklik (<see cref="SyncOutboxState.FromHq"/>) kuyruğa geri yazılmaz.
    /// </summary>
    private void BeforeSave()
    {
        ChangeTracker.DetectChanges();
        var terminal = TerminalScope.Current;
        foreach (var e in ChangeTracker.Entries<IHasTerminal>())
            if (e.State == EntityState.Added && e.Entity.TerminalId is null)
                e.Entity.TerminalId = terminal;

        if (SyncOutboxState.Suppressed || !SyncOutboxState.IsEnabled(Database.GetDbConnection().DataSource)) return;
        var now = DateTime.UtcNow;
        var queue = new List<SyncOutbox>();
        foreach (var e in ChangeTracker.Entries())
        {
            if (e.State is not (EntityState.Added or EntityState.Modified)) continue;
            switch (e.Entity)
            {
                case Sale s: queue.Add(Item("sale", s.Id, SyncJson.Write(SyncMap.Sale(s)), now)); break;
                case Refund r: queue.Add(Item("refund", r.Id, SyncJson.Write(SyncMap.Refund(r)), now)); break;
                case Product p: queue.Add(Item("product", p.Id, SyncJson.Write(SyncMap.Product(p)), now)); break;
                case StockTransfer t: queue.Add(Item("transfer", t.Id, SyncJson.Write(SyncMap.Transfer(t)), now)); break;
            }
        }
        SyncOutbox.AddRange(queue);
    }

    private static SyncOutbox Item(string kind, Guid id, string payload, DateTime now) =>
        new() { Kind = kind, EntityId = id, Payload = payload, CreatedAt = now };
}
