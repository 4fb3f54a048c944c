#nullable disable
namespace PortalWebServer.Api.Data.Entities
{
    /// <summary>
    /// One error or audit message of the program; DateTime is Unix seconds.
    /// </summary>
    public class SystemLog
    {
        public int SystemLogId { get; set; }
        public long DateTime { get; set; }
        public string Severity { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }
    }
}
