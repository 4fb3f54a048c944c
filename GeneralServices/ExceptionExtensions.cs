namespace GeneralServices
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    public static class ExceptionExtensions
    {
        /// <summary>
        /// Substrings that drop a stack line when contained in it; empty until set.
        /// </summary>
        public static List<string> StackTraceIgnore { get; set; } = [];

        /// <summary>
        /// Removes unnecessary stack trace obtained from .StackTrace property of an Exception 
        /// </summary>
        /// <param name="exp">Exception instance</param>
        /// <returns>Stack trace lines without the TargetInvocationException stack trace and pre-defined ignore list</returns>
        public static string TrimStackTrace(this Exception exp)
        {
            var st = exp.StackTrace?.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            var output = new StringBuilder();
            if (st == null)
            {
                // No stack trace gives null, not an empty string.
                return null;
            }

            foreach (var stLine in st)
            {
                var ignore = false;
                foreach (var stIgnore in StackTraceIgnore)
                {
                    if (!stLine.Contains(stIgnore))
                        continue;
                    ignore = true;
                    break;
                }

                // Lines starting with "---" are the separators between inner and outer traces and
                // are dropped.
                if (ignore == false && !stLine.TrimStart().StartsWith("---"))
                {
                    output.AppendLine(stLine.Trim());
                }
            }

            return output.ToString();
        }
    }
}
