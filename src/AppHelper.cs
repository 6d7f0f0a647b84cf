using System;
using System.Security.Principal;
using NLog;

namespace GalbeNor
{
    /// <summary>
    /// Logging through NLog (settings in NLog.config) and the check for elevation.
    /// </summary>
    public static class AppHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void LogInfo(string message)
        {
            Logger.Info(message);
        }

        public static void LogWarn(string message)
        {
            Logger.Warn(message);
        }

        public static void LogError(Exception ex, string message)
        {
            Logger.Error(ex, message);
        }

        /// <summary>
        /// True when the current Windows identity is in the Administrators role; under Mono, root is.
        /// </summary>
        public static bool IsAdmin()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
