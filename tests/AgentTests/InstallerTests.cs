/*
 * Drives the installer executable under Mono as a child process and checks what it leaves behind:
 * values under the agent's registry key, Agent.conf in the test folder, a shell verb under the
 * classes root and an autostart value in the machine's Run key. Mono keeps each process's registry
 * view in memory, so every registry read and the cleanup go through Fresh, which runs a short
 * csharp script in a new process. Each install-flow test calls Clean first so that values from an
 * earlier test cannot satisfy its assertions. The last test instead calls a reinstall method
 * inside the test process through reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using AgentInstaller;
using AgentLibrary;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using Xunit;

namespace AgentTests
{
    /// <summary>Runs the installer's command line under Mono from the test folder, which holds the programs it installs.</summary>
    public class InstallerTests
    {
        /// <summary>
        /// Has no trailing separator, so it can be compared exactly with the INSTALLATIONPATH value
        /// and joined with a backslash in the verb check.
        /// </summary>
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Registry path of the shell verb's command key under the classes root; the install test
        /// reads its default value.
        /// </summary>
        const string Verb = @"exefile\shell\Run as PAM360 Privileged Account\command";

        static string Installer(string args)
        {
            // Runs from the test folder so that the installer finds the programs it installs
            // there; only standard output is captured.
            var info = new ProcessStartInfo("mono", "AgentInstaller.exe " + args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Folder };
            using (Process installer = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string output = installer.StandardOutput.ReadToEnd();
                installer.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Mono keeps each process's view of its registry in memory, so the registry the installer
        /// writes is read, and cleaned, by a new process.
        /// </summary>
        internal static string Fresh(string statements, string references = "")
        {
            string script = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cs");
            // The added using lets callers' statements name Registry without qualification.
            File.WriteAllText(script, "using Microsoft.Win32;\n" + statements);
            // references comes before the script path so callers can pass -r: assemblies, which
            // resolve against Folder as the working directory.
            var info = new ProcessStartInfo("csharp", references + " " + script) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Folder };
            using (Process csharp = Process.Start(info))
            {
                // Trimmed so that callers can compare printed values such as "none" or "True"
                // exactly.
                string output = csharp.StandardOutput.ReadToEnd().Trim();
                csharp.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Does the registry cleanup in one new process; the false arguments make a missing key or
        /// value a no-op, so Clean also works when nothing was installed.
        /// </summary>
        static void Clean()
        {
            // Windows always has the machine's Run key; Mono's registry starts empty.
            Fresh("Registry.LocalMachine.DeleteSubKeyTree(@\"" + RegMgmtConstants.AGENT_REGISTRY_PATH + "\", false);"
                + "Registry.ClassesRoot.DeleteSubKeyTree(@\"exefile\\shell\", false);"
                + "Registry.LocalMachine.CreateSubKey(@\"" + RunKey + "\").DeleteValue(\"PAM360ElevateUser\", false);");
            // File.Delete does nothing when the file is absent, so this is safe on a first run.
            File.Delete(Path.Combine(Folder, "Agent.conf"));
        }

        /// <summary>
        /// Prints the value, or "none" when the key or the value is missing; the ?. covers a
        /// missing agent key, e.g. AgentValue("AGENTID") after a refused install gives "none".
        /// </summary>
        static string AgentValue(string name) => Fresh("print(Registry.LocalMachine.OpenSubKey(@\"" + RegMgmtConstants.AGENT_REGISTRY_PATH + "\")?.GetValue(\"" + name + "\") ?? \"none\");");

        /// <summary>
        /// Opens the Run key without ?. because Clean has already created it.
        /// </summary>
        static bool TrayAutostarts => Fresh("print(Registry.LocalMachine.OpenSubKey(@\"" + RunKey + "\").GetValue(\"PAM360ElevateUser\") ?? \"none\");") != "none";

        /// <summary>
        /// Reads the command key's default value, named by the empty string.
        /// </summary>
        static string VerbCommand => Fresh("print(Registry.ClassesRoot.OpenSubKey(@\"" + Verb + "\")?.GetValue(\"\") ?? \"none\");");

        static bool VerbPresent => VerbCommand != "none";

        [Fact]
        public void InstallWritesWhatTheServiceReadsAndItsFeaturesThenUninstallRemovesThem()
        {
            Clean();
            // A newly registered key, so the server accepts the install; the three flags turn on
            // the features checked below.
            string output = Installer("install " + Stub.NewInstallKey() + " -sspe -zt -passwordreset");
            Assert.Contains("Device registered.", output);
            // The service-control step cannot run under Mono, so the test checks its message while
            // the registration and registry steps still complete.
            Assert.Contains("Cannot open the Windows service control manager (Windows only)", output);
            Assert.Equal("True", AgentValue("ISSSPEENABLED"));
            Assert.Equal(Folder, AgentValue("INSTALLATIONPATH"));
            Assert.True(File.Exists(Path.Combine(Folder, "Agent.conf")));
            // Split on quotes and take element 1, the text inside the first quoted part, which is
            // the executable path.
            Assert.Equal(Folder + "\\PAM360SSPE.exe", VerbCommand.Split('"')[1]);
            Assert.True(TrayAutostarts);

            // Passes the test folder as the installation, so the service reads the conf file and
            // registry values this install wrote.
            string log = ServiceTests.RunService("Going to start the Fetch Job.", null, Folder);
            Assert.Contains("Agent Authenticated.", log);

            // Uninstall reports that the service part failed because no Windows service exists,
            // yet it still removes the verb and the autostart value.
            Assert.Contains("Agent service uninstall failed. Agent not installed", Installer("uninstall"));
            Assert.False(VerbPresent);
            Assert.False(TrayAutostarts);
        }

        [Fact]
        public void RefusedInstallKeyGivesTheServersMessageAndWritesNothing()
        {
            Clean();
            // This key was never registered with the server, so registration is refused.
            string output = Installer("install not-a-key -sspe -zt");
            Assert.Contains("Invalid installation key.", output);
            Assert.Equal("none", AgentValue("AGENTID"));
            Assert.False(File.Exists(Path.Combine(Folder, "Agent.conf")));
            Assert.False(VerbPresent);
            Assert.False(TrayAutostarts);
        }

        [Fact]
        public void UpdateKeepsTheCommandLinesFeatures()
        {
            Clean();
            string key = Stub.NewInstallKey();
            // First install with all three flags; the update below must keep them.
            Installer("install " + key + " -sspe -zt -passwordreset");
            Assert.Contains("Security token issued.", Installer("update " + key + " -sspe -zt -passwordreset"));
            Assert.Equal("True", AgentValue("ISSSPEENABLED"));
            Assert.Equal("True", AgentValue("ISZTENABLED"));
            Assert.Equal("True", AgentValue("ISPASSWORDRESETENABLED"));
            Assert.True(VerbPresent);
            Assert.True(TrayAutostarts);
        }

        [Fact]
        public void ReinstallTakesTheSecurityTokenPathAndNoFeatureWithoutItsFlag()
        {
            Clean();
            string key = Stub.NewInstallKey();
            // Installed without flags, so neither the verb nor the autostart value may appear.
            Installer("install " + key);
            // Kept so the update can be shown to replace the token.
            string token = AgentValue("AUTHTOKEN");
            Assert.False(VerbPresent);
            Assert.False(TrayAutostarts);

            // A second install with the same key is refused and points to the reinstall path.
            Assert.Contains("Device already registered. Reinstall the agent.", Installer("install " + key));
            string output = Installer("update " + key);
            Assert.Contains("Security token issued.", output);
            Assert.NotEqual(token, AgentValue("AUTHTOKEN"));
        }

        [Fact]
        public void OlderReinstallStoresNoRefusalAsTheToken()
        {
            // Runs inside the test process, so it works on this process's registry and static
            // settings rather than through Fresh.
            Stub.RegisterAgent();
            string token = RegistryUtils.GetAuthtokenFromRegistry().Value;
            // An install key the server has not registered, so the reinstall is refused.
            InstallationData.InstallationRequestParameter = "not-a-key";
            // Looked up by type and method name through reflection and invoked as a static method
            // with no arguments; it returns a message string.
            var reinstall = typeof(Program).Assembly.GetType("AgentInstaller.Utils.Installer.AgentServiceInstaller").GetMethod("Reinstall_Deprecated");
            Assert.Contains("Invalid user or Invalid installation key", (string)reinstall.Invoke(null, null));
            // The refusal must leave the earlier token in place.
            Assert.Equal(token, RegistryUtils.GetAuthtokenFromRegistry().Value);
        }
    }
}
