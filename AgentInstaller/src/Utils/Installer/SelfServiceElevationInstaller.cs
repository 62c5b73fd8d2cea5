/*
 * Adds or removes a right-click shell verb for batch, command, executable, console and
 * installer-package files by writing keys under HKEY_CLASSES_ROOT. Install builds the quoted path
 * of the elevation executable in the installation folder and sets it as each verb's command and
 * icon. Uninstall deletes the same verb keys. Both report success or failure as a status message,
 * and registry exceptions are logged.
 */
using System;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using Microsoft.Win32;
namespace AgentInstaller.Utils.Installer
{
    class SelfServiceElevationInstaller
    {
        internal static string Install()
        {

            string installationPath = InstallationData.InstallationPath;

            string PAM360Elevatorexe = "PAM360SSPE.exe";

            // The path is wrapped in quotes so that spaces in the installation folder do not split
            // the command.
            if (!AddPAM360SelfServiceElevatorinRegistry(String.Format("\"{0}\\{1}\"", installationPath, PAM360Elevatorexe)))
            {
                return "Self Service elevation installation failed";
            }



            return "Self Service elevation installed successfully";
        }

        internal static string Uninstall()
        {
            if (!RemovePAM360SelfServiceElevatorinRegistry())
            {
                return "Self Service elevation uninstall failed";
            }
            return "Self Service elevation uninstalled successfully";

        }

        /// <summary>
        /// Writing under HKEY_CLASSES_ROOT needs administrative rights, and without them
        /// CreateSubKey throws and this method returns false.
        /// </summary>
        public static bool AddPAM360SelfServiceElevatorinRegistry(string pathToApp)
        {
            try
            {
                // The command is the quoted executable followed by "%1", which the shell replaces
                // with the clicked file's path. CreateSubKey opens a key that already exists, so
                // running this again overwrites the values.
                Registry.ClassesRoot.CreateSubKey("batfile\\\\shell\\Run as PAM360 Privileged Account\\command").SetValue("", pathToApp + " \"%1\"");
                Registry.ClassesRoot.CreateSubKey("cmdfile\\\\shell\\Run as PAM360 Privileged Account\\command").SetValue("", pathToApp + " \"%1\"");
                Registry.ClassesRoot.CreateSubKey("exefile\\\\shell\\Run as PAM360 Privileged Account\\command").SetValue("", pathToApp + " \"%1\"");
                Registry.ClassesRoot.CreateSubKey("mscfile\\\\shell\\Run as PAM360 Privileged Account\\command").SetValue("", pathToApp + " \"%1\"");
                Registry.ClassesRoot.CreateSubKey("Msi.Package\\\\shell\\Run as PAM360 Privileged Account\\command").SetValue("", pathToApp + " \"%1\"");
                // The icon is set on the verb key itself and uses the executable's own icon.
                Registry.ClassesRoot.CreateSubKey("batfile\\\\shell\\Run as PAM360 Privileged Account").SetValue("Icon", pathToApp);
                Registry.ClassesRoot.CreateSubKey("cmdfile\\\\shell\\Run as PAM360 Privileged Account").SetValue("Icon", pathToApp);
                Registry.ClassesRoot.CreateSubKey("exefile\\\\shell\\Run as PAM360 Privileged Account").SetValue("Icon", pathToApp);
                Registry.ClassesRoot.CreateSubKey("mscfile\\\\shell\\Run as PAM360 Privileged Account").SetValue("Icon", pathToApp);
                Registry.ClassesRoot.CreateSubKey("Msi.Package\\\\shell\\Run as PAM360 Privileged Account").SetValue("Icon", pathToApp);
                return true;
            }
            catch (Exception e)
            {
                // An exception part way through leaves any keys already written in place.
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Unable to add the Self Service Elevator in registry");
                LogUtil.Log(LogUtil.LOGLEVELINFO, e.ToString());
                return false;

            }
        }

        public static bool RemovePAM360SelfServiceElevatorinRegistry()
        {
            try
            {

                // DeleteSubKeyTree throws when the key is absent, so removing when nothing is
                // installed, or after a partial install, returns false and keeps the deletions
                // already made.
                Registry.ClassesRoot.DeleteSubKeyTree("batfile\\\\shell\\Run as PAM360 Privileged Account");
                Registry.ClassesRoot.DeleteSubKeyTree("cmdfile\\\\shell\\Run as PAM360 Privileged Account");
                Registry.ClassesRoot.DeleteSubKeyTree("exefile\\\\shell\\Run as PAM360 Privileged Account");
                Registry.ClassesRoot.DeleteSubKeyTree("mscfile\\\\shell\\Run as PAM360 Privileged Account");
                Registry.ClassesRoot.DeleteSubKeyTree("Msi.Package\\\\shell\\Run as PAM360 Privileged Account");

                return true;
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Unable to remove the Self Service Elevator in registry");
                LogUtil.Log(LogUtil.LOGLEVELINFO, e.ToString());
                return false;

            }
        }

    }
}
