/*
 * Sends every message to the log4net logger named "Director".
 */
using System;
using log4net;

namespace Director
{
    /// <summary>log4net wrapper; the appenders are configured in the program's config file.</summary>
    public static class Logger
    {
        private static readonly ILog Log;

        /// <summary>
        /// The static constructor runs before the first call, so XmlConfigurator reads the config
        /// once, before any message is logged.
        /// </summary>
        static Logger()
        {
            log4net.Config.XmlConfigurator.Configure();
            Log = LogManager.GetLogger("Director");
        }

        public static void Info(string message) => Log.Info(message);

        public static void Warn(string message) => Log.Warn(message);

        public static void Debug(string message) => Log.Debug(message);

        public static void Error(string message) => Log.Error(message);

        public static void Error(string message, Exception exception) => Log.Error(message, exception);
    }
}
