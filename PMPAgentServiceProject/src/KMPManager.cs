using System;
using System.Diagnostics;
using System.IO;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;

namespace AgentInstaller.Utils
{
    /// <summary>Runs the certificate-management component that ships beside the agent.</summary>
    public static class KMPManager
    {
        public const string ComponentExeName = "KMPAgent.exe";

        /// <summary>Starts the component when it is present, waits for it and logs its exit code.</summary>
        public static void InvokeKMPComponent()
        {
            string component = Path.Combine(InstallationData.InstallationPath ?? Directory.GetCurrentDirectory(), ComponentExeName);
            if (!File.Exists(component))
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Certificate component not present: " + component);
                return;
            }
            using (Process process = Process.Start(new ProcessStartInfo(component) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(component) }))
            {
                process.WaitForExit();
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Certificate component exited with code " + process.ExitCode + ".");
            }
        }
    }
}
