/*
 * Registers or removes the tray application under the machine-wide Run key so it starts at every
 * logon, and reports the outcome as a message string. Install writes the Run value and, only when
 * that succeeds, ends all running copies found by process name and launches a fresh one from the
 * configured path. Uninstall deletes the value and ends running copies without restarting them.
 * Failures are logged and become false or a failure message rather than being thrown.
 */
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace AgentInstaller.Utils
{
    public class ElevateUserTrayInstaller
    {
        internal static string Install()
        {
            bool trayAppAddedToRegistry = AddOrDeletePAM360ElevateUserTrayinRegistry(true);
            if (trayAppAddedToRegistry)
            {
                // Runs only after the registry write succeeded, so a failed install leaves running
                // copies untouched.
                stopAllAppAndStart();
            }
            return trayAppAddedToRegistry ? "Elevate User Tray installed successfully" : "Elevate User Tray installation failed";
        }

        internal static string Uninstall()
        {
            bool trayAppRemovedFromRegistry = AddOrDeletePAM360ElevateUserTrayinRegistry(false);

            return trayAppRemovedFromRegistry ? "Elevate User Tray uninstalled successfully" : "Elevate User Tray uninstall failed";
        }

        public static bool AddOrDeletePAM360ElevateUserTrayinRegistry(bool enable)
        {
            RegistryKey rk = null;
            try
            {
                // Writing under LocalMachine needs administrative rights; if the key were missing,
                // OpenSubKey would return null and the call below would throw into the catch,
                // giving false.
                rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                if (enable)
                {
                    rk.SetValue(AppData.ElevateTray, AppData.ElevateTrayPath);
                }
                else
                {
                    // Passing false means a value that is already gone still counts as success, so
                    // uninstalling twice returns true both times.
                    rk.DeleteValue(AppData.ElevateTray, false);
                    // Errors while ending processes are logged inside the call and never change
                    // the true result.
                    CloseAllInstancesForAllUsers();
                }
                return true;

            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Unable to add the Elevate User Tray in registry");
                LogUtil.Log(LogUtil.LOGLEVELINFO, ex.ToString());
                // Any exception, such as lack of permission, becomes false, which Install and
                // Uninstall turn into their failure messages.
                return false;
            }
            finally
            {
                if (rk != null) rk.Close();
            }
        }

        private static void CloseAllInstancesForAllUsers()
        {
            try
            {
                // The name is matched without the ".exe" extension and across all sessions, so
                // copies belonging to other logged-on users are ended too.
                Process[] allInstances = Process.GetProcessesByName(AppData.ElevateTray);

                foreach (Process instance in allInstances)
                {
                    try
                    {
                        instance.Kill();
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Error killing process {0}: {1}", instance.Id, ex.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Error fetching processes: " + ex.Message);
            }
        }

        private static void stopAllAppAndStart()
        {
            try
            {
                Process[] instances = Process.GetProcessesByName(AppData.ElevateTray);
                if (instances != null && instances.Length != 0)
                {
                    foreach (Process process in instances)
                    {
                        // As in CloseAllInstancesForAllUsers, one process that cannot be killed
                        // does not keep the tray from starting.
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Error killing process {0}: {1}", process.Id, ex.Message));
                        }
                    }
                }
                // Starts the tray even when no copy was running, and it runs under the installer's
                // own account and session.
                Process.Start(AppData.ElevateTrayPath);
            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, ex.ToString());
            }
        }
    }
}
