/*
 * Names the registry locations the installer and the service share.
 */
namespace AgentLibrary
{
    /// <summary>The agent's key under HKLM and the value names the installer writes and the service reads.</summary>
    public static class RegMgmtConstants
    {
        public const string AGENT_REGISTRY_PATH = @"SOFTWARE\PMPAgent";
        /// <summary>
        /// Holds one value per elevated user name: the expiry in Unix ms, stored as a string.
        /// </summary>
        public const string ELEVATIONS_REGISTRY_PATH = AGENT_REGISTRY_PATH + @"\Elevations";
        public const string INSTALLATIONPATH = "INSTALLATIONPATH";
        public const string AUTHTOKEN = "AUTHTOKEN";
        public const string AGENTID = "AGENTID";
        public const string RESOURCEID = "RESOURCEID";
        public const string ISZTENABLED = "ISZTENABLED";
        public const string ISPASSWORDRESETENABLED = "ISPASSWORDRESETENABLED";
        public const string ISSSPEENABLED = "ISSSPEENABLED";
        public const string ISCERTIFICATEMODULEENABLED = "ISCERTIFICATEMODULEENABLED";
        /// <summary>
        /// Unlike the other names these are camelCase; registry value names compare without regard
        /// to case.
        /// </summary>
        public const string SENSORISENABLED = "sensorIsEnabled";
        public const string SENSORISKEYLOGGINGENABLED = "sensorIsKeyLoggingEnabled";
    }
}
