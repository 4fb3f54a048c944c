#pragma warning disable 219, 612, 618
#nullable disable

namespace Api.HotChocolate.Portal.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::PortalWebServer.Api.Data.interfaceContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20250109213552_DbQueryStatsHashIndexLastQueryTime")]
    partial class DbQueryStatsHashIndexLastQueryTime
    {
    }
}
