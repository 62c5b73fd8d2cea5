using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using AgentLibrary.ApplicationData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PmpSdk;
using PmpSdk.Enumerators;

namespace AgentLibrary.utils
{
    /// <summary>
    /// The agent's calls to its server, made through PmpSdk to the host and port from the conf
    /// file. Before registration the install key stands in for the token.
    /// </summary>
    public static class ServerUtilsWithJSONResponse
    {
        /// <summary>
        /// Sends one call and returns the server's reply. A call that cannot reach the server comes
        /// back as a failed reply carrying the error, so callers handle both alike.
        /// </summary>
        internal static PMPResponse Call(string token, string path, HttpRequestMethod method, Dictionary<string, string> form)
        {
            try
            {
                var services = new PMPServices(AgentDetails.ServerName, int.Parse(AgentDetails.ServerPort), token);
                var headers = new Dictionary<string, string> { { "AUTHTOKEN", token } };
                PMPResponse response = services.rest.callRequest(path, method, method == HttpRequestMethod.Get ? form : null, form, headers);
                services.close();
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("{0} {1}: {2} {3}", method, path, response.IsSuccess, response.Message));
                return response;
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("{0} {1} failed: {2}", method, path, e.Message));
                return new PMPResponse { IsSuccess = false, Message = e.Message };
            }
        }

        /// <summary>A call made as this machine's agent, with the AUTHTOKEN and AGENTID the installer stored.</summary>
        internal static PMPResponse CallAsAgent(string path, HttpRequestMethod method, Dictionary<string, string> form)
        {
            form["AGENTID"] = RegistryUtils.GetValueFromRegistry(RegMgmtConstants.AGENTID);
            return Call(RegistryUtils.GetAuthtokenFromRegistry().Value, path, method, form);
        }

        public static PMPResponse Register(string installKey)
        {
            return Call(installKey, "/api/agent/register", HttpRequestMethod.Post, new Dictionary<string, string> { { "INSTALLKEY", installKey } });
        }

        public static PMPResponse GetPolicy(string installKey, string url)
        {
            return Call(installKey, url, HttpRequestMethod.Get, new Dictionary<string, string> { { "INSTALLKEY", installKey } });
        }

        public static PMPResponse RegisterDevice(string installKey, string url, JObject policy)
        {
            return Call(installKey, url, HttpRequestMethod.Post, DeviceForm(installKey, policy));
        }

        public static PMPResponse RequestSecurityToken(string installKey, string url, JObject policy)
        {
            return Call(installKey, url, HttpRequestMethod.Post, DeviceForm(installKey, policy));
        }

        private static Dictionary<string, string> DeviceForm(string installKey, JObject policy)
        {
            return new Dictionary<string, string>
            {
                { "INSTALLKEY", installKey },
                { "HOSTNAME", Dns.GetHostName() },
                { "POLICY", policy == null ? "{}" : policy.ToString(Formatting.None) },
                { "OSTYPE", AgentDetails.OSType },
                { "USAGETYPE", AgentDetails.UsageType },
                { "ASSOCIATEDUSER", AgentDetails.AssociatedUser ?? "" }
            };
        }

        public static PMPResponse FetchJobs(string authtoken, string agentId)
        {
            return Call(authtoken, "/api/agent/jobs", HttpRequestMethod.Get, new Dictionary<string, string> { { "AGENTID", agentId } });
        }

        /// <summary>True when a plain connection to the server's host and port opens within 5 s.</summary>
        public static bool TestServerConnection()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    return client.ConnectAsync(AgentDetails.ServerName, int.Parse(AgentDetails.ServerPort)).Wait(5000) && client.Connected;
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Server connection test failed: " + e.Message);
                return false;
            }
        }
    }
}
