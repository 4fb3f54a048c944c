namespace GeneralServices;

public static class LoggableAttributeExtensions
{
    /// <summary>
    /// Records the attribute's message at its severity, under its category (USER_ACTION when it
    /// names none); a failure of the logged action is recorded as an error.
    /// </summary>
    public static async Task LogAudit(this LoggableAttribute attr)
    {
        var category = string.IsNullOrEmpty(attr.Category) ? LogCategories.USER_ACTION : attr.Category;
        if (attr.Severity <= LoggingSeverity.Warning) AuditLogger.Warning(attr.Message, category);
        else if (attr.Severity == LoggingSeverity.Notice) AuditLogger.Notice(attr.Message, category);
        else if (attr.Severity == LoggingSeverity.Information) AuditLogger.Info(attr.Message, category);
        else if (attr.Severity == LoggingSeverity.Debug) AuditLogger.Debug(attr.Message, category);
        else AuditLogger.Trace(attr.Message, category);
        await Task.CompletedTask;
    }
    public static async Task LogError(this LoggableAttribute attr, Exception exception)
    {
        ErrorLogger.Error(attr.Message, exception, string.IsNullOrEmpty(attr.Category) ? LogCategories.USER_ACTION : attr.Category);
        await Task.CompletedTask;
    }
}
