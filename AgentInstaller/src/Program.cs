/*
 * Chooses between the window and the command line after steps both share. The installation folder
 * is taken from where the executable sits, logging goes to a logs folder beside it, and an
 * existing Agent.conf is loaded so AgentDetails starts from the saved settings. The command-line
 * path parses the action, key and option flags into InstallationData, then hands off to
 * AgentInstallationUtil and prints its messages. The exit code is 0 after a run and 2 on a usage
 * error.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AgentInstaller.Utils;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;

namespace AgentInstaller
{
    /// <summary>
    /// The installer's start. With arguments it installs from the command line and touches no
    /// WPF type, so it also runs where WPF does not; without, it opens the window.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: AgentInstaller.exe install|update <installation key> [-user <name>] [-sspe] [-zt] [-passwordreset] [-certificate] [-sensor] [-keylogging]\n"
            + "       AgentInstaller.exe uninstall";

        /// <summary>
        /// WPF needs its UI thread to be a single-threaded apartment, and Main's thread is the one
        /// the window runs on.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // BaseDirectory ends with a separator, so it is trimmed here. The result replaces
            // whatever folder the registry gave InstallationData.
            InstallationData.InstallationPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            try
            {
                // The logs folder is the sibling of the installation folder. If this fails,
                // LogUtil stays uninitialised and writes nothing.
                string logPath = Directory.CreateDirectory(Path.Combine(InstallationData.InstallationPath, "..", "logs")).FullName;
                LogUtil.InitializeLogger(logPath, "agent_installer.txt");
            }
            catch (Exception)
            {
            }
            if (File.Exists(AppData.AgentConfFilePath))
            {
                AgentUtil.LoadAgentConf();
            }
            if (args.Length == 0)
            {
                StartWindow();
                return 0;
            }
            return RunCommandLine(args);
        }

        /// <summary>
        /// Keeping this out of Main means compiling Main does not load the WPF assemblies where
        /// they are absent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartWindow()
        {
            new System.Windows.Application().Run(new MainWindow());
        }

        /// <summary>A GUI program has no console of its own; this joins the one it was started from.</summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        private static int RunCommandLine(string[] args)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // -1 selects the parent process's console.
                AttachConsole(-1);
            }
            int type = Array.IndexOf(new[] { "install", "update", "uninstall" }, args[0].ToLowerInvariant());
            // install (0) and update (1) need a key after them, while uninstall (2) needs nothing
            // more.
            if (type < 0 || (type < 2 && args.Length < 2))
            {
                Console.WriteLine(Usage);
                return 2;
            }
            InstallationData.IsCmd = true;
            InstallationData.InstallationType = type;
            int options = 1;
            if (type < 2)
            {
                InstallationData.InstallationKey = InstallationData.InstallationRequestParameter = args[1];
                options = 2;
            }
            for (int i = options; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    // -user with no name after it falls to the usage message. For example,
                    // "install K -user bob -zt" sets the key K, the user bob and zero trust.
                    case "-user" when i + 1 < args.Length:
                        InstallationData.IsUserAgent = true;
                        InstallationData.UserAgentUserName = args[++i];
                        break;
                    case "-sspe": InstallationData.IsSelfServiceElevationEnabled = true; break;
                    case "-zt": InstallationData.IsZeroTrustEnabled = true; break;
                    case "-passwordreset": InstallationData.IsPasswordResetEnabled = true; break;
                    case "-certificate": InstallationData.IsCertificateModuleEnabled = true; break;
                    case "-sensor": InstallationData.IsSensorAgentEnabled = true; break;
                    case "-keylogging": InstallationData.IsSensorKeyLoggingEnabled = true; break;
                    default:
                        Console.WriteLine(Usage);
                        return 2;
                }
            }
            // update runs ReinstallAgent. The exit code stays 0 whatever the messages say.
            Console.WriteLine(type == 0 ? AgentInstallationUtil.InstallAgent() : type == 1 ? AgentInstallationUtil.ReinstallAgent() : AgentInstallationUtil.UninstallAgent(true));
            return 0;
        }
    }
}
