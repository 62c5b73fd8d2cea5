/*
 * Wraps the agent's account calls to the server. Each call goes through
 * ServerUtilsWithJSONResponse.Call with the caller's token and agent id, and the reply is reduced
 * to a bool or a dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PmpSdk;
using PmpSdk.Enumerators;

namespace AgentLibrary.utils
{
    public static class ServiceUtils
    {
        public static bool AuthenticateAgent(string authtoken, string agentId)
        {
            return ServerUtilsWithJSONResponse.Call(authtoken, "/api/agent/authenticate", HttpRequestMethod.Post, new Dictionary<string, string> { { "AGENTID", agentId } }).IsSuccess;
        }

        /// <summary>Reports the local accounts; true when the server took every one.</summary>
        public static bool AddAccounts(string authtoken, string agentId, List<string> accounts)
        {
            // A list serializes to a JSON array of names, for example ["alice","bob"], while the
            // dictionary overload sends an object mapping name to password. Both pass the count
            // for the reply check.
            return SendAccounts(authtoken, agentId, JsonConvert.SerializeObject(accounts), accounts.Count);
        }

        /// <summary>Reports the accounts with the passwords just set on them.</summary>
        public static bool AddAccounts(string authtoken, string agentId, Dictionary<string, string> accounts)
        {
            return SendAccounts(authtoken, agentId, JsonConvert.SerializeObject(accounts), accounts.Count);
        }

        private static bool SendAccounts(string authtoken, string agentId, string accounts, int count)
        {
            PMPResponse response = ServerUtilsWithJSONResponse.Call(authtoken, "/api/agent/accounts", HttpRequestMethod.Post,
                new Dictionary<string, string> { { "AGENTID", agentId }, { "ACCOUNTS", accounts } });
            JObject results = response.details as JObject;
            // Every sent account must come back with "Success". With three accounts sent, a reply
            // {"alice":"Success","bob":"Success"} has Count 2 and yields false. Any other value,
            // or details that are not a JSON object, also yield false.
            return response.IsSuccess && results != null && results.Count == count
                && results.Properties().All(p => "Success".Equals((string)p.Value));
        }

        /// <summary>The passwords the server chose for the accounts; empty when it refused.</summary>
        public static Dictionary<string, string> GetInitialPasswords(string authtoken, string agentId, List<string> accounts)
        {
            PMPResponse response = ServerUtilsWithJSONResponse.Call(authtoken, "/api/agent/passwords", HttpRequestMethod.Post,
                new Dictionary<string, string> { { "AGENTID", agentId }, { "ACCOUNTS", JsonConvert.SerializeObject(accounts) } });
            // A failed call or a non-object reply yields an empty dictionary, which callers cannot
            // tell apart from a reply with no passwords.
            return response.IsSuccess && response.details is JObject ? response.details.ToObject<Dictionary<string, string>>() : new Dictionary<string, string>();
        }
    }
}
