using Microsoft.EntityFrameworkCore;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin
{
    /// <summary>
    /// The lookups that went to the portal server; the local database answers them.
    /// </summary>
    public static class Interbase
    {
        /// <summary>
        /// The tenant this bench belongs to, from the bench settings file.
        /// </summary>
        public static int TenantId => SettingsJsonReader.TenantId;

        /// <summary>
        /// Unix time of the refresh before the latest one: notes newer than it are new to the
        /// operator.
        /// </summary>
        public static long? PreviousCacheRefresh { get; set; }

        /// <summary>
        /// Unix time of the latest refresh from the database.
        /// </summary>
        public static long? LastCacheRefresh { get; set; }

        public static Task<PreparedSample> GetPreparedSample(long preparedSampleId, CancellationToken token) => TaskHandlingLib.Run(() =>
        {
            using var ctx = DatabaseContainer.NewContext();
            return ctx.PreparedSample.AsNoTracking().FirstOrDefault(s => s.PreparedSampleId == preparedSampleId);
        }, token);

        public static Task<Device> GetDeviceByDeviceId(int deviceId, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return DatabaseContainer.GetDeviceByDeviceId(deviceId);
        }
    }
}
