/*
 * Declares Win32 console and window functions and constants for finding, showing, hiding or
 * focusing the console window, removing its close command from the system menu, and reading or
 * changing its input mode, such as clearing the quick edit flag.
 */
using System;
using System.Runtime.InteropServices;

namespace Autobench;

// disable console mode quick edit.
//https://stackoverflow.com/questions/33492186/c-sharp-console-disable-quickedit

internal static class NativeMethods
{
    #region Console Functions

    [DllImport("kernel32.dll")]
    internal static extern IntPtr GetConsoleWindow();

    [DllImport("user32.dll")]
    internal static extern bool ShowWindow(IntPtr hWnd, uint nCmdShow);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

    [DllImport("user32.dll")]
    internal static extern IntPtr DeleteMenu(IntPtr hMenu, uint uPosition, uint uFlags);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr GetStdHandle(int nStdHandle);

    [DllImport("kernel32.dll")]
    internal static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

    [DllImport("kernel32.dll")]
    internal static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);

    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(IntPtr hWnd);

    #endregion

    #region consts
    internal const uint SW_HIDE = 0;
    internal const uint SW_SHOWNORMAL = 1;
    internal const uint SW_SHOWNOACTIVATE = 4;
    internal const uint SC_CLOSE = 0xF060;
    internal const uint MF_BYCOMMAND = 0;
    /// <summary>
    /// Input-mode bit for quick edit: clear it in the mode read by GetConsoleMode, then write the
    /// mode back with SetConsoleMode.
    /// </summary>
    internal const uint ENABLE_QUICK_EDIT = (0x0040);
    internal const int STD_INPUT_HANDLE = -10;

    #endregion
}
