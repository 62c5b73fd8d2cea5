/*
 * Lists the RemoteApp programs published on a Windows host and returns them as a JSON-style array
 * string. listRemoteApp connects to the host's Terminal Services WMI namespace through the shared
 * PamOperation, queries every published application, and uses JsonString to quote three of its
 * properties into one object per application. A failed connection or any exception gives null
 * instead of an array.
 */
using System;
using System.Management;
using System.Text;
namespace DotNetWindows
{
	public class AmpOperation
	{
        /// <summary>
        /// Supplies WMIConnect; listRemoteApp uses it to open the Terminal Services namespace
        /// instead of the default CIMV2 one.
        /// </summary>
        private PamOperation pam=new PamOperation();
		/// <summary>
		/// Returns "[]" when no applications are published, and null when the scope cannot be
		/// opened or anything throws, so callers can tell "none" from "failed".
		/// </summary>
		public String listRemoteApp(string computerName, string userName, string password)
		{
            try
            {
                StringBuilder jsonTData=new StringBuilder("[");
                // Turns the PMP_DQ_CHAR placeholder back into a double quote before the password
                // is used.
                password = password.Replace("PMP_DQ_CHAR", "\"");
                ManagementScope managementScope = pam.WMIConnect(computerName, userName, password, String.Format("\\\\{0}\\root\\CIMV2\\TerminalServices", computerName));
                // WMIConnect has already logged the failure and returned null, so there is nothing
                // to query.
                if (managementScope == null)
                {
                    return null;
                }
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_TSPublishedApplication");
                ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(managementScope, query);
                ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
                int appCount=0;
                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    string Name;
                    // A missing or empty property is written as an empty JSON string "" rather
                    // than omitted, so every object always carries all three keys.
                    if (managementObject["Name"] == null || managementObject["Name"].ToString().Equals(""))
                    {
                        Name = "\"\"";
                    }
                    else
                    {
                        Name = JsonString(managementObject["Name"].ToString());
                    }

                    string RequiredCommandLine;
                    if (managementObject["RequiredCommandLine"] == null || managementObject["RequiredCommandLine"].ToString().Equals(""))
                    {
                        RequiredCommandLine = "\"\"";
                    }
                    else
                    {
                        RequiredCommandLine = JsonString(managementObject["RequiredCommandLine"].ToString());
                    }

                    string Alias;
                    if (managementObject["Alias"] == null || managementObject["Alias"].ToString().Equals(""))
                    {
                        Alias = "\"\"";
                    }
                    else
                    {
                        Alias = JsonString(managementObject["Alias"].ToString());
                    }

                    // Keys are written bare, without quotes; a published app with Name Calc, no
                    // command line and Alias calc gives
                    // {REMOTE_APP_NAME:"Calc",PARAMETERS:"",ALIAS_NAME:"calc"}.
                    String jsonData = "{REMOTE_APP_NAME:" + Name + ",PARAMETERS:" + RequiredCommandLine + ",ALIAS_NAME:" + Alias + "}";
                    // A comma goes before every object except the first, so the array has no
                    // leading or trailing separator.
                    if (appCount > 0)
                    {
                        jsonTData.Append("," + jsonData);
                    }
                    else
                    {
                        jsonTData.Append(jsonData);
                    }
                    appCount++;
                }
                managementObjectCollection.Dispose();
                managementObjectSearcher.Dispose();
                jsonTData.Append("]");
                return jsonTData.ToString();
            }
            catch (Exception ex)
            {
				WindowsOperations.WriteLog("dotnetdll","[" + DateTime.Now + "] [Exception :] " + ex.Message + " /"
					 + "[Trace :] " + ex.StackTrace);
                return null;
            }

		}

		/// <summary>
		/// Escapes the backslash first, so the backslashes added for quotes and control characters
		/// are not doubled again; a"b\c becomes "a\"b\\c" with the outer quotes included.
		/// </summary>
		private static string JsonString(string value)
		{
			return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
		}
 	}
} 
