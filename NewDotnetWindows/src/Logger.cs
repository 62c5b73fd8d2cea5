/*
 * Appends timestamped lines to a size-rotated set of text files in a logs folder two levels above
 * the application base directory. For a name N the live file is N0.txt. Once it passes the size
 * threshold, older files shift up one index and the oldest, N5.txt, is deleted. N0.txt then
 * becomes N1.txt, and the new line starts a fresh N0.txt.
 */
namespace NewDotnetWindows
{
    using System;
    using System.IO;

    public class Logger
    {
        static int maxlogFiles = 5;
        public static string ADNativeLog = "PrivilegeElevation";
        public static bool log(string strFileName, string strMessage)
        {
            try
            {
                var parentDir = AppDomain.CurrentDomain.BaseDirectory;
                string logDir = Path.GetFullPath(Path.Combine(parentDir, @"..\..\logs"));
                string logFile = String.Format("{0}\\{1}", logDir, strFileName + 0 + ".txt");
                FileInfo logfileSize = new FileInfo(logFile);

                // Integer division floors to whole MiB, so rotation starts at 6 MiB: a 5.9 MiB
                // file gives 5, which is not greater than 5.
                if (logfileSize.Exists && (((logfileSize.Length / 1024) / 1024) > 5))  //converting byte into MB
                {
                    if (File.Exists(String.Format("{0}\\{1}", logDir, strFileName + maxlogFiles.ToString() + ".txt")))
                    {
                        File.Delete(String.Format("{0}\\{1}", logDir, strFileName + maxlogFiles.ToString() + ".txt"));
                    }
                    // Runs from the highest index down so each move targets a name already freed;
                    // N5.txt was deleted first, so moving N4 to N5 cannot collide.
                    for (int i = maxlogFiles - 1; i > 0; i--)
                    {
                        if (File.Exists(String.Format("{0}\\{1}", logDir, strFileName + i.ToString() + ".txt")))
                        {
                            System.IO.File.Move(String.Format("{0}\\{1}", logDir, strFileName + i.ToString() + ".txt"), String.Format("{0}\\{1}", logDir, strFileName + (i + 1).ToString() + ".txt"));
                        }
                    }

                    File.Move(logFile, String.Format("{0}\\{1}", logDir, strFileName + 1 + ".txt"));
                }
                DateTime date = DateTime.Now;
                string newLog = date.ToString("yyyy-MM-dd HH:mm:ss");

                // The logs folder is not created here; if it is missing the write throws, the
                // catch prints to the console and the method returns false.
                File.AppendAllText(String.Format("{0}\\{1}", logDir, strFileName + 0 + ".txt"), newLog + " - " + strMessage + "\n");
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return false;
            }
        }
    }
}
