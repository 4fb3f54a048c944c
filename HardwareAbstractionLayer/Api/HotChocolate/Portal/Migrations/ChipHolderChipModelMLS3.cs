using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PortalWebServer.Api.Data;

#nullable disable

namespace Api.HotChocolate.Portal.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(interfaceContext))]
    [Migration("20250401193236_ChipHolderChipModelMLS3")]
    public partial class ChipHolderChipModelMLS3 : Migration
    {
        /// <summary>
        /// Adds the chip model MLS3 to the models a chip holder can carry.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Name is given, so the key column has to be filled by the database. Down deletes
            // by Name, so it removes every row named MLS3, including one added any other way.
            migrationBuilder.InsertData(
                table: "ChipHolderChipModel",
                columns: ["Name"],
                columnTypes: ["varchar(255)"],
                values: ["MLS3"]);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DeleteData(
                table: "ChipHolderChipModel",
                keyColumns: ["Name"],
                keyColumnTypes: ["varchar(255)"],
                keyValues: ["MLS3"]);
        }
    }
}
