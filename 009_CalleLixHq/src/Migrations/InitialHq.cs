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
            // SQLite stores the Guid and DateTime columns as TEXT and bool as INTEGER.
            migrationBuilder.CreateTable(
                name: "LicenseClaimTokens",
                columns: table => new
                {
                    ClaimTokenId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClaimTokenHash = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    LicenseKey = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    ActivationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PublicKeyThumbprintSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    BoundCallerIdentity = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    ClaimScope = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    IssuedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ExpiresAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsConsumed = table.Column<bool>(type: "INTEGER", nullable: false),
                    ConsumedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicenseClaimTokens", x => x.ClaimTokenId);
                });

            // Created after LicenseClaimTokens, which the foreign key below needs to exist.
            migrationBuilder.CreateTable(
                name: "LicenseActivations",
                columns: table => new
                {
                    ActivationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClaimTokenId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    PublicKeyThumbprintSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    TerminalIdentity = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    StoreScope = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    LicenseKey = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    RedemptionState = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    RevokedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RevokeReason = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                    LicenseTier = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    EntitlementsJson = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    RequestFingerprint = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ActivatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicenseActivations", x => x.ActivationId);
                    // Restrict blocks deleting a claim token while an activation still points at
                    // it, so activations must be removed first.
                    table.ForeignKey(
                        name: "FK_LicenseActivations_LicenseClaimTokens_ClaimTokenId",
                        column: x => x.ClaimTokenId,
                        principalTable: "LicenseClaimTokens",
                        principalColumn: "ClaimTokenId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Unique, so a claim token can back at most one activation row; a second insert with
            // the same ClaimTokenId fails in the database regardless of the IsConsumed flag.
            migrationBuilder.CreateIndex(
                name: "IX_LicenseActivations_ClaimTokenId",
                table: "LicenseActivations",
                column: "ClaimTokenId",
                unique: true);

            // Unique pair: a device may hold several activations only under different public-key
            // thumbprints, and repeating an exact device/key pair is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_LicenseActivations_DeviceId_PublicKeyThumbprintSha256",
                table: "LicenseActivations",
                columns: new[] { "DeviceId", "PublicKeyThumbprintSha256" },
                unique: true);

            // Not unique, so one license key can have many activations.
            migrationBuilder.CreateIndex(
                name: "IX_LicenseActivations_LicenseKey",
                table: "LicenseActivations",
                column: "LicenseKey");

            // Unique, so lookups by token hash return at most one row and two tokens with the same
            // hash cannot coexist.
            migrationBuilder.CreateIndex(
                name: "IX_LicenseClaimTokens_ClaimTokenHash",
                table: "LicenseClaimTokens",
                column: "ClaimTokenHash",
                unique: true);

            // Column order matters: this serves filters on LicenseKey alone or LicenseKey plus an
            // expiry range, not expiry alone.
            migrationBuilder.CreateIndex(
                name: "IX_LicenseClaimTokens_LicenseKey_ExpiresAtUtc",
                table: "LicenseClaimTokens",
                columns: new[] { "LicenseKey", "ExpiresAtUtc" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before LicenseClaimTokens because its foreign key references that table.
            migrationBuilder.DropTable(
                name: "LicenseActivations");

            migrationBuilder.DropTable(
                name: "LicenseClaimTokens");
        }
    }
}
