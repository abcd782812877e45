using System;

namespace Aoc
{
    /// <summary>
    /// Logger - writes one line a message, tagged with its level, to standard error
    /// </summary>
    public class Logger
    {
        public static void WriteInfo(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void WriteError(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public static void WriteVerbose(string format, params object[] args)
        {
            Write("VERBOSE", format, args);
        }

        private static void Write(string level, string format, object[] args)
        {
            // A message without args is written as it is, so braces in it need no escaping.
            string msg = (args == null || args.Length == 0) ? format : string.Format(format, args);
            Console.Error.WriteLine("{0} {1}", level, msg);
        }
    }
}
