/*
 * Builds config and task folder paths under the application base directory and tests whether text
 * parses as a long integer.
 */
using System;
using System.IO;

namespace cmarcedit
{
    internal static class helpers
    {
        internal static string ConfigDataPath()
        {
            // The trailing separator lets callers append file or folder names directly.
            return Path.Combine(AppContext.BaseDirectory, "config") + Path.DirectorySeparatorChar;
        }

        internal static string TaskDataPath()
        {
            return ConfigDataPath() + "tasks" + Path.DirectorySeparatorChar;
        }

        internal static bool IsNumeric(string s)
        {
            long n;
            return long.TryParse(s, out n);
        }
    }
}
