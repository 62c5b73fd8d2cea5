/*
 * Tests the links between the agent's user-side pieces and the service: requests over ClientPipe
 * answered by a running service, ticket elevation through ElevateTrayUtil, the server connection
 * check and messages sent to a tray's named pipe. Each test registers a new agent with Stub and
 * reads what reached the server through Stub.State. Steps that need Windows, such as changing
 * local group membership, fail under Mono, and the tests assert the behaviour that follows from
 * that failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgentLibrary;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PmpSdk.Enumerators;
using Xunit;

namespace AgentTests
{
    public class PipeAndElevationTests
    {
        /// <summary>The elevator's request over ClientPipe, read the way MainWindow.ApproveButton_Click reads it.</summary>
        static JObject AskForAccount()
        {
            // The body carries the application, reason, executable name, hash and logged-in user
            // fields.
            string body = new JObject { { "applicationName", "/tmp/setup.exe" }, { "reason", "patching" }, { "exeName", "setup.exe" }, { "hashValue", "ab" }, { "loggedinuser", "alice" } }.ToString();
            // .Result blocks until the reply arrives; the reply is parsed as JSON.
            return JObject.Parse(new ClientPipe().RequestAsync("/sspe-configuration", body, 10000).Result);
        }

        [Fact]
        public void RunningServiceAnswersThePipeWithTheServersAccountOrItsRefusal()
        {
            Stub.RegisterAgent();
            // Tells the server which account it should hand out for the next request.
            Stub.Call("/stub/sspe-account", HttpRequestMethod.Post, new Dictionary<string, string> { { "ACCOUNTNAME", "admin1" }, { "PASSWORD", "Pw-1!" }, { "DOMAINNAME", "EXAMPLE" } });
            JObject answer = null, refused = null;
            // Both requests run while the service is up; the second one follows the token
            // overwrite, so it goes out with a token the server refuses.
            ServiceTests.RunService("Going to start the Fetch Job.", () =>
            {
                answer = AskForAccount();
                RegistryUtils.updateValueInRegistry("AUTHTOKEN", "revoked");
                refused = AskForAccount();
            });
            Assert.True((bool)answer["status"]);
            JObject details = (JObject)answer["data"]["details"];
            Assert.Equal("admin1", (string)details["ACCOUNTNAME"]);
            Assert.Equal("Pw-1!", (string)details["PASSWORD"]);
            Assert.Equal("EXAMPLE", (string)details["DOMAINNAME"]);
            Assert.True((bool)details["IS_SUCCESS"]);
            // The server recorded the reason sent in the pipe request body.
            Assert.Equal("patching", (string)Stub.State["sspe_requests"].Last()["reason"]);

            Assert.False((bool)refused["status"]);
            Assert.Equal("Invalid authtoken or agent.", (string)refused["message"]);
            // A refused request carries no data.
            Assert.Null(refused["data"]);
        }

        [Fact]
        public void TicketRequestIsFetchedAndAttemptedByTheService()
        {
            Stub.RegisterAgent();
            // Gives the elevation a group to target.
            AgentDetails.ElevateGroups = new[] { "Administrators" };
            string user = ElevateTrayUtil.getCurrentUser();
            string ticket = "T-" + Guid.NewGuid().ToString("N");
            Stub.Call("/stub/tickets", HttpRequestMethod.Post, new Dictionary<string, string> { { "TICKETID", ticket }, { "DURATION", "30" } });
            // -1 is the status for a user with no current elevation, as for dave's expired entry
            // in the last test.
            Assert.Equal(-1, ElevateTrayUtil.ElevationStatus(user));

            // The string "true" means the ticket was accepted; the elevation itself happens in the
            // job run below.
            Assert.Equal("true", ElevateTrayUtil.ElevateUserJob(ticket));
            ElevateTrayUtil.DoElevateAndDelegateJobs();

            JToken elevation = Stub.State["elevations"].Single(e => (string)e["TICKETID"] == ticket);
            Assert.Equal(user, (string)elevation["USERNAME"]);
            // The server was told of the elevation, even though the group change cannot happen
            // here.
            Assert.True((bool)elevation["DELIVERED"]);
            // Adding the user to a local group needs Windows, so no expiry is recorded here.
            Assert.Equal(-1, ElevateTrayUtil.ElevationStatus(user));
        }

        [Fact]
        public void ServerConnectionTestFollowsTheConfiguredPort()
        {
            // AgentDetails is static and shared, so the port is reset to the server's at the end
            // for later tests.
            AgentDetails.ServerName = "localhost";
            AgentDetails.ServerPort = Stub.Port.ToString();
            Assert.True(ServerUtilsWithJSONResponse.TestServerConnection());
            // Port 1 is expected to have no listener.
            AgentDetails.ServerPort = "1";
            Assert.False(ServerUtilsWithJSONResponse.TestServerConnection());
            AgentDetails.ServerPort = Stub.Port.ToString();
        }

        [Fact]
        public void RefusedTicketGivesTheTextTheTrayShows()
        {
            Stub.RegisterAgent();
            // The server's refusal text comes back unchanged, with the ticket ID inside it.
            Assert.Equal("Invalid ticket ID no-such-ticket.", ElevateTrayUtil.ElevateUserJob("no-such-ticket"));
        }

        [Fact]
        public void UpdateSentByAnElevatorThatExitsAtOnceReachesTheServer()
        {
            Stub.RegisterAgent();
            // A unique value per run, so the assertion finds this update among ones sent earlier.
            string run = Guid.NewGuid().ToString("N");
            string body = new JObject { { "updateDetails", new JObject { { "run", run } } } }.ToString();
            // A separate elevator process sends the request without waiting for the reply and
            // exits at once; the update must still reach the server. JsonConvert.ToString turns
            // the body into a quoted, escaped literal for the script.
            ServiceTests.RunService("Going to start the Fetch Job.", () => InstallerTests.Fresh(
                "new AgentLibrary.utils.ClientPipe().RequestAsync(\"/sspe-update\", " + Newtonsoft.Json.JsonConvert.ToString(body) + ", 5000); System.Environment.Exit(0);",
                "-r:AgentLibrary.dll -r:Newtonsoft.Json.dll"));
            Assert.Contains(Stub.State["sspe_updates"], u => (string)u["updateDetails"]["run"] == run);
        }

        [Fact]
        public void ExpiredElevationWhoseRemovalFailsIsKeptAndTheTrayHearsOfAFailedOne()
        {
            Stub.RegisterAgent();
            AgentDetails.ElevateGroups = new[] { "Administrators" };
            string user = ElevateTrayUtil.getCurrentUser();
            // carol's expiry is one minute ahead; dave's, expiry - 120000, is one minute in the
            // past.
            long expiry = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60000;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegMgmtConstants.ELEVATIONS_REGISTRY_PATH))
            {
                key.SetValue("carol", expiry.ToString());
                key.SetValue("dave", (expiry - 120000).ToString());
            }
            // ElevationStatus gives the stored expiry while it is in the future and -1 once it has
            // passed.
            Assert.Equal(expiry, ElevateTrayUtil.ElevationStatus("carol"));
            Assert.Equal(-1, ElevateTrayUtil.ElevationStatus("dave"));
            string ticket = "T-" + Guid.NewGuid().ToString("N");
            Stub.Call("/stub/tickets", HttpRequestMethod.Post, new Dictionary<string, string> { { "TICKETID", ticket }, { "DURATION", "30" } });
            // Accepting a new ticket gives the job run below an elevation that fails, which
            // produces the tray notification.
            Assert.Equal("true", ElevateTrayUtil.ElevateUserJob(ticket));

            // Listens as the user's tray does (MainWindow.StartPipeServer).
            var tray = System.Threading.Tasks.Task.Run(() =>
            {
                // The pipe name is NotifyPipePrefix plus the user; ReadToEnd returns once the
                // service closes its end.
                using (var server = new System.IO.Pipes.NamedPipeServerStream(ElevateTrayUtil.NotifyPipePrefix + user, System.IO.Pipes.PipeDirection.In))
                {
                    server.WaitForConnection();
                    return new System.IO.StreamReader(server).ReadToEnd();
                }
            });
            ElevateTrayUtil.DoElevateAndDelegateJobs();

            // Waits at most five seconds, so a missing notification fails the test instead of
            // hanging it.
            Assert.True(tray.Wait(5000));
            Assert.Equal("Your account could not be elevated.", tray.Result);
            // Removing dave from the groups needs Windows (WMI), so his expired entry stays for the next tick.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegMgmtConstants.ELEVATIONS_REGISTRY_PATH))
            {
                Assert.NotNull(key.GetValue("dave"));
                // carol's entry stays because her elevation has not expired.
                Assert.NotNull(key.GetValue("carol"));
            }
        }
    }
}
