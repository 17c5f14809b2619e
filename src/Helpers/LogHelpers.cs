/*
 * Extension methods that send an exception or a message to two places at once:
 * System.Diagnostics.Trace, with a time-stamped format, and an NLog logger at a matching level,
 * falling back to a shared class logger when none is passed. The exception overloads walk the
 * InnerException chain, writing each level with an InnerException: marker before it, one Trace
 * indent step deeper each time, then restore the indent level and flush Trace. The string
 * overloads write a single entry.
 */
using System;
using System.Diagnostics;
using NLog;

namespace Solritro.Updater.Helpers
{
    public static class LogHelpers
    {
        /// <summary>
        /// The {0} slot takes DateTime.Now as hours, minutes, seconds and milliseconds, so a
        /// message reads like 14:03:07.042 Message disk full; the Ex variant only swaps the word.
        /// </summary>
        private static readonly string MessageFormat = "{0:HH:mm:ss.fff} Message {1}";
        private static readonly string MessageFormatEx = "{0:HH:mm:ss.fff} Exception {1}";
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static void TraceError(this Exception _this, Logger Logger = null)
        {
            // A null argument selects the shared logger; otherwise the caller's logger is used.
            Logger = (Logger == null) ? logger : Logger;
            // With two nested inner exceptions, the outer one is written at this level, the first
            // inner one a step in and the second two steps in; this saved value is what the level
            // returns to afterwards.
            int indentLevel = Trace.IndentLevel;
            while (_this != null)
            {
                Trace.TraceError(MessageFormatEx, DateTime.Now, _this);
                Logger.Error(_this);
                // The assignment advances the loop; the inner exception itself is logged at the top
                // of the next pass, after this marker.
                if ((_this = _this.InnerException) != null)
                {
                    // Each nested level is indented one step further; the level is put back after
                    // the loop.
                    Trace.Indent();
                    Trace.TraceInformation("InnerException:");
                    Logger.Error("InnerException:");
                }
            }
            Trace.IndentLevel = indentLevel;
            // Flush pushes buffered Trace output to its listeners before returning.
            Trace.Flush();
        }

        public static void TraceInformation(this Exception _this, Logger Logger = null)
        {
            Logger = (Logger == null) ? logger : Logger;
            int indentLevel = Trace.IndentLevel;
            while (_this != null)
            {
                Trace.TraceInformation(MessageFormatEx, DateTime.Now, _this);
                Logger.Info(_this);
                if ((_this = _this.InnerException) != null)
                {
                    Trace.Indent();
                    Trace.TraceInformation("InnerException:");
                    Logger.Info("InnerException:");
                }
            }
            Trace.IndentLevel = indentLevel;
            Trace.Flush();
        }

        public static void TraceWarning(this Exception _this, Logger Logger = null)
        {
            Logger = (Logger == null) ? logger : Logger;
            int indentLevel = Trace.IndentLevel;
            while (_this != null)
            {
                Trace.TraceWarning(MessageFormatEx, DateTime.Now, _this);
                Logger.Warn(_this);
                if ((_this = _this.InnerException) != null)
                {
                    Trace.Indent();
                    Trace.TraceInformation("InnerException:");
                    Logger.Warn("InnerException:");
                }
            }
            Trace.IndentLevel = indentLevel;
            Trace.Flush();
        }

        public static void TraceFatal(this Exception _this, Logger Logger = null)
        {
            Logger = (Logger == null) ? logger : Logger;
            int indentLevel = Trace.IndentLevel;
            while (_this != null)
            {
                // The Trace side uses the warning level here, while NLog receives the fatal level.
                Trace.TraceWarning(MessageFormatEx, DateTime.Now, _this);
                Logger.Fatal(_this);
                if ((_this = _this.InnerException) != null)
                {
                    Trace.Indent();
                    Trace.TraceInformation("InnerException:");
                    Logger.Fatal("InnerException:");
                }
            }
            Trace.IndentLevel = indentLevel;
            Trace.Flush();
        }

        /// <summary>
        /// No chain walk or indenting; the string is logged once.
        /// </summary>
        public static void TraceError(this string _this, Logger Logger = null)
        {
            Logger = (Logger == null) ? logger : Logger;
            Trace.TraceError(MessageFormat, DateTime.Now, _this);
            Logger.Error(_this);
        }

        public static void TraceDebug(this string _this, Logger Logger = null)
        {
            Logger = (Logger == null) ? logger : Logger;
            // Trace gets this at information level, NLog at debug level.
            Trace.TraceInformation(MessageFormat, DateTime.Now, _this);
            Logger.Debug(_this);
        }

        public static void TraceInformation(this string _this, Logger Logger = null)
        {
            Logger = (Logger == null) ? logger : Logger;
            Trace.TraceInformation(MessageFormat, DateTime.Now, _this);
            Logger.Info(_this);
        }

        public static void TraceWarning(this string _this, Logger Logger = null)
        {
            Logger = (Logger == null) ? logger : Logger;
            Trace.TraceWarning(MessageFormat, DateTime.Now, _this);
            Logger.Warn(_this);
        }

        public static void TraceFatal(this string _this, Logger Logger = null)
        {
            Logger = (Logger == null) ? logger : Logger;
            // Trace records this as an error; NLog gets the fatal level.
            Trace.TraceError(MessageFormat, DateTime.Now, _this);
            Logger.Fatal(_this);
        }

    }
}
