namespace GeneralServices;

/// <summary>
/// At most one per property. The parameterless constructor lets attribute usage set fields through
/// named arguments.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class LoggableAttribute : Attribute
{
    /// <summary>
    /// "Level of detail or usefulness."
    /// </summary>
    public LoggingSeverity Severity { get; set; }
    /// <summary>
    /// A message to log when property accessed
    /// </summary>
    public string Message { get; set; }
    /// <summary>
    /// Category of log for grouping
    /// </summary>
    public string Category { get; set; } = "";

    public LoggableAttribute()
    {

    }
}
