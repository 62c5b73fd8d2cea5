using System.Text;
using AgentInstaller.Utils.Installer;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;

namespace AgentInstaller.Utils
{
    /// <summary>
    /// Installs, reinstalls or removes the whole agent: the service, then the self-service
    /// elevation verb (Features.isSSPEEnabled) and the tray autostart (Features.isZTEnabled).
    /// Each returns the messages of every step.
    /// </summary>
    public static class AgentInstallationUtil
    {
        public static string InstallAgent()
        {
            return InstallWith(AgentServiceInstaller.Install);
        }

        public static string ReinstallAgent()
        {
            return InstallWith(AgentServiceInstaller.Reinstall);
        }

        /// <summary>
        /// The server issues a new AUTHTOKEN whenever it accepts the agent, so an unchanged token
        /// means nothing was registered, and nothing else is written.
        /// </summary>
        private static string InstallWith(System.Func<string> installService)
        {
            string tokenBefore = RegistryUtils.GetAuthtokenFromRegistry().Value;
            var sb = new StringBuilder(installService()).AppendLine();
            if (RegistryUtils.GetAuthtokenFromRegistry().Value == tokenBefore)
            {
                return sb.ToString();
            }
            AgentUtil.SaveAgentConf();
            sb.AppendLine("Agent configuration saved to " + AppData.AgentConfFilePath);
            if (Features.isSSPEEnabled)
            {
                sb.AppendLine(SelfServiceElevationInstaller.Install());
            }
            if (Features.isZTEnabled)
            {
                sb.AppendLine(ElevateUserTrayInstaller.Install());
            }
            return sb.ToString();
        }

        /// <summary>Removes the service and, with uninstallFeatures, the verb and the tray autostart.</summary>
        public static string UninstallAgent(bool uninstallFeatures)
        {
            var sb = new StringBuilder();
            try
            {
                sb.AppendLine(AgentServiceInstaller.Uninstall());
            }
            catch (System.Exception e)
            {
                sb.AppendLine(e.Message);
            }
            if (uninstallFeatures)
            {
                sb.AppendLine(SelfServiceElevationInstaller.Uninstall());
                sb.AppendLine(ElevateUserTrayInstaller.Uninstall());
            }
            return sb.ToString();
        }
    }
}
