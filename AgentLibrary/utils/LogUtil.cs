using System;
using System.IO;
using AgentLibrary.ApplicationData;

namespace AgentLibrary.utils
{
    public static class LogUtil
    {
        public const int LOGLEVELINFO = 1;
        public const int LOGLEVELDEBUG = 2;
        private static string logFile;
        private static readonly object logLock = new object();

        public static void InitializeLogger(string folder, string fileName)
        {
            logFile = Path.Combine(folder, fileName);
        }

        /// <summary>
        /// Appends the message when its level is at most AgentDetails.AgentLogLevel. Nothing is
        /// written before InitializeLogger, and a failed write is dropped.
        /// </summary>
        public static void Log(int level, string message)
        {
            if (logFile == null || level > AgentDetails.AgentLogLevel)
            {
                return;
            }
            try
            {
                lock (logLock)
                {
                    File.AppendAllText(logFile, String.Format("[{0:yyyy-MM-dd HH:mm:ss}] [{1}] {2}{3}", DateTime.Now, level == LOGLEVELDEBUG ? "DEBUG" : "INFO", message, Environment.NewLine));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
