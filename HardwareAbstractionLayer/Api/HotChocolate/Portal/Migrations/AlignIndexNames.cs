/*
 * Registers an Entity Framework Core migration for interfaceContext whose Up step only writes a
 * console message and whose Down step is empty, so applying or reverting it changes no schema.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

#nullable disable

namespace Api.HotChocolate.Portal.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PortalWebServer.Api.Data.interfaceContext))]
    [Migration("20260128133217_AlignIndexNames")]
    public partial class AlignIndexNames : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The message is written each time the migrator applies this migration, since Up
            // issues no other operations.
            Console.WriteLine("Migrating up for: 20260128133217_AlignIndexNames.cs");
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
        }
    }
}
