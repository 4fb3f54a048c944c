/*
 * Holds process-wide settings shared by the other helpers: log folder paths rooted on the system
 * drive, the numeric types used by queue statistics, characters barred from nicknames, and a lock
 * that serializes event log reads. It also infers a release channel and version tag from the
 * console window title, caching the channel once a title has been read. Static initializers run in
 * declaration order, so each path builds on the fields above it.
 */
namespace GeneralServices;

public static class SystemHelper
{
    private static readonly List<char> extraIllegalNicknameCharacters = ['-'];
    /// <summary>
    /// Spreads the platform's invalid file name characters and the hyphen;
    /// extraIllegalNicknameCharacters must stay declared above, or it is still null when this runs.
    /// </summary>
    public static readonly List<char> IllegalNicknameCharacters =
        [..Path.GetInvalidFileNameChars(), ..extraIllegalNicknameCharacters];
    public const string LOG_ROOT_FOLDER_NAME = "SystemLogs";
    public const string EVENT_VIEWER_LOG_ROOT_FOLDER_NAME = "EventViewerLogs";
    public const string CRASH_LOG_ROOT_FOLDER_NAME = "CrashLogs";
    public const string APPLICATION_ROOT_FOLDER_NAME = "EvleLio";

    /// <summary>
    /// Takes the root of the system folder, e.g. "C:\" when the system folder is on drive C. The
    /// derived paths below are computed once, so reassigning this later does not move them.
    /// </summary>
    public static string APPLICATION_ROOT_DRIVE = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
    public static readonly string APPLICATION_ROOT_PATH = Path.Combine(
        APPLICATION_ROOT_DRIVE,
        APPLICATION_ROOT_FOLDER_NAME);

    public static readonly string SYSTEM_LOG_PATH =
        Path.Combine(APPLICATION_ROOT_PATH, LOG_ROOT_FOLDER_NAME);

    public static readonly string EVENT_VIEWER_LOG_PATH =
        Path.Combine(SYSTEM_LOG_PATH, EVENT_VIEWER_LOG_ROOT_FOLDER_NAME);

    public static readonly string CRASH_LOG_PATH =
        Path.Combine(SYSTEM_LOG_PATH, CRASH_LOG_ROOT_FOLDER_NAME);

    /// <summary>
    /// FixedSizeConcurrentQueue's Average and StdDev return 0 for any element type not in this set.
    /// </summary>
    public static readonly HashSet<Type> NumericTypes =
    [
        typeof(decimal),
        typeof(byte),
        typeof(sbyte),
        typeof(short),
        typeof(ushort),
        typeof(int),
        typeof(uint),
        typeof(long),
        typeof(ulong),
        typeof(float),
        typeof(double)
    ];

    /// <summary>
    /// Null means no title has been read yet.
    /// </summary>
    private static string runningRelease = null;


    /// <summary>
    /// Parses the release type from the window title. Should be called after the system is initialized
    /// </summary>
    public static string GetReleaseFromConsoleTitle()
    {
        if (runningRelease != null) return runningRelease;
        
        string windowTitle;
        try
        {
            windowTitle = Console.Title;
        }
        catch (IOException)
        {
            // Failures are not cached, so the next call reads the title again.
            return  "dev-Debug";
        }
        catch (Exception e)
        {
            return "dev-Debug";
        }
        
        // Checks are case-sensitive and run in order, so a title containing both "Candidate" and
        // "Beta" yields "ReleaseCandidate".
        if (windowTitle.Contains("Candidate"))
            runningRelease = "ReleaseCandidate";
        else if (windowTitle.Contains("Beta"))
            runningRelease = "Beta";
        else if (windowTitle.Contains("QA"))
            runningRelease = "QA";
        else if (!windowTitle.Contains("WindowsApps"))
            runningRelease = "dev-Release";
        else
            runningRelease = "Release";
        
        return runningRelease;
    }

    /// <summary>
    /// Parses the version from the window title. Should be called after the system is initialized
    /// </summary>
    /// <returns>
    /// Version string if available, empty string if not available
    /// </returns>
    public static string GetVersionFromConsoleTitle()
    {
        string windowTitle;
        try
        {
            windowTitle = Console.Title;
        }
        catch (IOException)
        {
            return "dev-Debug";
        }
        catch (Exception e)
        {
            return "";
        }
        
        // Unlike the release check, this ignores case, so "beta" gives "Beta" here.
        if (windowTitle.Contains("Candidate", StringComparison.InvariantCultureIgnoreCase))
            return "RC";

        if (windowTitle.Contains("Beta", StringComparison.InvariantCultureIgnoreCase))
            return "Beta";

        return "";
    }

    /// <summary>
    /// Gets the path of the legacy log folder
    /// Depricated
    /// </summary>
    public static string VerifyLogFolder()
    {
        // Only builds the path; no folder is created.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autobench", "Logs");
    }

    /// <summary>
    /// Prevents concurrent polling of the event log within this process
    /// </summary>
    public static object GetEventLogAccessLock() => EventLogAccessLock;

    private static readonly object EventLogAccessLock = new();
}
