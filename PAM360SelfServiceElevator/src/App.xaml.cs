/*
 * Sets up logging, checks the agent file signature, loads the agent configuration, then opens the
 * main window for the one command-line argument. A failed signature check, a missing configuration
 * file or a wrong argument count shows a message box and ends the process. Errors while setting up
 * logging are ignored, so startup continues.
 */
using System;
using System.Windows;

using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using System.IO;
using System.Runtime.CompilerServices;
using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace PAM360SelfServiceElevator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            string errormessage;
            try
            {
                string temppath = Path.GetTempPath();

                // Uses the working directory only when no installation path has been set yet.
                if (InstallationData.InstallationPath == null)
                {
                    InstallationData.InstallationPath = Directory.GetCurrentDirectory();
                }

                string loggingPath = Path.Combine(temppath, "PAM360_Agent");
                if (!Directory.Exists(loggingPath))
                {
                    Directory.CreateDirectory(loggingPath);
                }
                // Log output goes to agent_sspe.txt inside the PAM360_Agent folder under the
                // user's temp path.
                LogUtil.InitializeLogger(loggingPath, "agent_sspe.txt");
            }
            catch (Exception)
            {
            }
            LogUtil.Log(LogUtil.LOGLEVELINFO, "PAM360SelfServiceElevator.exe started at " + DateTime.Now + ".");
            
            if (!SecurityUtils.VerifySSPEAgentFileSignature(out errormessage))
            {
                MessageBox.Show(errormessage);
                // Exits with code 0 here and for a missing configuration file.
                Environment.Exit(0);
            }

            if(File.Exists(AppData.AgentConfFilePath))
            {
                AgentUtil.LoadAgentConf();
            }
            else
            {
                MessageBox.Show("Unable to find the conf file" + AppData.AgentConfFilePath);
                Environment.Exit(0);
            }

            // Zero or two or more arguments end with exit code 1.
            if (e.Args.Length == 1)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Elevating App : "+e.Args[0]);
                MainWindow selfServiceElevate = new MainWindow(e.Args[0]);
                selfServiceElevate.Show();
            }
            else
            {
                MessageBox.Show("PAM360SelfServiceElevator unable to find the specified file.");
                Environment.Exit(1);
            }

        }
    }
}
