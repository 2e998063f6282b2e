/*
 * Writes errors, with where they happened, to standard error, and trace messages to Trace under a
 * "Level n" category.
 */
using System;
using System.Diagnostics;

namespace Waters
{
    public static class AutoLogger
    {
        public static void ErrorLog(Exception ex, string where)
        {
            Console.Error.WriteLine(String.Format("{0}: {1}", where, ex));
        }

        public static void TraceLog(int level, string message)
        {
            Trace.WriteLine(message, String.Format("Level {0}", level));
        }
    }
}
