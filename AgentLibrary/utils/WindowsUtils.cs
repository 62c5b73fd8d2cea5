/*
 * Lists local accounts through WMI, sets local passwords through the WinNT directory provider, and
 * runs server jobs. ProcessJobString walks the server's job array and calls ChangePassword for
 * each RESET_PASSWORD job. It posts one status per job back to the server, so a failed or unknown
 * job is still reported.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Management;
using System.Text.RegularExpressions;
using AgentLibrary.ApplicationData;
using DotNetWindows;
using Newtonsoft.Json.Linq;
using PmpSdk;
using PmpSdk.Enumerators;

namespace AgentLibrary.utils
{
    public static class WindowsUtils
    {
        /// <summary>
        /// This machine's local user accounts (WMI), keeping those whose name matches AccountFilter
        /// and, unless FetchDisabledAccount is set, those that are enabled. Empty where WMI is
        /// missing.
        /// </summary>
        public static List<string> GetUserAccountsofLocalMachine()
        {
            var accounts = new List<string>();
            try
            {
                ManagementScope scope = new PamOperation().WMIConnect("localhost", null, "");
                // A null scope ends the listing early with an empty list.
                if (scope == null)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Unable to list the local accounts: WMI is not available.");
                    return accounts;
                }
                var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT Name, Disabled FROM Win32_UserAccount WHERE LocalAccount = True"));
                foreach (ManagementObject account in searcher.Get())
                {
                    string name = account["Name"].ToString();
                    // Disabled accounts pass only when FetchDisabledAccount is set. The filter is
                    // an unanchored regular expression, so "svc" keeps "mysvc01", and an empty
                    // filter keeps every name.
                    if ((AgentDetails.FetchDisabledAccount || !(bool)account["Disabled"])
                        && (String.IsNullOrEmpty(AgentDetails.AccountFilter) || Regex.IsMatch(name, AgentDetails.AccountFilter)))
                    {
                        accounts.Add(name);
                    }
                }
            }
            catch (Exception e)
            {
                // An invalid filter pattern or a WMI failure lands here, and the names collected
                // before the failure are still returned.
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Unable to list the local accounts: " + e.Message);
            }
            return accounts;
        }

        /// <summary>Sets a local account's password; throws when it cannot.</summary>
        public static void ChangePassword(string account, string password)
        {
            using (var user = new DirectoryEntry("WinNT://" + Environment.MachineName + "/" + account + ",user"))
            {
                // SetPassword sets the new password without the old one. An error from the invoked
                // method arrives wrapped in another exception, which ProcessJobString unwraps.
                user.Invoke("SetPassword", password);
                user.CommitChanges();
            }
        }

        /// <summary>Runs each fetched job and reports its result to the server.</summary>
        public static void ProcessJobString(string agentId, PMPResponse jobResponse, string authtoken)
        {
            // Details that are not a JSON array count as no jobs, so nothing runs and nothing is
            // reported.
            foreach (JToken job in jobResponse.details as JArray ?? new JArray())
            {
                string operation = (string)job["OPERATION"];
                string status = "Success", message;
                try
                {
                    if ("RESET_PASSWORD".Equals(operation))
                    {
                        ChangePassword((string)job["ACCOUNTNAME"], (string)job["PASSWORD"]);
                        message = "Password changed for " + job["ACCOUNTNAME"];
                    }
                    else
                    {
                        status = "Failed";
                        message = "Unsupported operation " + operation;
                    }
                }
                catch (Exception e)
                {
                    status = "Failed";
                    // The inner exception carries the provider's own message when Invoke wrapped
                    // it.
                    message = (e.InnerException ?? e).Message;
                }
                LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("Job {0} {1}: {2} - {3}", job["JOBID"], operation, status, message));
                // The reply to the status post is not checked. Call returns a failed response
                // instead of throwing, so one lost report does not stop the remaining jobs.
                ServerUtilsWithJSONResponse.Call(authtoken, "/api/agent/jobstatus", HttpRequestMethod.Post, new Dictionary<string, string>
                {
                    { "AGENTID", agentId }, { "JOBID", (string)job["JOBID"] }, { "OPERATION", operation }, { "STATUS", status }, { "MESSAGE", message }
                });
            }
        }
    }
}
