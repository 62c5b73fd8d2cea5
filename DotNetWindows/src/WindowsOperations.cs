using System;
using System.IO;

namespace DotNetWindows
{
    public class WindowsOperations
    {
        /// <summary>
        /// Appends one line, tagged with its level, to "&lt;file&gt;.txt" in the logs folder beside
        /// the base directory. Entries without a level are outcomes, so they go in as INFO. A
        /// failure to write is swallowed, as logging must never break the operation it records.
        /// </summary>
        public static void WriteLog(string file, string message)
        {
            WriteLog(file, message, LogLevel.INFO);
        }

        public static void WriteLog(string file, string message, LogLevel level)
        {
            try
            {
                string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "logs");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, file + ".txt"), String.Format("[{0}] {1}{2}", level, message, Environment.NewLine));
            }
            catch (Exception)
            {
            }
        }
    }
}
