/*
 * Wraps log4net so that each class gets its own logger, named after the class that calls
 * GetLogger. The first GetLogger call sets log4net up once, under a lock. It adds a console
 * appender and a size-rolling file appender, then sets the root level from a fixed constant. Write
 * checks the level before it formats, so messages below that level are neither formatted nor
 * written. Failing to open the file costs only the file: console logging still runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace VPNCommon
{
    /// <summary>
    /// Logging over log4net, one logger per calling class. log4net is set up once, in code: the
    /// console and a rolling file TunnelClient.log in the folder of the setting log_folder (a
    /// relative folder is taken from the program's folder).
    /// </summary>
    public class Log4Net
    {
        private const string C_LOG_FILE_NAME = "TunnelClient.log";
        private static readonly object configLock = new object();
        private static bool configured;
        private const LOG_LEVEL C_LOG_LEVEL = LOG_LEVEL.DEBUG;
        /// <summary>
        /// This level has Emergency's value, so it passes any root level. AlwaysLog uses it, and
        /// ToLevel falls back to it.
        /// </summary>
        private static readonly Level alwaysLevel = new Level(Level.Emergency.Value, "ALWAYS");

        private readonly ILogger logger;

        private Log4Net(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Logger named after the class that asks for it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Log4Net GetLogger()
        {
            Configure();
            // Frame 1 is the method that called GetLogger, and NoInlining keeps that frame in
            // place. When GetLogger runs in a static field initializer, the logger is named after
            // the class that holds the field. With no method found, Log4Net is used.
            Type caller = new StackFrame(1, false).GetMethod()?.DeclaringType ?? typeof(Log4Net);
            return new Log4Net(LogManager.GetLogger(typeof(Log4Net).Assembly, caller).Logger);
        }

        public LOG_LEVEL LogLevel => C_LOG_LEVEL;

        public void TraceLog(string fmt, params object[] args) => Write(Level.Trace, fmt, args);
        public void DebugLog(string fmt, params object[] args) => Write(Level.Debug, fmt, args);
        public void InfoLog(string fmt, params object[] args) => Write(Level.Info, fmt, args);
        public void WarnLog(string fmt, params object[] args) => Write(Level.Warn, fmt, args);
        public void ErrorLog(string fmt, params object[] args) => Write(Level.Error, fmt, args);
        public void AlwaysLog(string fmt, params object[] args) => Write(alwaysLevel, fmt, args);

        public void Log(LOG_LEVEL level, string msg)
        {
            Write(ToLevel(level), msg, null);
        }

        public void LogException(Exception e, string context = null)
        {
            // typeof(Log4Net) is passed as log4net's stack boundary, so location info points at
            // the wrapper's caller. There is no IsEnabledFor check, but Error passes the DEBUG
            // root anyway.
            logger.Log(typeof(Log4Net), Level.Error, context ?? "Exception", e);
        }

        private void Write(Level level, string fmt, object[] args)
        {
            // Checking first skips string.Format for dropped messages. For example, TraceLog is
            // dropped while the root is DEBUG.
            if (!logger.IsEnabledFor(level))
                return;
            logger.Log(typeof(Log4Net), level, Format(fmt, args), null);
        }

        // A text with braces and no arguments is logged as it is; a bad format keeps the text and the arguments.
        private static string Format(string fmt, object[] args)
        {
            if (fmt == null || args == null || args.Length == 0)
                return fmt;
            try
            {
                return string.Format(fmt, args);
            }
            catch (FormatException)
            {
                // Example: Format("a {1}", ["x"]) has no argument 1 and throws. It gives "a {1}
                // [x]".
                return fmt + " [" + string.Join(", ", args) + "]";
            }
        }

        private static Level ToLevel(LOG_LEVEL level)
        {
            switch (level)
            {
                case LOG_LEVEL.TRACE: return Level.Trace;
                case LOG_LEVEL.DEBUG: return Level.Debug;
                case LOG_LEVEL.INFO: return Level.Info;
                case LOG_LEVEL.WARN: return Level.Warn;
                case LOG_LEVEL.ERROR: return Level.Error;
                default: return alwaysLevel;
            }
        }

        private static void Configure()
        {
            lock (configLock)
            {
                if (configured)
                    return;
                // Set first: Configuration below gets its own logger through GetLogger.
                configured = true;

                var hierarchy = (Hierarchy)LogManager.GetRepository(typeof(Log4Net).Assembly);
                var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
                layout.ActivateOptions();

                var console = new ConsoleAppender { Layout = layout };
                console.ActivateOptions();
                hierarchy.Root.AddAppender(console);

                try
                {
                    string folder = Configuration.GetInstance()["log_folder"];
                    // Path.Combine returns a rooted second path as it is. So an absolute
                    // log_folder is used directly, and an empty one means the program folder.
                    folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(folder) ? "." : folder);
                    Directory.CreateDirectory(folder);
                    var file = new RollingFileAppender
                    {
                        File = Path.Combine(folder, C_LOG_FILE_NAME),
                        AppendToFile = true,
                        RollingStyle = RollingFileAppender.RollingMode.Size,
                        MaximumFileSize = "10MB",
                        MaxSizeRollBackups = 5,
                        LockingModel = new FileAppender.MinimalLock(),
                        Layout = layout,
                    };
                    file.ActivateOptions();
                    hierarchy.Root.AddAppender(file);
                }
                catch (Exception e)
                {
                    // This goes to stderr, not to log4net, because the logging setup is still in
                    // progress.
                    Console.Error.WriteLine("Log file not available: {0}", e.Message);
                }

                hierarchy.Root.Level = ToLevel(C_LOG_LEVEL);
                hierarchy.Configured = true;
            }
        }
    }
}
