using System.Diagnostics;
using GeneralServices;

namespace CalsaLin;

public static partial class HALib
{
    /// <summary>
    /// Opens the address in the system's default browser; false (and logged) when there is no
    /// address or it could not be opened.
    /// </summary>
    public static bool LaunchHyperlink(Uri uri)
    {
        if (uri == null)
            return false;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogger.Error($"Could not open {uri}", ex);
            return false;
        }
    }
}
