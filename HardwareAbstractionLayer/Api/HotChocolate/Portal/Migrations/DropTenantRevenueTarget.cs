#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PortalWebServer.Api.Data;
using System.Runtime.Versioning;

#nullable disable

namespace Api.HotChocolate.Portal.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(interfaceContext))]
    [Migration("20250414192940_DropTenantRevenueTarget")]
    public partial class DropTenantRevenueTarget : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every stored target is lost here, and Down cannot bring the rows back.
            migrationBuilder.DropTable(
                name: "TenantRevenueTarget");
        }

        /// <summary>
        /// Brings the table back empty: a tenant's revenue target per year.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down restores only the columns and the key. No foreign key to the tenant and no
            // identity annotation on Id are declared, so neither comes back with the table.
            migrationBuilder.CreateTable(
                name: "TenantRevenueTarget",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false),
                    TenantId = table.Column<int>(type: "int", nullable: false),
                    Year = table.Column<int>(type: "int", nullable: false),
                    RevenueTarget = table.Column<decimal>(type: "decimal(18,2)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantRevenueTarget", x => x.Id);
                });
        }
    }
}
