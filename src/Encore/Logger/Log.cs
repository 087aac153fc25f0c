/*
 * Errors go to Trace.TraceError and debug lines go to Trace.WriteLine under the "Debug" category.
 * Each line is prefixed with the type passed in, and the exception, if one is given, is appended
 * after the message.
 */
using System;
using System.Diagnostics;

namespace Encore.Logger
{
    /// <summary>
    /// Writes the program's log through System.Diagnostics.Trace.
    /// </summary>
    public static class Log
    {
        public static void LogError(string message, Type type)
        {
            Trace.TraceError("{0}: {1}", type, message);
        }

        public static void LogError(string message, System.Exception exception, Type type)
        {
            Trace.TraceError("{0}: {1} {2}", type, message, exception);
        }

        public static void LogDebug(string message, Type type)
        {
            Trace.WriteLine(type + ": " + message, "Debug");
        }

        public static void LogDebug(string message, System.Exception exception, Type type)
        {
            Trace.WriteLine(type + ": " + message + " " + exception, "Debug");
        }
    }
}
