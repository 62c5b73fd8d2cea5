/*
 * Adds and removes a shell context-menu verb that opens batch, command, executable, console
 * snap-in and Windows Installer files through an elevator exe in the installation directory.
 * Install and Uninstall wrap the two registry helpers and turn their boolean results into status
 * strings.
 */
using System;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using Microsoft.Win32;

namespace AgentInstaller.Utils.Installer;

internal class SelfServiceElevationInstaller
{
    internal static string Install()
    {
        var installationPath = InstallationData.InstallationPath;
        // The exe must sit in InstallationPath; the full path is quoted so that a directory with
        // spaces, such as C:\Program Files\Agent, stays one token on the command line.
        var exeName = "PAM360SSPE.exe";
        if (!AddPAM360SelfServiceElevatorinRegistry(string.Format("\"{0}\\{1}\"", installationPath, exeName)))
            return "Self Service elevation installation failed";
        return "Self Service elevation installed successfully";
    }

    internal static string Uninstall()
    {
        // Returns the failure text when any of the five verb keys cannot be deleted.
        if (!RemovePAM360SelfServiceElevatorinRegistry()) return "Self Service elevation uninstall failed";
        return "Self Service elevation uninstalled successfully";
    }

    /// <summary>
    ///     Assign the pam360 elevator to handle the different exe/msi file types
    ///     It will open the files with PAM360 elevator
    /// </summary>
    /// <param name="pathToApp">The path to pam360 elevator with the absolute installation path</param>
    /// <returns>true/false</returns>
    public static bool AddPAM360SelfServiceElevatorinRegistry(string pathToApp)
    {
        // Each of the five file classes gets a verb key whose command subkey's default value is
        // the quoted exe path followed by "%1", which the shell replaces with the clicked file's
        // path. A throw partway through leaves the keys already written in place and returns
        // false.
        try
        {
            Registry.ClassesRoot.CreateSubKey(@"batfile\\shell\Run as PAM360 Privileged Account\command")
                .SetValue("", pathToApp + " \"%1\"");
            Registry.ClassesRoot.CreateSubKey(@"cmdfile\\shell\Run as PAM360 Privileged Account\command")
                .SetValue("", pathToApp + " \"%1\"");
            Registry.ClassesRoot.CreateSubKey(@"exefile\\shell\Run as PAM360 Privileged Account\command")
                .SetValue("", pathToApp + " \"%1\"");
            Registry.ClassesRoot.CreateSubKey(@"mscfile\\shell\Run as PAM360 Privileged Account\command")
                .SetValue("", pathToApp + " \"%1\"");
            Registry.ClassesRoot.CreateSubKey(@"Msi.Package\\shell\Run as PAM360 Privileged Account\command")
                .SetValue("", pathToApp + " \"%1\"");


            // The Icon value on each verb key points at the same quoted exe, so the menu entry
            // uses that exe's icon.
            Registry.ClassesRoot.CreateSubKey(@"batfile\\shell\Run as PAM360 Privileged Account")
                .SetValue("Icon", pathToApp);
            Registry.ClassesRoot.CreateSubKey(@"cmdfile\\shell\Run as PAM360 Privileged Account")
                .SetValue("Icon", pathToApp);
            Registry.ClassesRoot.CreateSubKey(@"exefile\\shell\Run as PAM360 Privileged Account")
                .SetValue("Icon", pathToApp);
            Registry.ClassesRoot.CreateSubKey(@"mscfile\\shell\Run as PAM360 Privileged Account")
                .SetValue("Icon", pathToApp);
            Registry.ClassesRoot.CreateSubKey(@"Msi.Package\\shell\Run as PAM360 Privileged Account")
                .SetValue("Icon", pathToApp);
            return true;
        }
        catch (Exception ex)
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO, "Unable to add the Self Service Elevator in registry");
            LogUtil.Log(LogUtil.LOGLEVELINFO, ex.ToString());
            return false;
        }
    }

    /// <summary>
    ///     Remove the pam360 elevator changes in the registry
    /// </summary>
    /// <returns>true/false</returns>
    public static bool RemovePAM360SelfServiceElevatorinRegistry()
    {
        try
        {
            // DeleteSubKeyTree throws when the key is absent, so a missing entry for one class
            // makes the method return false and leaves the classes after it untouched.
            Registry.ClassesRoot.DeleteSubKeyTree(@"batfile\\shell\Run as PAM360 Privileged Account");
            Registry.ClassesRoot.DeleteSubKeyTree(@"cmdfile\\shell\Run as PAM360 Privileged Account");
            Registry.ClassesRoot.DeleteSubKeyTree(@"exefile\\shell\Run as PAM360 Privileged Account");
            Registry.ClassesRoot.DeleteSubKeyTree(@"mscfile\\shell\Run as PAM360 Privileged Account");
            Registry.ClassesRoot.DeleteSubKeyTree(@"Msi.Package\\shell\Run as PAM360 Privileged Account");
            return true;
        }
        catch (Exception ex)
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO, "Unable to remove the Self Service Elevator in registry");
            LogUtil.Log(LogUtil.LOGLEVELINFO, ex.ToString());
            return false;
        }
    }
}
