using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace CalleLix.Infrastructure.Persistence.Migrations;
public partial class OnMuhasebe : Migration
{
    /// <summary>
    /// Reverts the OnMuhasebe schema additions. Every table and column dropped here loses its
    /// stored data, so running Up again afterwards does not bring back earlier rows.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dependent tables (bank transactions, allocations, case events, shipment and trade lines)
        // are dropped before the tables they point to, so no foreign key is left referencing a
        // table that is already gone.
        migrationBuilder.DropTable("BankTransactions");
        migrationBuilder.DropTable("FinanceAllocations");
        migrationBuilder.DropTable("ServiceCaseEvents");
        migrationBuilder.DropTable("SupplierShipmentLines");
        migrationBuilder.DropTable("TradeLines");
        // Parent tables go only after every child table above has been removed.
        migrationBuilder.DropTable("BankAccounts");
        migrationBuilder.DropTable("FinanceEntries");
        migrationBuilder.DropTable("ServiceCases");
        migrationBuilder.DropTable("SupplierShipments");
        migrationBuilder.DropTable("TradeDocuments");
        // Indexes are dropped before their columns, because a column an index still covers cannot
        // be dropped.
        migrationBuilder.DropIndex("IX_StockMovements_DocumentId","StockMovements");
        migrationBuilder.DropIndex("IX_StockMovements_SerialUnitId","StockMovements");
        migrationBuilder.DropIndex("IX_SerialUnits_PurchaseDocumentId","SerialUnits");
        migrationBuilder.DropIndex("IX_SerialUnits_SaleDocumentId","SerialUnits");
        migrationBuilder.DropIndex("IX_SerialUnits_SupplierAccountId","SerialUnits");
        migrationBuilder.DropIndex("IX_AccountTransactions_DocumentId","AccountTransactions");
        migrationBuilder.DropIndex("IX_AccountTransactions_FinanceEntryId","AccountTransactions");
        migrationBuilder.DropColumn("AccountId","StockMovements");
        migrationBuilder.DropColumn("DocumentId","StockMovements");
        migrationBuilder.DropColumn("SerialUnitId","StockMovements");
        migrationBuilder.DropColumn("UnitCost","StockMovements");
        migrationBuilder.DropColumn("CustomerAccountId","SerialUnits");
        migrationBuilder.DropColumn("PurchaseDocumentId","SerialUnits");
        migrationBuilder.DropColumn("PurchaseLineId","SerialUnits");
        migrationBuilder.DropColumn("PurchasePrice","SerialUnits");
        migrationBuilder.DropColumn("PurchaseSourceNote","SerialUnits");
        migrationBuilder.DropColumn("PurchasedAt","SerialUnits");
        migrationBuilder.DropColumn("ReplacedBySerialUnitId","SerialUnits");
        migrationBuilder.DropColumn("ReplacesSerialUnitId","SerialUnits");
        migrationBuilder.DropColumn("SaleDocumentId","SerialUnits");
        migrationBuilder.DropColumn("SupplierAccountId","SerialUnits");
        migrationBuilder.DropColumn("Brand","Products");
        migrationBuilder.DropColumn("Model","Products");
        migrationBuilder.DropColumn("DocumentId","AccountTransactions");
        migrationBuilder.DropColumn("DueDate","AccountTransactions");
        migrationBuilder.DropColumn("FinanceEntryId","AccountTransactions");
        migrationBuilder.DropColumn("ContactPerson","Accounts");
    }
}
