using System.Diagnostics;
using GeneralServices;

namespace CalsaLin;

/// <summary>
/// Helpers the program's windows call.
/// </summary>
public static partial class HALib
{
    /// <summary>
    /// Opens a folder or file in Windows Explorer (a file opens in its default program). False
    /// when the address does not exist or Explorer could not be started.
    /// </summary>
    public static bool LaunchExplorerAddress(string address)
    {
        if (!Directory.Exists(address) && !File.Exists(address))
        {
            ErrorLogger.Warning($"Cannot open {address}: it does not exist", null, LogCategories.SYSTEM);
            return false;
        }
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Path.GetFullPath(address)}\"") { UseShellExecute = true });
            return true;
        }
        catch (Exception e)
        {
            ErrorLogger.Error($"Opening {address} in Explorer failed", e, LogCategories.SYSTEM);
            return false;
        }
    }
}
