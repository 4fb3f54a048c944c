using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Autobench;

/// <summary>
/// The console window beside Autobench's windows, where the loggers print their lines.
/// </summary>
public static class CustomConsole
{
    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    /// <summary>
    /// Needed with SetConsoleMode for the quick-edit flag to be taken.
    /// </summary>
    private const uint ENABLE_EXTENDED_FLAGS = 0x0080;

    public static bool ConsoleThingsSet { get; private set; }

    /// <summary>
    /// Opens the console (the program has none of its own), turns quick edit off so that a click in
    /// it does not pause every thread that writes to it, removes its close item (closing it would
    /// end the process without the main window's shutdown) and prints through PrefixedWriter,
    /// which stamps each line and turns the loggers' SEVCOL codes into colours.
    /// </summary>
    public static void SetConsoleThings()
    {
        try
        {
            if (NativeMethods.GetConsoleWindow() == IntPtr.Zero && AllocConsole())
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            IntPtr window = NativeMethods.GetConsoleWindow();
            if (window == IntPtr.Zero)
                return;

            IntPtr input = NativeMethods.GetStdHandle(NativeMethods.STD_INPUT_HANDLE);
            if (NativeMethods.GetConsoleMode(input, out uint mode))
                NativeMethods.SetConsoleMode(input, (mode & ~NativeMethods.ENABLE_QUICK_EDIT) | ENABLE_EXTENDED_FLAGS);
            NativeMethods.DeleteMenu(NativeMethods.GetSystemMenu(window, false), NativeMethods.SC_CLOSE, NativeMethods.MF_BYCOMMAND);

            Console.SetOut(new PrefixedWriter());
            ConsoleThingsSet = true;
        }
        catch (Exception e)
        {
            GeneralServices.ErrorLogger.Warning("Setting up the console failed", e, "SYSTEM");
        }
    }

    public static void HideConsole()
    {
        NativeMethods.ShowWindow(NativeMethods.GetConsoleWindow(), NativeMethods.SW_HIDE);
    }
}
