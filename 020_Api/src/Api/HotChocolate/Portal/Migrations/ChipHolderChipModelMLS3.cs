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
    }
}
