/*
 * Runs the agent as a Windows service. At start it loads the install path, an optional conf file,
 * the auth token, the agent id and the feature flags, authenticates the agent with the server and,
 * when password reset is on, uploads the local user accounts. A one-shot timer then drives a
 * polling loop. Each tick fetches jobs with the stored token and agent id, then either processes
 * them or pauses for a server-given number of minutes, and arms the timer again. The authtoken and
 * agentId fields are written only by the start methods and are read by every tick.
 */
using AgentLibrary.utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using AgentLibrary.ApplicationData;
using System.IO;

namespace PMPAgentServiceProject
{
    public class AgentService : ServiceBase
    {
        /// <summary>
        /// Read from the registry and trimmed during start, then passed with each server call made
        /// by the start methods and the tick.
        /// </summary>
        private String authtoken;
        private String agentId;
        private String resourceId;
        /// <summary>
        /// Created in InitializeComponent and released in Dispose(true).
        /// </summary>
        private IContainer components;
        /// <summary>
        /// OnStart hooks the handler to this timer and arms it first; OnElapsedTime arms it again
        /// after each tick.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();

        public AgentService()
        {
            InitializeComponent();
        }

        internal void DebugStart()
        {
            // OnStart never reads its args, so null is enough. Exceptions that would fail a real
            // start reach the caller here.
            this.OnStart(null);
        }

        internal void DebugRunning()
        {
            // Runs the start steps without hooking the timer, then one tick directly. No Elapsed
            // handler is attached on this path, so the timer that the tick arms again calls
            // nothing and only this one fetch runs.
            this.OnStartWithoutTimer();
            this.OnElapsedTime(null, null);
        }

        /// <summary>
        /// Makes the same checks as OnStart but reports failures only by logging. OnStop just
        /// writes a log line, so each failure branch lets the method end without throwing.
        /// </summary>
        internal void OnStartWithoutTimer()
        {

            try
            {
                RegistryUtils.GetInstallationPathinRegistry();
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Service started at " + DateTime.Now + ".");
                // Load agent config details from the conf file
                if (File.Exists(AppData.AgentConfFilePath))
                {
                    AgentUtil.LoadAgentConf();
                }
                KeyValuePair<bool, string> fetchAuthtoken = RegistryUtils.GetAuthtokenFromRegistry();
                agentId = RegistryUtils.GetValueFromRegistry("AGENTID");
                resourceId = RegistryUtils.GetValueFromRegistry("RESOURCEID");
                // Boolean.Parse accepts only "True" or "False" (any case, surrounding spaces
                // allowed). A missing value (null) or any other text throws and lands in the catch
                // below.
                Features.isZTEnabled = Boolean.Parse(RegistryUtils.GetValueFromRegistry("ISZTENABLED"));
                Features.isPasswordResetenabled = Boolean.Parse(RegistryUtils.GetValueFromRegistry("ISPASSWORDRESETENABLED"));
                Features.isSSPEEnabled = Boolean.Parse(RegistryUtils.GetValueFromRegistry("ISSSPEENABLED"));
                // Both a failed registry read and a missing agent id end the start here; the token
                // text itself is checked separately below.
                if (!fetchAuthtoken.Key || agentId == null)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Exited while fetching authtoken.");
                    OnStop();
                }

                else
                {
                    
                    authtoken = fetchAuthtoken.Value;
                    
                    if (!String.IsNullOrEmpty(authtoken))
                    {

                        authtoken = authtoken.Trim();
                        
                        LogUtil.Log(LogUtil.LOGLEVELINFO,
                                "Authtoken fetched successfully from registry.");
                        
                        if (ServiceUtils.AuthenticateAgent(authtoken, agentId))
                        {
                            LogUtil.Log(LogUtil.LOGLEVELINFO,
                                    "Agent Authenticated.");
                            if (Features.isPasswordResetenabled)
                            {
                                LogUtil.Log(LogUtil.LOGLEVELINFO,
                                    "Calling ADD_USER_ACCOUNT.");

                                var o = WindowsUtils.GetUserAccountsofLocalMachine();
                                // An empty account list skips both the upload and
                                // UpdateuserAddTime. A failure of either call is only logged, and
                                // startup carries on.
                                if (o.Count == 0)
                                {
                                    LogUtil.Log(LogUtil.LOGLEVELINFO,
                                        "NO accounts found for the given criteria.");
                                }
                                else
                                {
                                    if (!ServiceUtils.AddAccounts(authtoken, agentId, o))
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO,
                                            "Some accounts failed to add into the resource.");
                                    }
                                    if (!AgentLibrary.utils.ServerUtils.UpdateuserAddTime(authtoken))
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO,
                                        "UpdateUserAddTime Request failed.");
                                    }
                                }

                                LogUtil.Log(LogUtil.LOGLEVELINFO,
                                "ADD_USER_ACCOUNT finished.");
                            }
                            LogUtil.Log(LogUtil.LOGLEVELINFO,
                                        "Going to start the Fetch Job.");

                        }
                        else
                        {
                            LogUtil.Log(LogUtil.LOGLEVELINFO,
                                    "Agent Authentication failed.");
                            OnStop();
                        }
                    }
                    else
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO,
                                "Exited while checking authtoken for null.");
                        OnStop();
                    }
                }
            }
            catch (Exception)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO,
                                "Agent failed.");
                OnStop();
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {

                // Same registry and conf steps as OnStartWithoutTimer, but each failure branch
                // below throws after logging, so the service host sees the start fail.
                RegistryUtils.GetInstallationPathinRegistry();
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Service started at " + DateTime.Now + ".");
                // Load agent config details from the conf file
                if (File.Exists(AppData.AgentConfFilePath))
                {
                    AgentUtil.LoadAgentConf();
                }
                KeyValuePair<bool, string> fetchAuthtoken = RegistryUtils.GetAuthtokenFromRegistry();
                agentId = RegistryUtils.GetValueFromRegistry("AGENTID");

                resourceId = RegistryUtils.GetValueFromRegistry("RESOURCEID");
                Features.isZTEnabled = Boolean.Parse(RegistryUtils.GetValueFromRegistry("ISZTENABLED"));
                Features.isPasswordResetenabled = Boolean.Parse(RegistryUtils.GetValueFromRegistry("ISPASSWORDRESETENABLED"));
                Features.isSSPEEnabled = Boolean.Parse(RegistryUtils.GetValueFromRegistry("ISSSPEENABLED"));

                if (!fetchAuthtoken.Key || agentId == null)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Exited while fetching authtoken.");
                    OnStop();
                    throw new InvalidOperationException("Exited while fetching authtoken.");
                }

                else
                {
                    authtoken = fetchAuthtoken.Value;
                    if (!String.IsNullOrEmpty(authtoken))
                    {

                        authtoken = authtoken.Trim(); 
                        
                        LogUtil.Log(LogUtil.LOGLEVELINFO,
                                "Authtoken fetched successfully from registry.");
                        
                        if (ServiceUtils.AuthenticateAgent(authtoken, agentId))
                        {
                            // Unlike OnStartWithoutTimer, the "Agent Authenticated" line is logged
                            // here only when password reset is on.
                            if (Features.isPasswordResetenabled) {
                                LogUtil.Log(LogUtil.LOGLEVELINFO,
                                        "Agent Authenticated.");

                                LogUtil.Log(LogUtil.LOGLEVELINFO,
                                    "Calling ADD_USER_ACCOUNT.");

                                var o = WindowsUtils.GetUserAccountsofLocalMachine();
                                if (o.Count == 0)
                                {
                                    LogUtil.Log(LogUtil.LOGLEVELINFO,
                                        "NO accounts found for the given criteria.");
                                }
                                else
                                {
                                    if (!ServiceUtils.AddAccounts(authtoken, agentId, o))
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO,
                                            "Some accounts failed to add into the resource.");
                                    }
                                    if (!AgentLibrary.utils.ServerUtils.UpdateuserAddTime(authtoken))
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO,
                                        "UpdateUserAddTime Request failed.");
                                    }
                                }

                                LogUtil.Log(LogUtil.LOGLEVELINFO,
                                "ADD_USER_ACCOUNT finished.");
                        }
                            LogUtil.Log(LogUtil.LOGLEVELINFO,
                                        "Going to start the Fetch Job.");

                        }
                        else
                        {
                            LogUtil.Log(LogUtil.LOGLEVELINFO,
                                    "Agent Authentication failed.");
                            OnStop();
                            throw new InvalidOperationException("Agent Authentication failed.");
                        }
                    }
                    else
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO,
                                "Exited while checking authtoken for null.");
                        OnStop();
                        throw new InvalidOperationException("Exited while checking authtoken for null.");
                    }
                }
                // Reached only when the agent authenticated; the branches above that call OnStop
                // throw, so the start fails.
                timer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnElapsedTime);
                // With AutoReset off, ticks cannot overlap, because the timer is armed again only
                // when the handler finishes.
                timer.AutoReset = false;

                // Default 1 minute interval if the value is null in the conf file.
                double freq = 60000;
                
                if (AgentDetails.ScheduleInterval != null)
                {
                    try
                    {
                        // The conf value is in seconds: "30" gives 30000 ms. Text that
                        // Double.Parse rejects keeps the 60000 default; a negative number parses
                        // and fails later when Interval is set.
                        freq = Double.Parse(AgentDetails.ScheduleInterval) * 1000;
                    }
                    catch
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Invalid ScheduleInterval in the Agent.conf. The value is set to default(60 seconds).\n");
                    }
                }
                // Timer.Interval throws ArgumentException for zero or negative values, so "0" in
                // the conf ends in the outer catch, and the start fails.
                timer.Interval = freq;
                // With AutoReset off, Elapsed fires once freq ms from here, and each tick arms the
                // timer again as it ends.
                timer.Enabled = true;

            }
            catch (Exception ex)
            {

                // Logs the exception, then its stack trace at debug level, before rethrowing.
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Service crashed - " + ex);
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Service crashed - " + ex.StackTrace);
                // The start fails rather than leave a running service that never polls.
                throw;
            }
        }

        /// <summary>
        /// Only logs. It neither stops the timer nor ends the process, so calling it from the start
        /// paths has no effect beyond the log line.
        /// </summary>
        protected override void OnStop()
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO, "Service stopped at " + DateTime.Now);
        }   

        /// <summary>
        /// Handles one poll. It fetches jobs, works out the next wait, runs the jobs or halts, and
        /// always leaves the timer armed for the next tick.
        /// </summary>
        private void OnElapsedTime(object source, ElapsedEventArgs e)
        {
            try
            {

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Fetchjob started at " + DateTime.Now);

                // Uses the token and agent id saved at start. If this call throws, control goes to
                // the catch, and the finally arms the timer again with its old interval.
                var response = ServerUtilsWithJSONResponse.FetchJobs(authtoken, agentId);
                // Returning early arms the timer again with its current interval, so the next
                // poll comes one interval later.
                if (!response.IsSuccess)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Fetchjob failed at " + DateTime.Now);
                    LogUtil.Log(LogUtil.LOGLEVELINFO, response.Message);
                    return;
                }

                // Default freq 60 seconds
                var freq = 60000.0;               
                if (AgentDetails.ScheduleInterval != null)
                {
                    try
                    {
                        // Recomputed on every successful tick. A halt interval set by one tick
                        // therefore lasts for one wait only, and the next successful tick returns
                        // to the conf interval.
                        freq = Double.Parse(AgentDetails.ScheduleInterval) * 1000;
                    }
                    catch 
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Invalid ScheduleInterval in the Agent.conf. The value is set to default(60 seconds).\n");
                    }
                }

                // The timer is stopped before the jobs run, so the next wait is counted from the
                // end of the work, not from the fetch.
                timer.Stop();
                timer.Enabled = false;

                var freezeAgent = OperationUtil.isFreezeAgentOperation(response);
                // A freeze response replaces job processing for this tick; its jobs are not run.
                if (freezeAgent.Key)
                {
                    var time = freezeAgent.Value;
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent Halted for " + time + " minutes");
                    // The halt is given in minutes: "5" gives 5 * 60 * 1000 = 300000 ms.
                    // Non-numeric text throws here, and the catch leaves the old interval in
                    // place.
                    freq = Double.Parse(time) * 60 * 1000;
                }
                else 
                {
                    // Runs the fetched jobs on this timer thread, so a long job delays the next
                    // poll by its full length.
                    WindowsUtils.ProcessJobString(agentId, response, authtoken);
                }
                // Applies either the conf interval or the halt length computed above.
                timer.Interval = freq;
                timer.Enabled = true;
                timer.Start();


                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Fetchjob completed at " + DateTime.Now);
            }
            catch (Exception ex)
            {
               // Exceptions are logged and swallowed so that the timer thread survives and polling
               // continues.
               LogUtil.Log(LogUtil.LOGLEVELINFO, "Error occured in agent Service");
               LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Service crashed - " + ex.StackTrace);
            }
            finally
            {
                // Every way out of a tick, including a failure after the timer was stopped, arms
                // the next one.
                timer.Enabled = true;
            }
        }

        /// <summary>
        /// Releases the container created in InitializeComponent only on an explicit Dispose. The
        /// timer is not added to that container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container that Dispose releases and sets the name that ServiceBase reports
        /// for this service.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "TestService";
        }
    }
}
