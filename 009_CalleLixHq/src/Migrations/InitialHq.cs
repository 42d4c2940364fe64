/*
 * Creates the initial SQLite schema for the HqDbContext model through Entity Framework Core
 * migrations: Up builds eleven tables and then their indexes, and Down drops the same eleven
 * tables. Audit, Payments and Rejected use auto-incrementing integer keys, while Branches,
 * EnrollCodes, Transfers and Users use Guid keys. The branch-scoped tables Products, Refunds,
 * SaleLines and Sales key each row by the pair (BranchId, Id). No foreign keys are declared, so
 * columns such as SaleId, ProductId, UsedByBranchId or FromBranchId are plain values that the
 * database never checks against other tables. Guids and DateTimes are stored as TEXT, booleans and
 * amounts as INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814

namespace CalleLix.Hq.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(HqDbContext))]
    [Migration("20261112170044_InitialHq")]
    public partial class InitialHq : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Sqlite:Autoincrement annotation makes Id an INTEGER PRIMARY KEY AUTOINCREMENT,
            // so SQLite hands out rising ids and does not reuse the id of a deleted row. Every
            // column is NOT NULL, so an entry with nothing to say in Detail must carry an empty
            // string rather than null.
            migrationBuilder.CreateTable(
                name: "Audit",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    At = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Actor = table.Column<string>(type: "TEXT", nullable: false),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    Detail = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key on Id is the only constraint; no index on At or Actor is created, so
                    // filtering or sorting by them has no index to use.
                    table.PrimaryKey("PK_Audit", x => x.Id);
                });

            // One row per branch, keyed by a Guid stored as TEXT. LastSyncAt, LastSaleAt,
            // AppVersion and MachineName may stay null on a new row. LastSeq and PendingAtLastPush
            // are NOT NULL with no default, so every insert must supply them; EF sends the CLR
            // default 0 when the entity leaves them unset.
            migrationBuilder.CreateTable(
                name: "Branches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    KeyHash = table.Column<string>(type: "TEXT", nullable: false),
                    EnrolledAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSyncAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastSeq = table.Column<long>(type: "INTEGER", nullable: false),
                    PendingAtLastPush = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSaleAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AppVersion = table.Column<string>(type: "TEXT", nullable: true),
                    MachineName = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Branches", x => x.Id);
                });

            // Stores a CodeHash column rather than a plain code, along with the branch code and
            // name it is for and an expiry. UsedAt and UsedByBranchId are both nullable.
            // UsedByBranchId is not a foreign key, so the database accepts a Guid that matches no
            // Branches row.
            migrationBuilder.CreateTable(
                name: "EnrollCodes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CodeHash = table.Column<string>(type: "TEXT", nullable: false),
                    BranchCode = table.Column<string>(type: "TEXT", nullable: false),
                    BranchName = table.Column<string>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UsedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UsedByBranchId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EnrollCodes", x => x.Id);
                });

            // Id auto-increments, and the later (BranchId, SaleId) index is not unique, so any
            // number of payment rows can point at the same sale. Amount and Method are integers,
            // and no check constraint limits their range.
            migrationBuilder.CreateTable(
                name: "Payments",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Method = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Payments", x => x.Id);
                });

            // Prices and stock counts are 64-bit integers, and Barcode and StockCode are nullable.
            // Seq is a NOT NULL long with no index of its own in this schema.
            migrationBuilder.CreateTable(
                name: "Products",
                columns: table => new
                {
                    BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Barcode = table.Column<string>(type: "TEXT", nullable: true),
                    StockCode = table.Column<string>(type: "TEXT", nullable: true),
                    SalePrice = table.Column<long>(type: "INTEGER", nullable: false),
                    PurchasePrice = table.Column<long>(type: "INTEGER", nullable: false),
                    Stock = table.Column<long>(type: "INTEGER", nullable: false),
                    CriticalStock = table.Column<long>(type: "INTEGER", nullable: false),
                    Unit = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Seq = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Composite key with BranchId first: for branches A and B, rows (A, P) and (B,
                    // P) can coexist, but inserting a second (A, P) fails with a primary-key
                    // violation. Because BranchId leads, lookups by BranchId alone can use the
                    // key's index.
                    table.PrimaryKey("PK_Products", x => new { x.BranchId, x.Id });
                });

            // Keyed by (BranchId, Id) like the other branch tables. SaleId links a refund to a
            // sale only by value, so nothing stops a refund row for a SaleId that has no Sales
            // row.
            migrationBuilder.CreateTable(
                name: "Refunds",
                columns: table => new
                {
                    BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RefundSeq = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Method = table.Column<int>(type: "INTEGER", nullable: false),
                    Total = table.Column<long>(type: "INTEGER", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Refunds", x => new { x.BranchId, x.Id });
                });

            // Stores, per branch and Seq, an Error text and a Payload text together with Kind and
            // EntityId; its own Id auto-increments independently of Seq.
            migrationBuilder.CreateTable(
                name: "Rejected",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Seq = table.Column<long>(type: "INTEGER", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    EntityId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Error = table.Column<string>(type: "TEXT", nullable: false),
                    Payload = table.Column<string>(type: "TEXT", nullable: false),
                    At = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Rejected", x => x.Id);
                });

            // Line items keyed by (BranchId, Id) and tied to Sales through (BranchId, SaleId) by
            // value only. ProductName is held on the line as its own NOT NULL column. UnitCost is
            // the only nullable amount column here, so a line can exist without a cost.
            migrationBuilder.CreateTable(
                name: "SaleLines",
                columns: table => new
                {
                    BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductName = table.Column<string>(type: "TEXT", nullable: false),
                    Quantity = table.Column<long>(type: "INTEGER", nullable: false),
                    UnitPrice = table.Column<long>(type: "INTEGER", nullable: false),
                    Discount = table.Column<long>(type: "INTEGER", nullable: false),
                    Total = table.Column<long>(type: "INTEGER", nullable: false),
                    UnitCost = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SaleLines", x => new { x.BranchId, x.Id });
                });

            // Per-branch sales keyed by (BranchId, Id). ReceiptSeq and Seq are separate NOT NULL
            // counters, and the schema makes neither unique. TerminalId and CancelledAt may be
            // null. The totals, RefundedTotal included, are 64-bit integers with no constraint
            // tying them to SaleLines or Refunds.
            migrationBuilder.CreateTable(
                name: "Sales",
                columns: table => new
                {
                    BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ReceiptSeq = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Subtotal = table.Column<long>(type: "INTEGER", nullable: false),
                    DiscountTotal = table.Column<long>(type: "INTEGER", nullable: false),
                    VatTotal = table.Column<long>(type: "INTEGER", nullable: false),
                    Total = table.Column<long>(type: "INTEGER", nullable: false),
                    RefundedTotal = table.Column<long>(type: "INTEGER", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CancelledAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Seq = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sales", x => new { x.BranchId, x.Id });
                });

            // A transfer names two branches by Guid and keeps its contents in a single Payload
            // text column. Status is an integer, and both timestamps are NOT NULL, so UpdatedAt
            // must be set on insert as well as on change.
            migrationBuilder.CreateTable(
                name: "Transfers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FromBranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ToBranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Payload = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Transfers", x => x.Id);
                });

            // BranchAccess is a NOT NULL text column, FailedLogins an int and LockedUntil a
            // nullable timestamp. The only uniqueness rule, on Username, comes from an index
            // further down rather than from the key.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: false),
                    BranchAccess = table.Column<string>(type: "TEXT", nullable: false),
                    IsAdmin = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    FailedLogins = table.Column<int>(type: "INTEGER", nullable: false),
                    LockedUntil = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // The indexes are created after every CreateTable because an index needs its table to
            // exist. This one is unique, so a second branch with an existing Code is rejected.
            // SQLite's default BINARY collation applies, so codes that differ only in letter case
            // count as distinct.
            migrationBuilder.CreateIndex(
                name: "IX_Branches_Code",
                table: "Branches",
                column: "Code",
                unique: true);

            // Non-unique: the database does not stop two branches from sharing a KeyHash, and the
            // index only speeds lookups by that column.
            migrationBuilder.CreateIndex(
                name: "IX_Branches_KeyHash",
                table: "Branches",
                column: "KeyHash");

            // Unique, so inserting a second EnrollCodes row with a CodeHash already present fails
            // with a constraint error.
            migrationBuilder.CreateIndex(
                name: "IX_EnrollCodes_CodeHash",
                table: "EnrollCodes",
                column: "CodeHash",
                unique: true);

            // Lets all payments of one sale be found by (BranchId, SaleId) without scanning the
            // table; being non-unique, it allows split payments.
            migrationBuilder.CreateIndex(
                name: "IX_Payments_BranchId_SaleId",
                table: "Payments",
                columns: new[] { "BranchId", "SaleId" });

            // Barcode is nullable and this index is neither unique nor scoped by BranchId. Many
            // products may share a barcode or have none, and a lookup by barcode alone returns
            // matches from every branch.
            migrationBuilder.CreateIndex(
                name: "IX_Products_Barcode",
                table: "Products",
                column: "Barcode");

            // Column order matters: with BranchId first, a query for one branch over a CreatedAt
            // range can use this index, but a query on CreatedAt alone across all branches gets
            // little from it.
            migrationBuilder.CreateIndex(
                name: "IX_Refunds_BranchId_CreatedAt",
                table: "Refunds",
                columns: new[] { "BranchId", "CreatedAt" });

            // Unique over (BranchId, Seq): a second row for branch A with Seq 5 fails, while
            // branch B may also hold Seq 5. Code that writes here must avoid or handle that
            // failure when the same Seq arrives again.
            migrationBuilder.CreateIndex(
                name: "IX_Rejected_BranchId_Seq",
                table: "Rejected",
                columns: new[] { "BranchId", "Seq" },
                unique: true);

            // Lets the lines of one sale be fetched by (BranchId, SaleId) without scanning every
            // line in the table.
            migrationBuilder.CreateIndex(
                name: "IX_SaleLines_BranchId_SaleId",
                table: "SaleLines",
                columns: new[] { "BranchId", "SaleId" });

            // Same shape as the Refunds index: one branch's sales over a CreatedAt range can be
            // read in index order.
            migrationBuilder.CreateIndex(
                name: "IX_Sales_BranchId_CreatedAt",
                table: "Sales",
                columns: new[] { "BranchId", "CreatedAt" });

            // FromBranchId and ToBranchId get separate indexes, so transfers can be looked up from
            // either side without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_Transfers_FromBranchId",
                table: "Transfers",
                column: "FromBranchId");

            migrationBuilder.CreateIndex(
                name: "IX_Transfers_ToBranchId",
                table: "Transfers",
                column: "ToBranchId");

            // Supports finding transfers by last change, for example every row with UpdatedAt
            // after a given moment.
            migrationBuilder.CreateIndex(
                name: "IX_Transfers_UpdatedAt",
                table: "Transfers",
                column: "UpdatedAt");

            // Unique under the BINARY collation, so an existing Username cannot be inserted again,
            // but names differing only in case are treated as different users.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Username",
                table: "Users",
                column: "Username",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes all eleven tables and every row in them. With no foreign keys between the
            // tables, the drop order does not matter. SQLite drops each table's indexes together
            // with the table, so Down needs no DropIndex calls.
            migrationBuilder.DropTable(
                name: "Audit");

            migrationBuilder.DropTable(
                name: "Branches");

            migrationBuilder.DropTable(
                name: "EnrollCodes");

            migrationBuilder.DropTable(
                name: "Payments");

            migrationBuilder.DropTable(
                name: "Products");

            migrationBuilder.DropTable(
                name: "Refunds");

            migrationBuilder.DropTable(
                name: "Rejected");

            migrationBuilder.DropTable(
                name: "SaleLines");

            migrationBuilder.DropTable(
                name: "Sales");

            migrationBuilder.DropTable(
                name: "Transfers");

            migrationBuilder.DropTable(
                name: "Users");
        }
    }
}
