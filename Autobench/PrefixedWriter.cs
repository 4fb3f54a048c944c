/*
 * Prefixes each console message with a dark gray HH:mm:ss time and the managed thread id, shown as
 * a green "UI" tag for thread 1, and can recolor the message text. Output goes to the console
 * writer captured at construction, under one static lock shared by every instance so prefix and
 * text from different threads don't interleave. Write and WriteLine coordinate through writeLast,
 * so a line left open by Write is ended before the next WriteLine.
 */
using CalsaLin;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Autobench;

internal class PrefixedWriter : TextWriter
{
    public override Encoding Encoding => new ASCIIEncoding();

    public PrefixedWriter()
    {
        // Captures whatever Console.Out is at this moment, so the instance must be created before
        // it is installed with Console.SetOut.
        originalOut = Console.Out;
    }

    /// <summary>
    /// True after a prefixed Write that left its line open; WriteLine checks it to start on a fresh
    /// line.
    /// </summary>
    public static bool writeLast = false;
    readonly TextWriter originalOut;
    static readonly object _MessageLock = new();

    public override void Write(char value)
    {
        lock (_MessageLock)
        {
            originalOut.Write(value);
        }
    }

    public override void Write(string message)
    {
        try
        {
            lock (_MessageLock)
            {
                // A bare newline passes through without a prefix.
                if (message == "\n")
                {
                    originalOut.Write(message);
                    return;
                }
                string nl = null;
                // A leading carriage return or newline is moved ahead of the timestamp, so
                // "\rDone" returns to the line start before the prefix is printed.
                if (message!.StartsWith('\r'))
                {
                    nl = "\r";
                    message = message[1..];
                }
                else if (message!.StartsWith('\n'))
                {
                    nl = "\n";
                    message = message[1..];
                }
                // Padded to two characters, for example thread 7 becomes "7 "; thread 1 is
                // replaced with "UI" below.
                string threadId = Environment.CurrentManagedThreadId.ToString(CultureInfo.CurrentCulture).PadRight(2);
                string now = DateTime.Now.ToString("HH:mm:ss");
                var prevCol = Console.ForegroundColor;
                Console.ForegroundColor = ConsoleColor.DarkGray;
                originalOut.Write(nl + string.Format(CultureInfo.CurrentCulture, "[{0}] ", now));
                if (Environment.CurrentManagedThreadId == 1)
                {
                    Console.ForegroundColor = ConsoleColor.Black;
                    Console.BackgroundColor = ConsoleColor.DarkGreen;
                    threadId = "UI";
                }
                originalOut.Write(string.Format(CultureInfo.CurrentCulture, "{1}", now, threadId));
                Console.BackgroundColor = ConsoleColor.Black;
                // A "SEVCOL" marker carries a two-digit ConsoleColor number at positions 6 and 7:
                // "SEVCOL12Disk full" prints "Disk full" in color 12 (Red). Without the marker,
                // the earlier color is restored.
                if (message.StartsWith("SEVCOL"))
                {
                    int col = int.Parse(message.AsSpan().Slice(6, 2), CultureInfo.CurrentCulture);
                    var newColor = (ConsoleColor)col;
                    Console.ForegroundColor = newColor;
                    message = message[8..];
                }
                else
                {
                    Console.ForegroundColor = prevCol;
                }
                // The message itself is used as the format string, so a message containing braces
                // can throw; the catch then writes it raw after whatever prefix was already
                // printed.
                originalOut.Write(string.Format(CultureInfo.CurrentCulture, message));
                Console.ForegroundColor = prevCol;
                writeLast = true;
            }
        }
        catch (Exception)
        {
            // On any failure, such as an unparsable color number, the message is written as is.
            originalOut.Write(message);
        }
    }

    public override void WriteLine(string message)
    {
        try
        {
            lock (_MessageLock)
            {
                // Ends a line left open by Write before this prefixed line starts.
                if (writeLast) { originalOut.WriteLine(); writeLast = false; }
                string threadId = Environment.CurrentManagedThreadId.ToString(CultureInfo.CurrentCulture).PadRight(2);
                string now = DateTime.Now.ToString("HH:mm:ss");
                var prevCol = Console.ForegroundColor;
                Console.ForegroundColor = ConsoleColor.DarkGray;
                originalOut.Write(string.Format(CultureInfo.CurrentCulture, "[{0}] ", now));
                if (Environment.CurrentManagedThreadId == 1)
                {
                    Console.ForegroundColor = ConsoleColor.Black;
                    Console.BackgroundColor = ConsoleColor.DarkGreen;
                    threadId = "UI";
                }
                originalOut.Write(string.Format(CultureInfo.CurrentCulture, "{1}", now, threadId));
                Console.BackgroundColor = ConsoleColor.Black;
                if (message.StartsWith("SEVCOL"))
                {
                    int col = int.Parse(message.AsSpan().Slice(6, 2), CultureInfo.CurrentCulture);
                    var newColor = (ConsoleColor)col;
                    Console.ForegroundColor = newColor;
                    message = message[8..];
                }
                else
                {
                    Console.ForegroundColor = prevCol;
                }
                originalOut.WriteLine(string.Format(CultureInfo.CurrentCulture, message));
                Console.ForegroundColor = prevCol;
                writeLast = false;
            }
        }
        catch (Exception)
        {
            originalOut.WriteLine(message);
        }
    }
}
