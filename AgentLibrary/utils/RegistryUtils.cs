/*
 * Reads and writes the agent's registry values through two primitives. GetObjectFromRegistry opens
 * the key read-only, and updateValueInRegistry creates or opens it for writing. Each turns any
 * exception into a logged null or false. The remaining methods build on these: a found
 * installation path is copied into InstallationData, and the token and agent details are written
 * and their outcome is both returned and appended to the caller's StringBuilder. The sensor flags
 * are stored as integers, so GetValueFromRegistry returns them as "1" or "0".
 */
using System;
using System.Collections.Generic;
using System.Text;
using AgentLibrary.ApplicationData;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using static AgentLibrary.RegMgmtConstants;

namespace AgentLibrary.utils
{
    /// <summary>
    /// The agent's values under HKLM\SOFTWARE\PMPAgent. Readers return null (or false) when the
    /// key or value is missing or cannot be read.
    /// </summary>
    public static class RegistryUtils
    {
        public static string GetInstallationPathinRegistry()
        {
            string path = GetValueFromRegistry(INSTALLATIONPATH);
            // Only a found path overwrites InstallationData.InstallationPath; when the value is
            // missing, the path already held there stays.
            if (path != null)
            {
                InstallationData.InstallationPath = path;
            }
            return path;
        }

        public static void SaveInstallationPathInRegistry()
        {
            updateValueInRegistry(INSTALLATIONPATH, InstallationData.InstallationPath);
        }

        public static KeyValuePair<bool, string> GetAuthtokenFromRegistry()
        {
            string token = GetValueFromRegistry(AUTHTOKEN);
            // Key is false exactly when the token could not be read, so callers can test it before
            // using Value.
            return new KeyValuePair<bool, string>(token != null, token);
        }

        public static string GetValueFromRegistry(string name)
        {
            return GetObjectFromRegistry(name)?.ToString();
        }

        public static object GetObjectFromRegistry(string name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AGENT_REGISTRY_PATH))
                {
                    // OpenSubKey returns null for a missing key and GetValue returns null for a
                    // missing value, so both cases return null without reaching the catch.
                    return key?.GetValue(name);
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Unable to read " + name + " from the registry: " + e.Message);
                return null;
            }
        }

        public static bool updateValueInRegistry(string name, object value)
        {
            try
            {
                // CreateSubKey makes the key on the first write and opens it afterwards. SetValue
                // picks the registry kind from the object: a string as REG_SZ, an int as
                // REG_DWORD.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AGENT_REGISTRY_PATH))
                {
                    key.SetValue(name, value);
                }
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Unable to write " + name + " to the registry: " + e.Message);
                return false;
            }
        }

        public static KeyValuePair<bool, StringBuilder> AddAgentAuthtokenInRegistry(StringBuilder sb, string authToken)
        {
            // Trim drops surrounding whitespace, so a token pasted with a trailing newline is
            // stored without it.
            bool saved = updateValueInRegistry(AUTHTOKEN, authToken.Trim());
            sb.AppendLine(saved ? "Authtoken saved." : "Unable to save the authtoken in the registry.");
            return new KeyValuePair<bool, StringBuilder>(saved, sb);
        }

        /// <summary>
        /// Writes what the service reads at start: the server's AUTHTOKEN, AGENTID and RESOURCEID,
        /// the feature flags as "True"/"False", and the sensor flags as DWORDs.
        /// </summary>
        public static KeyValuePair<bool, StringBuilder> AddAgentValuesInRegistry(StringBuilder sb, JObject details)
        {
            // The && chain stops at the first failed write and skips the rest, leaving the earlier
            // values written. A missing AUTHTOKEN or AGENTID writes nothing, and a missing
            // RESOURCEID is stored as an empty string.
            bool saved = details != null && details[AUTHTOKEN] != null && details[AGENTID] != null
                && updateValueInRegistry(AUTHTOKEN, (string)details[AUTHTOKEN])
                && updateValueInRegistry(AGENTID, (string)details[AGENTID])
                && updateValueInRegistry(RESOURCEID, (string)details[RESOURCEID] ?? "")
                && updateValueInRegistry(ISZTENABLED, Features.isZTEnabled.ToString())
                && updateValueInRegistry(ISPASSWORDRESETENABLED, Features.isPasswordResetenabled.ToString())
                && updateValueInRegistry(ISSSPEENABLED, Features.isSSPEEnabled.ToString())
                && updateValueInRegistry(ISCERTIFICATEMODULEENABLED, Features.isCertificateModuleEnabled.ToString())
                && updateValueInRegistry(SENSORISENABLED, Features.isSensorAgentEnabled ? 1 : 0)
                && updateValueInRegistry(SENSORISKEYLOGGINGENABLED, Features.isSensorKeyLoggingEnabled ? 1 : 0);
            sb.AppendLine(saved ? "Agent details saved." : "Unable to save the agent details in the registry.");
            return new KeyValuePair<bool, StringBuilder>(saved, sb);
        }
    }
}
