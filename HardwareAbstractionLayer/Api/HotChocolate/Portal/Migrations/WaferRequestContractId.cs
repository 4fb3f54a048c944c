/*
 * Links wafer requests to contracts with an EF Core migration: Up adds a nullable ContractId
 * column to WaferRequests, indexes it and makes it a foreign key to Contract.Id. Down undoes these
 * steps in reverse order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PortalWebServer.Api.Data;

#nullable disable

namespace Api.HotChocolate.Portal.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(interfaceContext))]
    [Migration("20250207172327_WaferRequestContractId")]
    public partial class WaferRequestContractId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing wafer request rows stay valid with ContractId set to null and
            // need no backfill.
            migrationBuilder.AddColumn<int>(
                name: "ContractId",
                table: "WaferRequests",
                type: "int",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_WaferRequests_ContractId",
                table: "WaferRequests",
                column: "ContractId");

            migrationBuilder.AddForeignKey(
                name: "FK_WaferRequests_Contract_ContractId",
                table: "WaferRequests",
                column: "ContractId",
                principalTable: "Contract",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint goes first because it depends on the column dropped below.
            migrationBuilder.DropForeignKey(
                name: "FK_WaferRequests_Contract_ContractId",
                table: "WaferRequests");

            migrationBuilder.DropIndex(
                name: "IX_WaferRequests_ContractId",
                table: "WaferRequests");

            // Any contract links stored on wafer requests are lost when rolling back.
            migrationBuilder.DropColumn(
                name: "ContractId",
                table: "WaferRequests");
        }
    }
}
