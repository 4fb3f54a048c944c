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
    }
}
