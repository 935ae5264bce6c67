/*
 * Validates the argument count, then prepares and runs a task using the source, destination and
 * task file paths.
 */
using System;

namespace cmarcedit
{
    class Program
    {
        internal static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: cmarcedit SOURCE DEST TASKFILE");
                return;
            }
            TaskClass.PrepTask();
            TaskClass.RunTask(args[0], args[1], args[2]);
        }
    }
}
