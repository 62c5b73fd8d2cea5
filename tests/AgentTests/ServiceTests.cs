/*
 * Runs the agent service both as a separate mono-service process and inside the test process
 * through reflection on AgentService's non-public members, against the server at Stub.Port.
 * RunService is shared with the other test classes: it prepares an installation folder, starts the
 * service, polls its log, runs the caller's action and then kills the process. Other tests fetch
 * queued jobs through ServerUtilsWithJSONResponse and pass them to OperationUtil and WindowsUtils.
 * The last test checks how the next timer delay comes from the static AgentDetails settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using Newtonsoft.Json.Linq;
using PmpSdk;
using PmpSdk.Enumerators;
using PMPAgentServiceProject;
using Xunit;

namespace AgentTests
{
    public class ServiceTests
    {
        static readonly string ServiceExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PMPAgentService.exe");

        /// <summary>
        /// Runs the built service under mono-service until its log shows the wanted line, then
        /// runs whileRunning against it and stops it. Returns the service's log.
        /// With no installation folder given, it runs from a new one with its own conf file.
        /// </summary>
        internal static string RunService(string wanted, Action whileRunning = null, string install = null)
        {
            // Each default run gets its own folder, Agent.conf and INSTALLATIONPATH value;
            // ScheduleInterval "1" makes ticks come often enough to be seen within a test.
            if (install == null)
            {
                install = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid().ToString("N"), "install")).FullName;
                File.WriteAllText(Path.Combine(install, "Agent.conf"), "{\"ServerName\":\"localhost\",\"ServerPort\":\"" + Stub.Port + "\",\"ScheduleInterval\":\"1\"}");
                RegistryUtils.updateValueInRegistry("INSTALLATIONPATH", install);
            }
            // The log lives in a logs folder beside the installation folder, not inside it.
            string root = Path.GetDirectoryName(install);
            string log = Path.Combine(root, "logs", "agent_service.txt");
            // Deleted first, so the poll sees only lines from this run.
            if (File.Exists(log)) File.Delete(log);
            // Like a Windows service, it runs in another folder and finds its own from the registry.
            var info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lock") + " " + ServiceExe) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
            using (Process service = Process.Start(info))
            {
                // Polls at most 100 times, 200 ms apart, about 20 seconds; if the line never
                // appears it goes on anyway and leaves the caller's assertions to fail.
                for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains(wanted)); i++)
                {
                    Thread.Sleep(200);
                }
                // The finally kills the service even when the caller's action throws.
                try
                {
                    whileRunning?.Invoke();
                }
                finally
                {
                    if (!service.HasExited) service.Kill();
                }
            }
            // Returns an empty string if the service never wrote a log.
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        [Fact]
        public void ServiceStartsUnderMonoServiceAuthenticatesAndTicks()
        {
            Stub.RegisterAgent();
            // Waits for the first signature failure, then another 1.5 seconds so that more ticks
            // can follow.
            string log = RunService("Fetchjob failed while validating signature", () => Thread.Sleep(1500));
            Assert.Contains("Authtoken fetched successfully from registry.", log);
            Assert.Contains("Agent Authenticated.", log);
            // The unsigned build fails the signature check, so each tick stops there, and the
            // next tick still comes.
            Assert.True(log.Split(new[] { "Fetchjob failed while validating signature" }, StringSplitOptions.None).Length > 2);
        }

        [Fact]
        public void ServiceWithARefusedTokenLogsTheFailedAuthentication()
        {
            Stub.RegisterAgent();
            RegistryUtils.updateValueInRegistry("AUTHTOKEN", "not-the-issued-token");
            string log = RunService("Agent Authentication failed.", () => Thread.Sleep(1500));
            Assert.Contains("Agent Authentication failed.", log);
            Assert.DoesNotContain("Agent Authenticated.", log);
            // The start fails, so no tick polls with the refused token.
            Assert.DoesNotContain("Fetchjob", log);
        }

        [Fact]
        public void StartReadsTheValuesTheInstallerWrites()
        {
            JObject details = Stub.RegisterAgent();
            // Writes one set of flags to the registry, then sets every flag to the opposite, so
            // the assertions after start pass only if OnStartWithoutTimer reloads them from the
            // registry.
            Features.isZTEnabled = true;
            Features.isPasswordResetenabled = false;
            Features.isSSPEEnabled = true;
            Features.isCertificateModuleEnabled = true;
            Features.isSensorAgentEnabled = false;
            Features.isSensorKeyLoggingEnabled = true;
            Assert.True(RegistryUtils.AddAgentValuesInRegistry(new StringBuilder(), details).Key);
            Features.isZTEnabled = Features.isSSPEEnabled = Features.isCertificateModuleEnabled = Features.isSensorKeyLoggingEnabled = false;
            Features.isSensorAgentEnabled = true;

            var service = new AgentService();
            // OnStartWithoutTimer is not public, so it is invoked through reflection.
            typeof(AgentService).GetMethod("OnStartWithoutTimer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);

            Assert.True(Features.isZTEnabled);
            Assert.False(Features.isPasswordResetenabled);
            Assert.True(Features.isSSPEEnabled);
            Assert.True(Features.isCertificateModuleEnabled);
            Assert.False(Features.isSensorAgentEnabled);
            Assert.True(Features.isSensorKeyLoggingEnabled);
            // The private agentId field must hold the registered agent's ID.
            Assert.Equal((string)details["AGENTID"], typeof(AgentService).GetField("agentId", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service));
        }

        /// <summary>
        /// Queues a job for the agent on the server, then fetches with the agent's own token and
        /// ID.
        /// </summary>
        static PMPResponse QueueAndFetch(JObject agent, string job)
        {
            Stub.Call("/stub/jobs", HttpRequestMethod.Post, new Dictionary<string, string> { { "AGENTID", (string)agent["AGENTID"] }, { "JOB", job } });
            return ServerUtilsWithJSONResponse.FetchJobs((string)agent["AUTHTOKEN"], (string)agent["AGENTID"]);
        }

        [Fact]
        public void FetchedFreezeHaltsTheAgent()
        {
            JObject agent = Stub.RegisterAgent();
            // The pair's Key says whether the job is a freeze, and Value holds HALTTIME as a
            // string.
            var freeze = OperationUtil.isFreezeAgentOperation(QueueAndFetch(agent, "{\"OPERATION\":\"FREEZE_AGENT\",\"HALTTIME\":\"5\"}"));
            Assert.True(freeze.Key);
            Assert.Equal("5", freeze.Value);
        }

        [Fact]
        public void FetchedPasswordResetIsRunAndItsResultReported()
        {
            JObject agent = Stub.RegisterAgent();
            PMPResponse jobs = QueueAndFetch(agent, "{\"OPERATION\":\"RESET_PASSWORD\",\"ACCOUNTNAME\":\"svc\",\"PASSWORD\":\"New-Pass1!\"}");
            Assert.False(OperationUtil.isFreezeAgentOperation(jobs).Key);
            // The job ID is assigned by the server, so it is read from the fetched job.
            string jobId = (string)jobs.details[0]["JOBID"];

            WindowsUtils.ProcessJobString((string)agent["AGENTID"], jobs, (string)agent["AUTHTOKEN"]);

            JToken result = Stub.State["jobstatus"].Single(r => (string)r["JOBID"] == jobId);
            Assert.Equal("RESET_PASSWORD", (string)result["OPERATION"]);
            // Setting a local password needs Windows (WinNT provider), so here the result is a failure.
            Assert.Equal("Failed", (string)result["STATUS"]);
            // Once the result is reported, the job is no longer handed out.
            Assert.Empty(ServerUtilsWithJSONResponse.FetchJobs((string)agent["AUTHTOKEN"], (string)agent["AGENTID"]).details);
        }

        [Fact]
        public void ServerRefusesAWrongToken()
        {
            JObject agent = Stub.RegisterAgent();
            PMPResponse refused = ServerUtilsWithJSONResponse.FetchJobs("wrong", (string)agent["AGENTID"]);
            Assert.False(refused.IsSuccess);
            Assert.Equal("Invalid authtoken or agent.", refused.Message);
            // The service's own authentication check gives false for the same refused token.
            Assert.False(ServiceUtils.AuthenticateAgent("wrong", (string)agent["AGENTID"]));
        }

        static long NextInterval()
        {
            // A new AgentService each call; the delay depends only on the static AgentDetails
            // values set by the test.
            return (long)typeof(AgentService).GetMethod("GetNextBatchDelayMs", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new AgentService(), null);
        }

        [Fact]
        public void NextIntervalIsTheBatchSlotWhenBatchesAreSetElseTheSchedule()
        {
            AgentDetails.ScheduleInterval = "30";
            AgentDetails.TotalBatchCount = 0;
            // With no batches, the delay is ScheduleInterval in seconds times 1000: "30" gives
            // 30000.
            Assert.Equal(30000, NextInterval());

            AgentDetails.TotalBatchCount = 10;
            AgentDetails.BatchNumber = 3;
            long delay = NextInterval();
            // Adding the delay to the current time gives the moment of the next run; its position
            // within a 10000 ms cycle is its slot.
            long slot = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + delay) % 10000;
            // The delay is never zero and at most one 10000 ms cycle.
            Assert.InRange(delay, 1, 10000);
            // For batch 3 of 10 the check accepts slots from 2900 to 3150 in that cycle, which
            // leaves room for the time between the call and this line.
            Assert.InRange(slot, 2900, 3150);
            // Reset so later tests fall back to the schedule interval.
            AgentDetails.TotalBatchCount = 0;
        }
    }
}
