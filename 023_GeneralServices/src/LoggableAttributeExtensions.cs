namespace GeneralServices;

public static class LoggableAttributeExtensions
{
    /// <summary>
    /// Both methods complete at once and record nothing, so awaiting them has no effect.
    /// </summary>
    public static async Task LogAudit(this LoggableAttribute attr)
    {
        await Task.CompletedTask;
    }
    public static async Task LogError(this LoggableAttribute attr, Exception exception)
    {
        await Task.CompletedTask;
    }
}
