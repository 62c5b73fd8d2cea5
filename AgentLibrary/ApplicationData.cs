using System.IO;

namespace AgentLibrary.ApplicationData
{
    /// <summary>What the installer was asked to do, from its window or its command line.</summary>
    public static class InstallationData
    {
        /// <summary>Starts as the folder the installer recorded, or null when there is none.</summary>
        public static string InstallationPath = utils.RegistryUtils.GetValueFromRegistry(RegMgmtConstants.INSTALLATIONPATH);
        public static string InstallationKey;
        public static string InstallationRequestParameter;
        /// <summary>0 install, 1 reinstall, 2 uninstall.</summary>
        public static int InstallationType;
        public static bool IsCmd;
        public static bool IsUserAgent;
        public static string UserAgentUserName;
        public static bool IsSelfServiceElevationEnabled;
        public static bool IsZeroTrustEnabled;
        public static bool IsPasswordResetEnabled;
        public static bool IsCertificateModuleEnabled;
        public static bool IsSensorAgentEnabled;
        public static bool IsSensorKeyLoggingEnabled;
    }

    public static class AppData
    {
        /// <summary>The conf file in the installation folder.</summary>
        public static string AgentConfFilePath => Path.Combine(InstallationData.InstallationPath ?? Directory.GetCurrentDirectory(), "Agent.conf");
        /// <summary>The tray's process name, also its value name under the Run key.</summary>
        public static string ElevateTray = "PAM360ElevateUser";
        public static string ElevateTrayPath => Path.Combine(InstallationData.InstallationPath ?? Directory.GetCurrentDirectory(), ElevateTray + ".exe");
    }

    public static class ServiceData
    {
        public static string ExeName = "PMPAgentService.exe";
        public static string ServiceName = "TestService";
        public static string DisplayName = "Agent Service";
    }

    /// <summary>The feature flags, stored in the registry by the installer and read by the service.</summary>
    public static class Features
    {
        public static bool isZTEnabled;
        public static bool isPasswordResetenabled;
        public static bool isSSPEEnabled;
        public static bool isCertificateModuleEnabled;
        public static bool isSensorAgentEnabled;
        public static bool isSensorKeyLoggingEnabled;
    }

    /// <summary>The agent's settings, loaded from and saved to the conf file field by field.</summary>
    public static class AgentDetails
    {
        public static string AgentType = "Windows";
        public static string OSType = "Windows";
        public static string Version = "1.0";
        public static string ServerName = "localhost";
        public static string ServerPort = "8443";
        /// <summary>Seconds between job fetches.</summary>
        public static string ScheduleInterval = "60";
        public static string UserAddScheduleInterval = "60";
        public static string UserName;
        public static string OrgAgentKey;
        /// <summary>1 INFO, 2 DEBUG.</summary>
        public static int AgentLogLevel = 1;
        public static bool FetchDisabledAccount;
        /// <summary>A regular expression local account names must match; empty takes all.</summary>
        public static string AccountFilter = "";
        public static string ListenerTimeout = "110";
        public static string TrustedCertificate = "yes";
        public static bool isTrustedCert = true;
        public static string UsageType = "DEVICE";
        public static string AssociatedUser;
        public static string RotateAgentPassword = "False";
        public static int TotalBatchCount;
        public static int BatchNumber;
        /// <summary>Local groups an approved elevation adds the user to.</summary>
        public static string[] ElevateGroups = new string[0];
        public static string ExecuteSSPEviaTerminal = "";
    }
}
