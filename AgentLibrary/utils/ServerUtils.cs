using System.Collections.Generic;
using System.Net;
using PmpSdk;
using PmpSdk.Enumerators;

namespace AgentLibrary.utils
{
    public static class ServerUtils
    {
        /// <summary>
        /// The older token request. Returns the token, or the server's error text, which carries
        /// the markers the installer matches (for example "invalid user or installkey").
        /// </summary>
        public static string getAuthtoken(string parameter)
        {
            PMPResponse response = ServerUtilsWithJSONResponse.Call(parameter, "/api/agent/authtoken", HttpRequestMethod.Post,
                new Dictionary<string, string> { { "INPUT_DATA", parameter }, { "HOSTNAME", Dns.GetHostName() } });
            return response.IsSuccess && response.details != null ? (string)response.details : response.Message;
        }

        public static bool UpdateuserAddTime(string authtoken)
        {
            return ServerUtilsWithJSONResponse.Call(authtoken, "/api/agent/useraddtime", HttpRequestMethod.Post, new Dictionary<string, string>()).IsSuccess;
        }
    }
}
