/*
 * Turns WPF data-binding trace output into audit log entries that name where the failing binding
 * was triggered. Only complete lines containing "Error:" are handled, and partial Write calls are
 * dropped. The current stack is walked past WPF and diagnostics frames, and the first remaining
 * frame is reported as the origin, with its file and line when debug symbols supply them.
 */
using GeneralServices;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Autobench
{
    public class BindingErrorTraceListener : TraceListener
    {
        public override void Write(string message) { }

        public override void WriteLine(string message)
        {
            if (string.IsNullOrEmpty(message)) return;

            if (message.Contains("Error:"))
            {
                var stackTrace = new StackTrace(true);
                var sb = new StringBuilder();

                sb.AppendLine("WPF BINDING ERROR:");
                sb.AppendLine(message);
                sb.AppendLine();

                bool frameFound = false;

                foreach (var frame in stackTrace.GetFrames())
                {
                    var method = frame.GetMethod();
                    if (method == null) continue;

                    string type = method.DeclaringType?.FullName ?? "";

                    // Skip WPF internals
                    if (type.StartsWith("System.Windows") ||
                        type.StartsWith("MS.Internal") ||
                        type.StartsWith("System.Diagnostics"))
                        continue;

                    string file = frame.GetFileName();
                    int line = frame.GetFileLineNumber();

                    sb.AppendLine($"Origin: {type}.{method.Name}");

                    if (!string.IsNullOrEmpty(file))
                    {
                        sb.AppendLine($"  File: {file}:{line}");
                        frameFound = true;
                    }

                    // Only one frame is reported: the loop stops at the first non-framework frame
                    // whether or not it has a file name, and frameFound stays false when it does
                    // not.
                    break;
                }

                if (!frameFound)
                {
                    sb.AppendLine("Origin: Unknown (WPF internals)");
                }

                AuditLogger.Debug(sb.ToString());
            }
        }
    }

}
