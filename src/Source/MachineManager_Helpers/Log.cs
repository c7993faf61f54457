/*
 * Writes log lines to the console, either as given or formatted with arguments.
 */
using System;

namespace MachineManager.Helpers
{
    public static class Log
    {
        public static void WriteLine(string line)
        {
            Console.WriteLine(line);
        }

        public static void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }
}
