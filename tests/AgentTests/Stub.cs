/*
 * Acts as the server's administrator through PmpSdk for all test classes: raw calls, new install
 * keys, the server's recorded state and agent registration done the way the installer does it. The
 * assembly attribute turns off xUnit parallel runs, since the tests share the server, the registry
 * and the static AgentDetails and Features settings.
 */
using System;
using System.Collections.Generic;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using Newtonsoft.Json.Linq;
using PmpSdk;
using PmpSdk.Enumerators;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgentTests
{
    /// <summary>
    /// Plays the server's administrator against the stand-in (stubs/server.py) through PmpSdk,
    /// and registers agents the way the installer does.
    /// </summary>
    static class Stub
    {
        /// <summary>
        /// Defaults to 8443 when PMP_STUB_PORT is unset; a non-numeric value makes int.Parse throw
        /// when the class is first used.
        /// </summary>
        public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("PMP_STUB_PORT") ?? "8443");

        public static PMPResponse Call(string path, HttpRequestMethod method, Dictionary<string, string> form = null, string token = "admin")
        {
            var rest = new PMPServices("localhost", Port, token).rest;
            // The token goes in the AUTHTOKEN header; for GET the form values are also passed as
            // the query argument, for other methods only as the form.
            return rest.callRequest(path, method, method == HttpRequestMethod.Get ? form : null, form, new Dictionary<string, string> { { "AUTHTOKEN", token } });
        }

        public static string NewInstallKey()
        {
            // A new GUID each time, so keys never repeat between tests.
            string key = "key-" + Guid.NewGuid().ToString("N");
            Call("/stub/installkeys", HttpRequestMethod.Post, new Dictionary<string, string> { { "INSTALLKEY", key } });
            return key;
        }

        /// <summary>
        /// Each read makes a new call, so it returns a snapshot taken at that moment.
        /// </summary>
        public static JToken State => Call("/stub/state", HttpRequestMethod.Get).details;

        /// <summary>Registers a new agent and stores its AUTHTOKEN and AGENTID where the agent reads them.</summary>
        public static JObject RegisterAgent()
        {
            // Points the static agent settings at this server before GetPolicy is called.
            AgentDetails.ServerName = "localhost";
            AgentDetails.ServerPort = Port.ToString();
            string key = NewInstallKey();
            // The policy fetched with the key is sent back in the registration request.
            JObject policy = (JObject)ServerUtilsWithJSONResponse.GetPolicy(key, "/api/agent/policy").details;
            AgentDetails.UsageType = "DEVICE";
            // A unique hostname per call, so each call registers a separate device.
            var details = (JObject)Call("/api/agent/device", HttpRequestMethod.Post, new Dictionary<string, string>
                { { "INSTALLKEY", key }, { "HOSTNAME", Guid.NewGuid().ToString("N") }, { "POLICY", policy.ToString() } }).details;
            // The agent reads its token and ID from these registry values.
            RegistryUtils.updateValueInRegistry("AUTHTOKEN", (string)details["AUTHTOKEN"]);
            RegistryUtils.updateValueInRegistry("AGENTID", (string)details["AGENTID"]);
            return details;
        }
    }
}
