/*
 * Stand-in for the outside LogWrapper logging library, which can't be had here. It holds only the
 * members this library calls, and writes each message through System.Diagnostics.Trace. A format
 * that does not match its arguments (callers pass extra ones) is written as it stands, never thrown.
 */
using System;
using System.Diagnostics;

namespace LogWrapper
{
    public static class Logger
    {
        public static void Debug(string format, params object[] args)
        {
            Write("DEBUG", format, args);
        }

        public static void Info(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void Warn(string format, params object[] args)
        {
            Write("WARN", format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        private static void Write(string level, string format, object[] args)
        {
            string message = format;
            if (args != null && args.Length > 0)
            {
                try
                {
                    message = string.Format(format, args);
                }
                catch (FormatException)
                {
                }
            }
            Trace.WriteLine(message, level);
        }
    }
}
