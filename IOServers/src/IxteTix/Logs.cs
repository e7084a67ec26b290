/*
 * Static wrappers over two log4net loggers, loginfo for messages and logerror for exceptions, each
 * writing only when its level is enabled.
 */
using System;
using log4net;

namespace IxteTix
{
    public class Logs
    {
        /// <summary>
        /// 信息日志
        /// </summary>
        private static readonly ILog loginfo = LogManager.GetLogger("loginfo");
        private static readonly ILog logerror = LogManager.GetLogger("logerror");

        public static void WriteLog(string info)
        {
            if (loginfo.IsInfoEnabled)
            {
                loginfo.Info(info);
            }
        }

        public static void WriteLog(String info, Exception se)
        {
            if (logerror.IsErrorEnabled)
            {
                logerror.Error(info, se);
            }
        }
        /// <summary>
        /// Joins both strings with seven dashes into one info entry.
        /// </summary>
        public static void WriteLog(string info, string se)
        {
            if (loginfo.IsInfoEnabled)
            {
                loginfo.Info(info+"-------" + se);
            }
        }
    }
}
