using System;
using System.Collections.Generic;
using PmpSdk;
using PmpSdk.Enumerators;

namespace AgentTests
{
    /// <summary>
    /// Plays the server's administrator against the stand-in (stubs/server.py) through PmpSdk.
    /// </summary>
    static class Stub
    {
        public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("PMP_STUB_PORT") ?? "8443");

        public static PMPResponse Call(string path, HttpRequestMethod method, Dictionary<string, string> form = null, string token = "admin")
        {
            var rest = new PMPServices("localhost", Port, token).rest;
            return rest.callRequest(path, method, method == HttpRequestMethod.Get ? form : null, form, new Dictionary<string, string> { { "AUTHTOKEN", token } });
        }

        public static string NewInstallKey()
        {
            string key = "key-" + Guid.NewGuid().ToString("N");
            Call("/stub/installkeys", HttpRequestMethod.Post, new Dictionary<string, string> { { "INSTALLKEY", key } });
            return key;
        }
    }
}
