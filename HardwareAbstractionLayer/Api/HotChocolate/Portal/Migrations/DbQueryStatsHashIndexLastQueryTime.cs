using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Api.HotChocolate.Portal.Migrations
{
    /// <summary>
    /// Gives the query statistics the time each query last ran, and an index on the query hash
    /// they are looked up by.
    /// </summary>
    public partial class DbQueryStatsHashIndexLastQueryTime : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<DateTime>(
                name: "LastQueryTime",
                table: "DbQueryStats",
                type: "datetime(6)",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_DbQueryStats_Hash",
                table: "DbQueryStats",
                column: "Hash");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_DbQueryStats_Hash",
                table: "DbQueryStats");

            migrationBuilder.DropColumn(
                name: "LastQueryTime",
                table: "DbQueryStats");
        }
    }
}
