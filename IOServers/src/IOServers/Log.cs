/*
 * Writes messages through two log4net loggers. Plain text and text-detail pairs go at Info level
 * to the logger named "loginfo", and text with an exception goes at Error level to "logerror".
 * Each call is skipped when its level is disabled, and MtClient.util.Log inherits these static
 * methods unchanged.
 */
using System;

namespace IOServers
{
    public class Log
    {
        private static readonly log4net.ILog loginfo =
           log4net.LogManager.GetLogger("loginfo");
        private static readonly log4net.ILog logerror =
           log4net.LogManager.GetLogger("logerror");

        public static void WriteLog(string info)
        {
            if (loginfo.IsInfoEnabled)
            {
                loginfo.Info(info);
            }
        }
        public static void WriteLog(string info, Exception se)
        {

            if (logerror.IsErrorEnabled)
            {
                logerror.Error(info, se);
            }

        }

        public static void WriteLog(string info, string se)
        {
            if (loginfo.IsInfoEnabled)
            {
                loginfo.Info(info + "-------" + se);
            }
        }
    }
}

namespace MtClient.util
{
    /// <summary>
    /// The same logger as IOServers.Log, under the name PrtClient calls it by.
    /// </summary>
    public class Log : IOServers.Log { }
}
