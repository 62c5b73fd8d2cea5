/*
 * Starts the tray-only app. It records the executable's directory as the installation path and
 * allows one instance per user per session. It then sets up a log in the temp folder and loads the
 * agent configuration, exiting if that file is missing. Finally it creates MainWindow hidden, so
 * only its tray icon appears.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;

namespace TrayOnlyApp
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced for the process lifetime.
        /// </summary>
        static Mutex mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Ensure it will run only once per Windows session
            InstallationData.InstallationPath = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]);
            bool createdNew;
            // "Local\" scopes the name to the current session; a second start by the same user
            // there finds the mutex and exits.
            String mutexName = @"Local\Elevate.PAM." + Environment.UserName;

            mutex = new Mutex(true, mutexName, out createdNew);
            if (!createdNew)
            {
                Environment.Exit(0);
                return;
            }

            //Creating log class to capture exception
            try
            {
                String tempPath = Path.GetTempPath();

                // GetDirectoryName returns null for a root path, so the working directory is used
                // instead.
                if (InstallationData.InstallationPath == null)
                {
                    InstallationData.InstallationPath = Directory.GetCurrentDirectory();
                }

                String logFilePath = Path.Combine(tempPath, "PAM360_Agent");
                if (!Directory.Exists(logFilePath))
                {
                    Directory.CreateDirectory(logFilePath);
                }
                // Any failure while setting up logging is swallowed, so startup continues.
                LogUtil.InitializeLogger(logFilePath, "agent_elevate.txt");
            }
            catch (Exception)
            {
            }
            LogUtil.Log(LogUtil.LOGLEVELINFO, "PAM360ElevateUser.exe started at " + DateTime.Now + ".");
            if (File.Exists(AppData.AgentConfFilePath))
            {
                AgentUtil.LoadAgentConf();
            }
            else
            {
                System.Windows.MessageBox.Show("Unable to find the conf file" + AppData.AgentConfFilePath);
                System.Environment.Exit(0);
            }

            base.OnStartup(e);

            MainWindow = new ElevateUserTray.MainWindow();
            // The window stays hidden until a tray click shows it.
            MainWindow.Hide();
        }
    }



}
