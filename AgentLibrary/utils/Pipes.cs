using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PmpSdk;
using PmpSdk.Enumerators;

namespace AgentLibrary.utils
{
    /// <summary>
    /// The service's side of the self-service elevation pipe. Creating it starts it. Each
    /// connection carries one request line {"path", "body"} and gets one answer line
    /// {"status", "message", "data": {"details": …}} built from the server's reply.
    /// </summary>
    public class ServerPipe
    {
        public const string PipeName = "PAM360SSPEPipe";

        public ServerPipe()
        {
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (true)
            {
                try
                {
                    var pipe = CreatePipe();
                    pipe.WaitForConnection();
                    Task.Run(() => Serve(pipe));
                }
                catch (Exception e)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Self service elevation pipe failed: " + e.Message);
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// On Windows a pipe the service creates lets other users only read, so the logged-in
        /// users who run the elevator are given read and write.
        /// </summary>
        private static NamedPipeServerStream CreatePipe()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
            }
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
        }

        private static void Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            using (var reader = new StreamReader(pipe))
            using (var writer = new StreamWriter(pipe) { AutoFlush = true })
            {
                try
                {
                    JObject request = JObject.Parse(reader.ReadLine());
                    writer.WriteLine(Answer((string)request["path"], (string)request["body"]).ToString(Formatting.None));
                }
                catch (Exception e)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Self service elevation request failed: " + e.Message);
                }
            }
        }

        internal static JObject Answer(string path, string body)
        {
            string url = path == "/sspe-configuration" ? "/api/agent/sspe" : path == "/sspe-update" ? "/api/agent/sspe/update" : null;
            if (url == null)
            {
                return new JObject { { "status", false }, { "message", "Unknown request " + path } };
            }
            PMPResponse response = ServerUtilsWithJSONResponse.CallAsAgent(url, HttpRequestMethod.Post, new Dictionary<string, string> { { "INPUT_DATA", body } });
            var answer = new JObject { { "status", response.IsSuccess }, { "message", response.Message } };
            if (response.IsSuccess && response.details != null)
            {
                answer["data"] = new JObject { { "details", response.details } };
            }
            return answer;
        }
    }

    /// <summary>The elevator's side of the self-service elevation pipe.</summary>
    public class ClientPipe
    {
        /// <summary>
        /// Connects and writes the request before it returns, so the request is sent even when the
        /// caller exits at once. The answer line comes later; faults on a failed connection or after timeoutMs.
        /// </summary>
        public Task<string> RequestAsync(string path, string body, int timeoutMs)
        {
            var pipe = new NamedPipeClientStream(".", ServerPipe.PipeName, PipeDirection.InOut);
            try
            {
                pipe.Connect(timeoutMs);
                new StreamWriter(pipe) { AutoFlush = true }.WriteLine(new JObject { { "path", path }, { "body", body } }.ToString(Formatting.None));
            }
            catch (Exception e)
            {
                pipe.Dispose();
                return Task.FromException<string>(e);
            }
            Task<string> request = Task.Run(() =>
            {
                using (pipe)
                {
                    return new StreamReader(pipe).ReadLine() ?? throw new IOException("The agent service closed the pipe without an answer.");
                }
            });
            return Task.WhenAny(request, Task.Delay(timeoutMs)).ContinueWith(t => t.Result == request ? request.Result : throw new TimeoutException("The agent service did not answer in time."));
        }
    }
}
