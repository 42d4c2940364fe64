/*
 * Extends an existing schema with trade documents and their lines, finance entries with
 * allocations, bank accounts with transactions, service cases with an event history, and supplier
 * shipments with lines. It also adds nullable link, cost and detail columns to StockMovements,
 * SerialUnits, Products, AccountTransactions and Accounts. Up alters the existing tables first,
 * then creates the five tables that declare no foreign key, then the five child tables that
 * reference them, then the indexes. Down undoes each of these changes in reverse dependency order.
 * Guids and dates are stored as TEXT, and integers, amounts and flags as INTEGER.
 */
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace CalleLix.Infrastructure.Persistence.Migrations;
public partial class OnMuhasebe : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every column that Up adds to an existing table is nullable and has no default value.
        // Rows already present therefore just get NULL and need no backfill, and any code that
        // reads these columns must accept NULL for older rows.
        migrationBuilder.AddColumn<Guid>(
            name: "AccountId",
            table: "StockMovements",
            type: "TEXT",
            nullable: true);

        // This column is indexed further down, but no foreign key is declared for it, so the
        // database does not check that the Guid matches any existing row.
        migrationBuilder.AddColumn<Guid>(
            name: "DocumentId",
            table: "StockMovements",
            type: "TEXT",
            nullable: true);

        // Indexed below, like DocumentId, and also without a foreign key. A movement that is not
        // tied to a serial unit keeps NULL here.
        migrationBuilder.AddColumn<Guid>(
            name: "SerialUnitId",
            table: "StockMovements",
            type: "TEXT",
            nullable: true);

        // A long maps to a 64-bit INTEGER column. Because it is nullable, a movement can be stored
        // with no cost at all, which is different from a cost of zero.
        migrationBuilder.AddColumn<long>(
            name: "UnitCost",
            table: "StockMovements",
            type: "INTEGER",
            nullable: true);

        // This migration creates no index and no foreign key for this column, so lookups of serial
        // units by customer scan the table.
        migrationBuilder.AddColumn<Guid>(
            name: "CustomerAccountId",
            table: "SerialUnits",
            type: "TEXT",
            nullable: true);

        // Indexed below. It is a plain Guid with no foreign key to TradeDocuments, even though
        // that table is created in this same migration.
        migrationBuilder.AddColumn<Guid>(
            name: "PurchaseDocumentId",
            table: "SerialUnits",
            type: "TEXT",
            nullable: true);

        // Neither indexed nor constrained. Nothing in the schema ties this line id to the document
        // stored in PurchaseDocumentId.
        migrationBuilder.AddColumn<Guid>(
            name: "PurchaseLineId",
            table: "SerialUnits",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<long>(
            name: "PurchasePrice",
            table: "SerialUnits",
            type: "INTEGER",
            nullable: true);

        // Free text with no length limit in the schema, and nullable like the other purchase
        // fields.
        migrationBuilder.AddColumn<string>(
            name: "PurchaseSourceNote",
            table: "SerialUnits",
            type: "TEXT",
            nullable: true);

        // The DateTime is stored in a TEXT column, as every date column in this migration is.
        migrationBuilder.AddColumn<DateTime>(
            name: "PurchasedAt",
            table: "SerialUnits",
            type: "TEXT",
            nullable: true);

        // This column and ReplacesSerialUnitId link one SerialUnits row to another in each
        // direction. Neither has an index or a foreign key, so the database does not keep the two
        // links in agreement; code that sets one side must set the other if they are to match.
        migrationBuilder.AddColumn<Guid>(
            name: "ReplacedBySerialUnitId",
            table: "SerialUnits",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "ReplacesSerialUnitId",
            table: "SerialUnits",
            type: "TEXT",
            nullable: true);

        // Indexed below so that serial units can be found by their sale document. Like
        // PurchaseDocumentId, it has no foreign key.
        migrationBuilder.AddColumn<Guid>(
            name: "SaleDocumentId",
            table: "SerialUnits",
            type: "TEXT",
            nullable: true);

        // Indexed below. This migration creates no index on CustomerAccountId, the column added
        // above.
        migrationBuilder.AddColumn<Guid>(
            name: "SupplierAccountId",
            table: "SerialUnits",
            type: "TEXT",
            nullable: true);

        // Brand and Model are optional text columns on existing products, so existing products
        // start with NULL in both.
        migrationBuilder.AddColumn<string>(
            name: "Brand",
            table: "Products",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Model",
            table: "Products",
            type: "TEXT",
            nullable: true);

        // Indexed below, together with FinanceEntryId, so that account transactions can be looked
        // up from either a trade document or a finance entry.
        migrationBuilder.AddColumn<Guid>(
            name: "DocumentId",
            table: "AccountTransactions",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "DueDate",
            table: "AccountTransactions",
            type: "TEXT",
            nullable: true);

        // This column is a plain Guid. The database does not stop it from pointing at a
        // FinanceEntries row that has been deleted.
        migrationBuilder.AddColumn<Guid>(
            name: "FinanceEntryId",
            table: "AccountTransactions",
            type: "TEXT",
            nullable: true);

        // Optional text. Existing accounts keep NULL until the column is written.
        migrationBuilder.AddColumn<string>(
            name: "ContactPerson",
            table: "Accounts",
            type: "TEXT",
            nullable: true);

        // This is the parent table of BankTransactions, so it has to exist before the foreign key
        // created at 276 can reference it.
        migrationBuilder.CreateTable(
            name: "BankAccounts",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: false),
                BankName = table.Column<string>(type: "TEXT", nullable: false),
                Iban = table.Column<string>(type: "TEXT", nullable: true),
                Currency = table.Column<string>(type: "TEXT", nullable: false),
                OpeningBalance = table.Column<long>(type: "INTEGER", nullable: false),
                IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
            },
            constraints: table =>
            {
                // The only constraint on this table is the primary key on the Guid Id. This
                // migration puts no uniqueness rule on Name or Iban, and OpeningBalance is
                // required but has no default.
                table.PrimaryKey("PK_BankAccounts", x => x.Id);
            });

        // AccountId is required but has no foreign key. BankAccountId and ShiftId are nullable
        // Guids, and BankAccountId does not reference BankAccounts at the database level.
        migrationBuilder.CreateTable(
            name: "FinanceEntries",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                TerminalId = table.Column<Guid>(type: "TEXT", nullable: true),
                No = table.Column<string>(type: "TEXT", nullable: false),
                Kind = table.Column<int>(type: "INTEGER", nullable: false),
                Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                Channel = table.Column<int>(type: "INTEGER", nullable: false),
                BankAccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                ShiftId = table.Column<Guid>(type: "TEXT", nullable: true),
                Amount = table.Column<long>(type: "INTEGER", nullable: false),
                Description = table.Column<string>(type: "TEXT", nullable: true),
                UserId = table.Column<Guid>(type: "TEXT", nullable: true),
                ClientRequestId = table.Column<Guid>(type: "TEXT", nullable: true),
                ReversedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                ReverseReason = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                // Apart from the key, this migration adds no constraint or index here, so neither
                // No nor ClientRequestId is kept unique by the database. ReversedAt and
                // ReverseReason are nullable, so an entry that has not been reversed keeps NULL in
                // both.
                table.PrimaryKey("PK_FinanceEntries", x => x.Id);
            });

        // ProductName and CustomerName are required, but ProductId, SerialUnitId and
        // CustomerAccountId are nullable. A case can therefore be stored with text details only
        // and no link to a product, serial unit or account row.
        migrationBuilder.CreateTable(
            name: "ServiceCases",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                No = table.Column<string>(type: "TEXT", nullable: false),
                SerialUnitId = table.Column<Guid>(type: "TEXT", nullable: true),
                ProductId = table.Column<Guid>(type: "TEXT", nullable: true),
                ProductName = table.Column<string>(type: "TEXT", nullable: false),
                Serial = table.Column<string>(type: "TEXT", nullable: true),
                CustomerAccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                CustomerName = table.Column<string>(type: "TEXT", nullable: false),
                CustomerPhone = table.Column<string>(type: "TEXT", nullable: true),
                Fault = table.Column<string>(type: "TEXT", nullable: false),
                Condition = table.Column<string>(type: "TEXT", nullable: true),
                Accessories = table.Column<string>(type: "TEXT", nullable: true),
                UnderWarranty = table.Column<bool>(type: "INTEGER", nullable: false),
                WarrantyAtIntake = table.Column<string>(type: "TEXT", nullable: false),
                SupplierAccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                Status = table.Column<int>(type: "INTEGER", nullable: false),
                OpenedByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                ReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                ClosedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                ReplacementSerialUnitId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                // This is the parent table of ServiceCaseEvents. No index is created on
                // SerialUnitId, CustomerAccountId or SupplierAccountId.
                table.PrimaryKey("PK_ServiceCases", x => x.Id);
            });

        // This is the parent table of SupplierShipmentLines. SupplierAccountId is required, but it
        // is not a foreign key.
        migrationBuilder.CreateTable(
            name: "SupplierShipments",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                No = table.Column<string>(type: "TEXT", nullable: false),
                SupplierAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                ShippedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                Status = table.Column<int>(type: "INTEGER", nullable: false),
                Carrier = table.Column<string>(type: "TEXT", nullable: true),
                TrackingNo = table.Column<string>(type: "TEXT", nullable: true),
                SupplierResponse = table.Column<string>(type: "TEXT", nullable: true),
                UserId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SupplierShipments", x => x.Id);
            });

        // OriginalDocumentId refers back to this same table with no foreign key. Subtotal,
        // DiscountTotal, DocDiscount, VatTotal and Total are ordinary stored columns, so the
        // database does not recompute them from TradeLines.
        migrationBuilder.CreateTable(
            name: "TradeDocuments",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                TerminalId = table.Column<Guid>(type: "TEXT", nullable: true),
                Kind = table.Column<int>(type: "INTEGER", nullable: false),
                No = table.Column<string>(type: "TEXT", nullable: false),
                DocDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                ExternalNo = table.Column<string>(type: "TEXT", nullable: true),
                AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                OriginalDocumentId = table.Column<Guid>(type: "TEXT", nullable: true),
                DueDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                Warehouse = table.Column<string>(type: "TEXT", nullable: true),
                Description = table.Column<string>(type: "TEXT", nullable: true),
                PricesIncludeVat = table.Column<bool>(type: "INTEGER", nullable: false),
                Status = table.Column<int>(type: "INTEGER", nullable: false),
                Subtotal = table.Column<long>(type: "INTEGER", nullable: false),
                DiscountTotal = table.Column<long>(type: "INTEGER", nullable: false),
                DocDiscount = table.Column<long>(type: "INTEGER", nullable: false),
                VatTotal = table.Column<long>(type: "INTEGER", nullable: false),
                Total = table.Column<long>(type: "INTEGER", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                ApprovedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                ApprovedByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                CancelledAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                CancelledByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                CancelReason = table.Column<string>(type: "TEXT", nullable: true),
                ClientRequestId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                // This is the parent table of TradeLines. The ApprovedAt, CancelledAt and
                // CancelReason columns are nullable, so a document that was never approved or
                // cancelled keeps NULL in them.
                table.PrimaryKey("PK_TradeDocuments", x => x.Id);
            });

        // ReversalOfId refers back to this same table, and FinanceEntryId and AccountId are plain
        // Guids. Of all these links, only BankAccountId gets a foreign key.
        migrationBuilder.CreateTable(
            name: "BankTransactions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                BankAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                Amount = table.Column<long>(type: "INTEGER", nullable: false),
                Type = table.Column<int>(type: "INTEGER", nullable: false),
                AccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                FinanceEntryId = table.Column<Guid>(type: "TEXT", nullable: true),
                ReversalOfId = table.Column<Guid>(type: "TEXT", nullable: true),
                Description = table.Column<string>(type: "TEXT", nullable: true),
                UserId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BankTransactions", x => x.Id);
                // With Cascade, deleting a BankAccounts row also deletes every BankTransactions
                // row whose BankAccountId matches it.
                table.ForeignKey(
                    name: "FK_BankTransactions_BankAccounts_BankAccountId",
                    column: x => x.BankAccountId,
                    principalTable: "BankAccounts",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // EntryId is the only link that the database enforces. DocumentId is required but has no
        // foreign key and no index.
        migrationBuilder.CreateTable(
            name: "FinanceAllocations",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                EntryId = table.Column<Guid>(type: "TEXT", nullable: false),
                DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                Amount = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_FinanceAllocations", x => x.Id);
                // With Cascade, deleting a finance entry removes all of its allocations in the
                // same statement.
                table.ForeignKey(
                    name: "FK_FinanceAllocations_FinanceEntries_EntryId",
                    column: x => x.EntryId,
                    principalTable: "FinanceEntries",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Each row records one Status together with a time stamp in At. The foreign key below ties
        // the rows to their case.
        migrationBuilder.CreateTable(
            name: "ServiceCaseEvents",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CaseId = table.Column<Guid>(type: "TEXT", nullable: false),
                Status = table.Column<int>(type: "INTEGER", nullable: false),
                At = table.Column<DateTime>(type: "TEXT", nullable: false),
                UserId = table.Column<Guid>(type: "TEXT", nullable: true),
                Note = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ServiceCaseEvents", x => x.Id);
                // With Cascade, deleting a service case removes its event history as well.
                table.ForeignKey(
                    name: "FK_ServiceCaseEvents_ServiceCases_CaseId",
                    column: x => x.CaseId,
                    principalTable: "ServiceCases",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // ShipmentId is enforced, but ServiceCaseId is not, and it has no index either. ReturnedAt
        // and Result stay NULL until a line is returned.
        migrationBuilder.CreateTable(
            name: "SupplierShipmentLines",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                ShipmentId = table.Column<Guid>(type: "TEXT", nullable: false),
                ServiceCaseId = table.Column<Guid>(type: "TEXT", nullable: false),
                ReturnedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                Result = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SupplierShipmentLines", x => x.Id);
                // With Cascade, deleting a shipment removes all of its lines.
                table.ForeignKey(
                    name: "FK_SupplierShipmentLines_SupplierShipments_ShipmentId",
                    column: x => x.ShipmentId,
                    principalTable: "SupplierShipments",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Nothing here constrains LineNo, so two lines of the same document can share a number as
        // far as the database is concerned. ProductId is required but is not a foreign key.
        migrationBuilder.CreateTable(
            name: "TradeLines",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                LineNo = table.Column<int>(type: "INTEGER", nullable: false),
                ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                ProductName = table.Column<string>(type: "TEXT", nullable: false),
                Barcode = table.Column<string>(type: "TEXT", nullable: true),
                Unit = table.Column<int>(type: "INTEGER", nullable: false),
                Quantity = table.Column<long>(type: "INTEGER", nullable: false),
                DeliveredQuantity = table.Column<long>(type: "INTEGER", nullable: false),
                UnitPrice = table.Column<long>(type: "INTEGER", nullable: false),
                DiscountRate = table.Column<long>(type: "INTEGER", nullable: false),
                DiscountAmount = table.Column<long>(type: "INTEGER", nullable: false),
                VatRate = table.Column<long>(type: "INTEGER", nullable: false),
                NetAmount = table.Column<long>(type: "INTEGER", nullable: false),
                VatAmount = table.Column<long>(type: "INTEGER", nullable: false),
                LineTotal = table.Column<long>(type: "INTEGER", nullable: false),
                OriginalLineId = table.Column<Guid>(type: "TEXT", nullable: true),
                PendingSerials = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TradeLines", x => x.Id);
                // With Cascade, deleting a trade document deletes its lines.
                table.ForeignKey(
                    name: "FK_TradeLines_TradeDocuments_DocumentId",
                    column: x => x.DocumentId,
                    principalTable: "TradeDocuments",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // None of the indexes in this migration is marked unique, so they speed up lookups without
        // rejecting duplicate values.
        migrationBuilder.CreateIndex(
            name: "IX_StockMovements_DocumentId",
            table: "StockMovements",
            column: "DocumentId");

        migrationBuilder.CreateIndex(
            name: "IX_StockMovements_SerialUnitId",
            table: "StockMovements",
            column: "SerialUnitId");

        migrationBuilder.CreateIndex(
            name: "IX_SerialUnits_PurchaseDocumentId",
            table: "SerialUnits",
            column: "PurchaseDocumentId");

        migrationBuilder.CreateIndex(
            name: "IX_SerialUnits_SaleDocumentId",
            table: "SerialUnits",
            column: "SaleDocumentId");

        migrationBuilder.CreateIndex(
            name: "IX_SerialUnits_SupplierAccountId",
            table: "SerialUnits",
            column: "SupplierAccountId");

        migrationBuilder.CreateIndex(
            name: "IX_AccountTransactions_DocumentId",
            table: "AccountTransactions",
            column: "DocumentId");

        migrationBuilder.CreateIndex(
            name: "IX_AccountTransactions_FinanceEntryId",
            table: "AccountTransactions",
            column: "FinanceEntryId");

        // This is the first of five indexes on the foreign key columns of the new child tables.
        // Each one lets the database find a parent's children, as a cascade delete has to, without
        // scanning the whole table.
        migrationBuilder.CreateIndex(
            name: "IX_BankTransactions_BankAccountId",
            table: "BankTransactions",
            column: "BankAccountId");

        migrationBuilder.CreateIndex(
            name: "IX_FinanceAllocations_EntryId",
            table: "FinanceAllocations",
            column: "EntryId");

        migrationBuilder.CreateIndex(
            name: "IX_ServiceCaseEvents_CaseId",
            table: "ServiceCaseEvents",
            column: "CaseId");

        migrationBuilder.CreateIndex(
            name: "IX_SupplierShipmentLines_ShipmentId",
            table: "SupplierShipmentLines",
            column: "ShipmentId");

        migrationBuilder.CreateIndex(
            name: "IX_TradeLines_DocumentId",
            table: "TradeLines",
            column: "DocumentId");
    }

    /// <summary>
    /// Reverses Up in full: it removes the 10 tables, the 7 indexes placed on pre-existing tables
    /// and the 20 added columns. Any data held in them is lost.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The child tables are dropped first, because each holds a foreign key to one of the
        // parent tables dropped from 449 on.
        migrationBuilder.DropTable("BankTransactions");
        migrationBuilder.DropTable("FinanceAllocations");
        migrationBuilder.DropTable("ServiceCaseEvents");
        migrationBuilder.DropTable("SupplierShipmentLines");
        migrationBuilder.DropTable("TradeLines");
        // At this point no remaining table references these five tables, so they can be dropped in
        // any order.
        migrationBuilder.DropTable("BankAccounts");
        migrationBuilder.DropTable("FinanceEntries");
        migrationBuilder.DropTable("ServiceCases");
        migrationBuilder.DropTable("SupplierShipments");
        migrationBuilder.DropTable("TradeDocuments");
        // Only the indexes on tables that survive Down are dropped by hand; the indexes on the new
        // tables went away with their tables. These drops come before the column drops because an
        // index must be removed before the column it covers.
        migrationBuilder.DropIndex("IX_StockMovements_DocumentId","StockMovements");
        migrationBuilder.DropIndex("IX_StockMovements_SerialUnitId","StockMovements");
        migrationBuilder.DropIndex("IX_SerialUnits_PurchaseDocumentId","SerialUnits");
        migrationBuilder.DropIndex("IX_SerialUnits_SaleDocumentId","SerialUnits");
        migrationBuilder.DropIndex("IX_SerialUnits_SupplierAccountId","SerialUnits");
        migrationBuilder.DropIndex("IX_AccountTransactions_DocumentId","AccountTransactions");
        migrationBuilder.DropIndex("IX_AccountTransactions_FinanceEntryId","AccountTransactions");
        // The columns are removed from StockMovements, SerialUnits, Products, AccountTransactions
        // and Accounts in the same table order in which Up added them.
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
        // The Products columns have no index, so nothing had to be dropped for them before this
        // point.
        migrationBuilder.DropColumn("Brand","Products");
        migrationBuilder.DropColumn("Model","Products");
        // The indexes on DocumentId and FinanceEntryId were already dropped at 459 and 460, which
        // is what lets these two columns be removed here.
        migrationBuilder.DropColumn("DocumentId","AccountTransactions");
        migrationBuilder.DropColumn("DueDate","AccountTransactions");
        migrationBuilder.DropColumn("FinanceEntryId","AccountTransactions");
        // This is the last step of Down. It reverses the first change Up makes to the Accounts
        // table.
        migrationBuilder.DropColumn("ContactPerson","Accounts");
    }
}
