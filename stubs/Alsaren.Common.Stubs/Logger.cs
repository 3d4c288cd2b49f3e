// Stand-in for the maker's Alsaren.IUS.Common.Log library: writes each line to the console.
using System;

namespace Alsaren.IUS.Common.Log
{
    public static class Logger
    {
        public static void WriteLineInfo(string message)
        {
            WriteLine("INFO", message);
        }

        public static void WriteLineWarn(string message)
        {
            WriteLine("WARN", message);
        }

        public static void WriteLineError(string message)
        {
            WriteLine("ERROR", message);
        }

        private static void WriteLine(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
        }
    }
}
