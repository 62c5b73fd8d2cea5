/*
 * Tests PMPServices from PmpSdk directly: the constructor's argument checks, close() clearing its
 * settings, and how its rest client turns server replies and connection failures into PMPResponse
 * values or exceptions. The success and failure replies come from the server at Stub.Port.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using PmpSdk;
using PmpSdk.Enumerators;
using PmpSdk.Execeptions;
using Xunit;

namespace AgentTests
{
    public class PmpSdkTests
    {
        [Fact]
        public void ConstructorReportsMissingValuesBeforeANegativePort()
        {
            // A whitespace hostname and a null token both count as missing and are named together;
            // this check fires before the negative port is looked at.
            var missing = Assert.Throws<SDKArgumentNullException>(() => new PMPServices(" ", -1, null));
            Assert.EndsWith("Parameter name: Authtoken,Hostname", missing.Message);
            // With valid strings, the same -1 port gives the out-of-range exception.
            Assert.Throws<SDKArgumentOutOfRangeException>(() => new PMPServices("localhost", -1, "token"));
        }

        [Fact]
        public void CloseForgetsHostPortAndToken()
        {
            var services = new PMPServices("localhost", Stub.Port, "token");
            services.close();
            var type = typeof(PMPServices);
            // These members are not public, so they are read through reflection.
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            Assert.Null(type.GetProperty("HostName", flags).GetValue(services));
            Assert.Equal(-1, type.GetProperty("Port", flags).GetValue(services));
            Assert.Null(type.GetProperty("AuthToken", flags).GetValue(services));
            Assert.Empty((Dictionary<string, string>)type.GetField("headers", flags).GetValue(services));
        }

        [Fact]
        public void RestCallReadsSuccessAndFailureReplies()
        {
            // A key holding "pki" in the query, and form values with reserved characters.
            string key = "pki-" + Guid.NewGuid().ToString("N"), formKey = "key & more=1+ü " + Guid.NewGuid().ToString("N");
            Stub.Call("/stub/installkeys", HttpRequestMethod.Post, new Dictionary<string, string> { { "INSTALLKEY", key } });
            Stub.Call("/stub/installkeys", HttpRequestMethod.Post, new Dictionary<string, string> { { "INSTALLKEY", formKey } });
            // The key with reserved characters arrives at the server unchanged through form
            // encoding.
            Assert.Contains(formKey, Stub.State["installkeys"].Values<string>());
            // Stub.Call also puts GET form values into the query, so the key reaches the server on
            // a GET.
            PMPResponse ok = Stub.Call("/api/agent/policy", HttpRequestMethod.Get, new Dictionary<string, string> { { "INSTALLKEY", key } });
            Assert.True(ok.IsSuccess);
            Assert.Equal("Policy fetched.", ok.Message);
            Assert.Equal(key, (string)ok.details["INSTALLKEY"]);
            // Response holds the whole reply, including fields beyond details.
            Assert.NotNull(ok.Response["operation"]);

            PMPResponse refused = Stub.Call("/api/agent/register", HttpRequestMethod.Post, new Dictionary<string, string> { { "INSTALLKEY", "unknown" } });
            Assert.False(refused.IsSuccess);
            Assert.Equal("Invalid installation key.", refused.Message);
            // A refusal carries no details.
            Assert.Null(refused.details);
        }

        [Fact]
        public void RestCallToAClosedPortThrowsConnectionException()
        {
            var rest = new PMPServices("localhost", 1, "token").rest;
            // With no listener on port 1, the call throws rather than returning a failed response.
            Assert.Throws<SDKConnectionException>(() => rest.callRequest("/api/agent/register", HttpRequestMethod.Post, null, null, null));
        }
    }
}
