// Stand-in for the J2534 library's logger, which no registry serves: each message, formatted
// with its arguments, is written as one line on standard output.
using System;

namespace J2534Lib.Log
{
    public static class Logger
    {
        public static void LogInfo(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        public static void LogError(Exception ex, string format, params object[] args)
        {
            Console.WriteLine(string.Format(format, args) + ": " + ex.Message);
        }
    }
}
