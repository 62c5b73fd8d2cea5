/*
 * Splits elevation between the user's tray and the service. The tray side sends the ticket and
 * reads the status, and the service side grants and revokes group membership. The Elevations
 * registry key is the state they share: DoElevateAndDelegateJobs writes it and ElevationStatus
 * reads it. Within one tick, expired entries are revoked before new grants are applied. So a user
 * whose old grant ended and who has a new approval finishes the tick in the groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using AgentLibrary.ApplicationData;
using DotNetWindows;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PmpSdk;
using PmpSdk.Enumerators;
using static AgentLibrary.RegMgmtConstants;

namespace AgentLibrary.utils
{
    /// <summary>
    /// Ticket-based elevation. The tray asks the server (ElevateUserJob); on its tick the service
    /// fetches the approved requests, adds the user to AgentDetails.ElevateGroups, records the
    /// expiry (Unix ms) under the Elevations key, removes the user again once it has passed, and
    /// tells the user's tray over the pipe PAM360ElevateNotifyPipe@&lt;user&gt;.
    /// </summary>
    public static class ElevateTrayUtil
    {
        /// <summary>
        /// Appending the user name gives each user's tray a separate pipe for Notify to reach.
        /// </summary>
        public const string NotifyPipePrefix = "PAM360ElevateNotifyPipe@";

        public static string getCurrentUser()
        {
            // This is the account running this process, so the request is made for the tray's own
            // user.
            return Environment.UserName;
        }

        /// <summary>"true" when the server accepted the ticket, else the text to show.</summary>
        public static string ElevateUserJob(string ticketId)
        {
            // Sent as the agent, with the tray process's user and the trimmed ticket.
            PMPResponse response = ServerUtilsWithJSONResponse.CallAsAgent("/api/agent/elevate", HttpRequestMethod.Post,
                new Dictionary<string, string> { { "USERNAME", getCurrentUser() }, { "TICKETID", ticketId.Trim() } });
            return response.IsSuccess ? "true" : response.Message;
        }

        /// <summary>The recorded expiry in Unix ms, or -1 when the user is not elevated.</summary>
        public static long ElevationStatus(string user)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ELEVATIONS_REGISTRY_PATH))
                {
                    object expiry = key?.GetValue(user);
                    // An expiry at or before now gives -1 even while its value is still in the
                    // registry, since removal waits for the service's next tick.
                    return expiry != null && long.Parse(expiry.ToString()) > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ? long.Parse(expiry.ToString()) : -1;
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Unable to read the elevation status: " + e.Message);
                return -1;
            }
        }

        public static void DoElevateAndDelegateJobs()
        {
            // An empty group list makes every new grant below fail, since nothing could be added.
            string groups = String.Join(",", AgentDetails.ElevateGroups ?? new string[0]);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ELEVATIONS_REGISTRY_PATH))
            {
                // GetValueNames returns an array, so deleting values inside the loop does not
                // disturb it. A value equal to now counts as expired.
                foreach (string user in key.GetValueNames().Where(u => long.Parse(key.GetValue(u).ToString()) <= now))
                {
                    if (!ChangeGroups(user, groups, false))
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Elevation of " + user + " expired, but removing it failed; trying again on the next tick.");
                        // The value stays, so the same user is retried each tick until removal
                        // succeeds.
                        continue;
                    }
                    key.DeleteValue(user);
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Elevation of " + user + " expired.");
                    Notify(user, "Your elevated privileges have expired.");
                }

                PMPResponse response = ServerUtilsWithJSONResponse.CallAsAgent("/api/agent/elevations", HttpRequestMethod.Get, new Dictionary<string, string>());
                foreach (JToken elevation in response.details as JArray ?? new JArray())
                {
                    string user = (string)elevation["USERNAME"];
                    if (groups.Length > 0 && ChangeGroups(user, groups, true))
                    {
                        // DURATION is in minutes: 30 gives now + 30 × 60000 = now + 1,800,000 ms.
                        long expiry = now + (long)elevation["DURATION"] * 60000;
                        // Written as a string; ElevationStatus and the expiry check parse it back.
                        key.SetValue(user, expiry.ToString());
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Elevated " + user + " until " + expiry + ".");
                        Notify(user, "Your account is elevated until " + DateTimeOffset.FromUnixTimeMilliseconds(expiry).ToLocalTime().DateTime + ".");
                    }
                    else
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Elevation of " + user + " failed.");
                        Notify(user, "Your account could not be elevated.");
                    }
                }
            }
        }

        /// <summary>True when the user is now in (or, removing, out of) every group.</summary>
        private static bool ChangeGroups(string user, string groups, bool isAdd)
        {
            Dictionary<string, List<int>> result = new PamOperation().userToLocalGroup("localhost", null, "", user, groups, isAdd, "");
            // Success needs one result entry per comma-separated group, each with 1 at index 0 or
            // 1. For example, "A,B" needs two such entries.
            return result.Count == groups.Split(',').Length && result.Values.All(r => r[0] == 1 || r[1] == 1);
        }

        private static void Notify(string user, string message)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", NotifyPipePrefix + user, PipeDirection.Out))
                {
                    // Waits at most 2 s for the tray's pipe. A user without a running tray only
                    // produces a debug log line.
                    pipe.Connect(2000);
                    byte[] bytes = Encoding.UTF8.GetBytes(message);
                    pipe.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "No tray to notify for " + user + ": " + e.Message);
            }
        }
    }
}
