using System.ServiceProcess;
using System.Timers;
using System.Linq;
using AgentLibrary.utils;
using AgentLibrary.common;
using System;
using System.Threading;
using PmpSdk;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.Security.Cryptography;
using static AgentLibrary.RegMgmtConstants;
using System.Collections.Generic;
using AgentLibrary;
using System.Diagnostics;
using System.Threading.Tasks;

namespace PMPAgentServiceProject
{
    public class AgentService : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Elapsed is wired up only in OnStart. The timer fires once each time it is armed, and
        /// OnElapsedTime re-arms it when it ends, whatever happened, so ticks do not overlap.
        /// </summary>
        System.Timers.Timer timer = new System.Timers.Timer();
        private string authtoken;
        private string agentId;

        private string resourceId;
        private Task KMPAgentTask;
        /// <summary>
        /// Guards the check and the start of KMPAgentTask, which can run on different thread-pool
        /// threads from one tick to the next.
        /// </summary>
        private static readonly object KmpLock = new object();

        ServerPipe _serverPipe = new ServerPipe();
        public AgentService()
        {
            InitializeComponent();
        }


        internal void DebugStart()
        {
            OnStart(null);
        }

        /// <summary>
        /// Runs startup and one fetch inline. Elapsed has no handler on this path, so the re-arm
        /// inside OnElapsedTime schedules nothing further.
        /// </summary>
        internal void DebugRunning()
        {
            InitLogger();
            OnStartWithoutTimer();
            OnElapsedTime(null, null);
        }

        /// <summary>
        /// Any failure here is swallowed, so startup goes on without a log file.
        /// </summary>
        private void InitLogger()
        {
            try
            {
                if (ApplicationData.InstallationData.InstallationPath == null)
                {
                    ApplicationData.InstallationData.InstallationPath = System.IO.Directory.GetCurrentDirectory();
                }
                // If the installation path is unset, the current working directory stands in for
                // it. Logs go to a "logs" folder beside that directory.
                string logPath = Path.Combine(ApplicationData.InstallationData.InstallationPath, "..", "logs");

                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                LogUtil.InitializeLogger(logPath, "agent_service.txt");
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Same startup sequence as OnStart, but without the signature check or the timer.
        /// </summary>
        internal void OnStartWithoutTimer()
        {
            try
            {
                RegistryUtils.GetInstallationPathinRegistry();
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Service started at with upgraded service file " + DateTime.Now + ".");

                if (File.Exists(ApplicationData.AppData.AgentConfFilePath))
                {
                    AgentUtil.LoadAgentConf();
                }

                KeyValuePair<bool, string> pair = RegistryUtils.GetAuthtokenFromRegistry();
                agentId = RegistryUtils.GetValueFromRegistry(AGENTID);
                resourceId = RegistryUtils.GetValueFromRegistry(RESOURCEID);
                // Read ZT Toggle
                string zteValue = RegistryUtils.GetValueFromRegistry(ISZTENABLED);
                // bool.Parse accepts "true" or "false" in any case. Any other text throws into the
                // outer catch, which ends startup.
                if (zteValue != null)
                    ApplicationData.Features.isZTEnabled = bool.Parse(zteValue);
                // Read Password Reset Toggle
                string resetValue = RegistryUtils.GetValueFromRegistry(ISPASSWORDRESETENABLED);
                if (resetValue != null)
                    ApplicationData.Features.isPasswordResetenabled = bool.Parse(resetValue);
                string ssValue = RegistryUtils.GetValueFromRegistry(ISSSPEENABLED);
                if (ssValue != null)
                    ApplicationData.Features.isSSPEEnabled = bool.Parse(ssValue);
                // Read Certificate Toggle
                string certificateValue = RegistryUtils.GetValueFromRegistry(ISCERTIFICATEMODULEENABLED);
                if (certificateValue != null)
                    ApplicationData.Features.isCertificateModuleEnabled = bool.Parse(certificateValue);

                // Read Sensor Toggle
                object valIsSensorEnabled = RegistryUtils.GetObjectFromRegistry(SENSORISENABLED);
                // The value must be a DWORD, since another type throws on the cast. A missing
                // value means enabled.
                ApplicationData.Features.isSensorAgentEnabled = (valIsSensorEnabled == null ? 1 : (int)valIsSensorEnabled) == 1;

                // Read Sensor Keylogging Toggle
                object valIsSensorKeyLoggingEnabled = RegistryUtils.GetObjectFromRegistry(SENSORISKEYLOGGINGENABLED);
                // A missing value means disabled.
                ApplicationData.Features.isSensorKeyLoggingEnabled = (valIsSensorKeyLoggingEnabled == null ? 0 : (int)valIsSensorKeyLoggingEnabled) == 1;

                // Both the token and the agent id are required before anything is sent to the
                // server.
                if (!pair.Key || agentId == null)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Exited while fetching authtoken.");
                    OnStop();
                }
                else
                {
                    authtoken = pair.Value;
                    if (!string.IsNullOrEmpty(authtoken))
                    {
                        authtoken = authtoken.Trim();
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Authtoken fetched successfully from registry.");
                        if (ServiceUtils.AuthenticateAgent(authtoken, agentId))
                        {
                            LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent Authenticated.");
                            // Local accounts are registered only when one of these features is on.
                            // Because the sensor defaults to on, this usually runs.
                            if (ApplicationData.Features.isPasswordResetenabled || ApplicationData.Features.isSensorAgentEnabled || ApplicationData.Features.isSensorKeyLoggingEnabled)
                            {
                                LogUtil.Log(LogUtil.LOGLEVELINFO, "Calling ADD_USER_ACCOUNT.");

                                List<string> users = WindowsUtils.GetUserAccountsofLocalMachine();
                                // With an empty list nothing is sent, and UpdateuserAddTime is
                                // skipped as well.
                                if (users.Count == 0)
                                {
                                    LogUtil.Log(LogUtil.LOGLEVELINFO, "NO accounts found for the given criteria.");
                                }
                                else
                                {
                                    // Partial failures are only logged, and startup continues.
                                    if (!ServiceUtils.AddAccounts(authtoken, agentId, users))
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Some accounts failed to add into the resource.");
                                    }

                                    if (!ServerUtils.UpdateuserAddTime(authtoken))
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, "UpdateUserAddTime Request failed.");
                                    }
                                }
                                LogUtil.Log(LogUtil.LOGLEVELINFO, "ADD_USER_ACCOUNT finished.");
                            }

                            LogUtil.Log(LogUtil.LOGLEVELINFO, "Going to start the Fetch Job.");
                        }
                        else
                        {
                            LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent Authentication failed.");
                            OnStop();
                        }
                    }
                    else
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Exited while checking authtoken for null.");
                        OnStop();
                    }
                }
            }
            catch (Exception)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent failed.");
                OnStop();
            }
        }
        protected override void OnStart(string[] args)
        {
            try
            {
                InitLogger();
                RegistryUtils.GetInstallationPathinRegistry();
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Service started at with upgraded service file " + DateTime.Now + ".");

                if (File.Exists(ApplicationData.AppData.AgentConfFilePath))
                {
                    AgentUtil.LoadAgentConf();
                }

                KeyValuePair<bool, string> pair = RegistryUtils.GetAuthtokenFromRegistry();
                agentId = RegistryUtils.GetValueFromRegistry(AGENTID);
                resourceId = RegistryUtils.GetValueFromRegistry(RESOURCEID);
                // Read ZT Toggle
                string zteValue = RegistryUtils.GetValueFromRegistry(ISZTENABLED);
                // Text other than "true" or "false" throws into the outer catch, so the timer
                // below is never started.
                if (zteValue != null)
                    ApplicationData.Features.isZTEnabled = bool.Parse(zteValue);
                // Read Password Reset Toggle
                string resetValue = RegistryUtils.GetValueFromRegistry(ISPASSWORDRESETENABLED);
                if (resetValue != null)
                    ApplicationData.Features.isPasswordResetenabled = bool.Parse(resetValue);
                string ssValue = RegistryUtils.GetValueFromRegistry(ISSSPEENABLED);
                if (ssValue != null)
                    ApplicationData.Features.isSSPEEnabled = bool.Parse(ssValue);
                // Read Certificate Toggle
                string certificateValue = RegistryUtils.GetValueFromRegistry(ISCERTIFICATEMODULEENABLED);
                if (certificateValue != null)
                    ApplicationData.Features.isCertificateModuleEnabled = bool.Parse(certificateValue);

                // Read Sensor Toggle
                object valIsSensorEnabled = RegistryUtils.GetObjectFromRegistry(SENSORISENABLED);
                ApplicationData.Features.isSensorAgentEnabled = (valIsSensorEnabled == null ? 1 : (int)valIsSensorEnabled) == 1;

                // Read Sensor Keylogging Toggle
                object valIsSensorKeyLoggingEnabled = RegistryUtils.GetObjectFromRegistry(SENSORISKEYLOGGINGENABLED);
                ApplicationData.Features.isSensorKeyLoggingEnabled = (valIsSensorKeyLoggingEnabled == null ? 0 : (int)valIsSensorKeyLoggingEnabled) == 1;

                string error;
                if (!SecurityUtils.VerifyServiceAgentFileSignature(out error))
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Exited while validating signature");
                    OnStop();
                }

                if (!pair.Key || agentId == null)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Exited while fetching authtoken.");
                    OnStop();
                    throw new InvalidOperationException("Exited while fetching authtoken.");
                }
                else
                {
                    authtoken = pair.Value;
                    if (!string.IsNullOrEmpty(authtoken))
                    {
                        authtoken = authtoken.Trim();
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Authtoken fetched successfully from registry.");
                        if (ServiceUtils.AuthenticateAgent(authtoken, agentId))
                        {
                            if (ApplicationData.Features.isPasswordResetenabled || ApplicationData.Features.isSensorAgentEnabled || ApplicationData.Features.isSensorKeyLoggingEnabled)
                            {
                                LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent Authenticated.");
                                LogUtil.Log(LogUtil.LOGLEVELINFO, "Calling ADD_USER_ACCOUNT.");

                                List<string> users = WindowsUtils.GetUserAccountsofLocalMachine();
                                if (users.Count == 0)
                                {
                                    LogUtil.Log(LogUtil.LOGLEVELINFO, "NO accounts found for the given criteria.");
                                }
                                else
                                {
                                    if (!ServiceUtils.AddAccounts(authtoken, agentId, users))
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Some accounts failed to add into the resource.");
                                    }

                                    if (!ServerUtils.UpdateuserAddTime(authtoken))
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, "UpdateUserAddTime Request failed.");
                                    }
                                }
                                LogUtil.Log(LogUtil.LOGLEVELINFO, "ADD_USER_ACCOUNT finished.");
                            }

                            LogUtil.Log(LogUtil.LOGLEVELINFO, "Going to start the Fetch Job.");
                        }
                        else
                        {
                            LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent Authentication failed.");
                            OnStop();
                            throw new InvalidOperationException("Agent Authentication failed.");
                        }
                    }
                    else
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Exited while checking authtoken for null.");
                        OnStop();
                        throw new InvalidOperationException("Exited while checking authtoken for null.");
                    }
                }

                timer.Elapsed += new ElapsedEventHandler(OnElapsedTime);
                timer.AutoReset = false;
                // The default is 60000 ms. ScheduleInterval is in seconds, so "30" gives 30000. An
                // unparsable value keeps the default.
                double scheduleInterval = 60000;
                if (ApplicationData.AgentDetails.ScheduleInterval != null)
                {
                    try
                    {
                        scheduleInterval = double.Parse(ApplicationData.AgentDetails.ScheduleInterval) * 1000;
                    }
                    catch
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Invalid ScheduleInterval in the Agent.conf. The value is set to default(60 seconds).\n");
                    }
                }
                timer.Interval = scheduleInterval;
                // With AutoReset off, Elapsed fires once on a pool thread, and each tick arms the
                // timer again as it ends.
                timer.Enabled = true;
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Service crashed - " + e);
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Service crashed - " + e.StackTrace);
                // A start that cannot go on fails, so the service does not run without a timer or
                // poll with a missing or refused token.
                throw;
            }
        }

        /// <summary>
        /// This only logs. A failing OnStart calls it and then throws, so the start fails and no
        /// timer runs.
        /// </summary>
        protected override void OnStop()
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO, "Service stopped at " + DateTime.Now);
        }

        private void OnElapsedTime(object source, ElapsedEventArgs e)
        {
            try
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Fetchjob started at " + DateTime.Now);
                string error;

                // The signature is re-checked on every tick. On failure the tick is skipped, and
                // the timer is armed again at its current interval.
                if (!SecurityUtils.VerifyServiceAgentFileSignature(out error))
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Fetchjob failed while validating signature");
                    return;
                }

                ElevateTrayUtil.DoElevateAndDelegateJobs();

                PMPResponse jobResponse = ServerUtilsWithJSONResponse.FetchJobs(authtoken, agentId);
                // A failed fetch returns before the timer is stopped, so the next attempt comes at
                // the existing interval.
                if (jobResponse == null || !jobResponse.IsSuccess)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Fetchjob failed at " + DateTime.Now);
                    LogUtil.Log(LogUtil.LOGLEVELINFO, jobResponse?.Message ?? "jobResponse is null");
                    return;
                }

                // Stopping here keeps a long job run from overlapping the next tick.
                timer.Stop();
                timer.Enabled = false;

                double scheduleInterval = 60000;
                KeyValuePair<bool, string> pair = OperationUtil.isFreezeAgentOperation(jobResponse);
                if (pair.Key)
                {
                    string halttime = pair.Value;
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent Halted for " + halttime + " minutes");
                    // The halt is given in minutes, so "5" becomes 300000 ms. No jobs are
                    // processed during a halt.
                    scheduleInterval = double.Parse(halttime) * 60 * 1000;
                }
                else
                {
                    WindowsUtils.ProcessJobString(agentId, jobResponse, authtoken);
                    if (ApplicationData.Features.isCertificateModuleEnabled)
                    {
                        // At most one certificate component run exists at a time, and ticks that
                        // come while it runs skip it. Exceptions are logged inside the task
                        // because nothing awaits it.
                        lock (KmpLock)
                        {
                            if (KMPAgentTask == null || KMPAgentTask.IsCompleted)
                            {
                                KMPAgentTask = Task.Run(() =>
                                {
                                    try
                                    {
                                        AgentInstaller.Utils.KMPManager.InvokeKMPComponent();
                                    }
                                    catch (Exception ex)
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Failed Invoking KMP component " + ex.Message + "\n" + ex.InnerException + "\n" + ex.StackTrace);
                                    }
                                });
                            }
                        }
                    }
                    // Batch slots take precedence over ScheduleInterval.
                    if (ApplicationData.AgentDetails.TotalBatchCount > 0)
                    {
                        scheduleInterval = GetNextBatchDelayMs();
                    }
                    else if (ApplicationData.AgentDetails.ScheduleInterval != null)
                    {
                        scheduleInterval = double.Parse(ApplicationData.AgentDetails.ScheduleInterval) * 1000;
                    }
                }

                timer.Interval = scheduleInterval;
                timer.Enabled = true;
                timer.Start();
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Fetchjob completed at " + DateTime.Now);
            }
            catch (Exception er)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Error occured in agent Service");
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Service crashed - " + er.StackTrace);
            }
            finally
            {
                // Every way out of a tick, including a failure after the timer was stopped, arms
                // the next one.
                timer.Enabled = true;
            }
        }

        /// <summary>
        /// Works out the wait until this agent's batch slot. A cycle lasts TotalBatchCount seconds,
        /// the slot starts BatchNumber seconds into it, and 0–50 ms of jitter is added. Example:
        /// count 10 gives cycleMs 10000. At nowMs 1000023500 the cycle started at 1000020000. Slot
        /// 3 with jitter 20 gives 1000023020, which has already passed, so the target moves to
        /// 1000033020 and the wait is 9520 ms. Slot 7 would wait 3520 ms.
        /// </summary>
        private long GetNextBatchDelayMs()
        {
            try
            {
                // With no batch slots the plain interval in seconds applies. If that interval is
                // missing or invalid, a zero count makes the division below throw and the catch
                // returns 60000 ms.
                if (ApplicationData.AgentDetails.TotalBatchCount <= 0 &&
                    ApplicationData.AgentDetails.ScheduleInterval != null)
                {
                    try
                    {
                        return (long)(double.Parse(ApplicationData.AgentDetails.ScheduleInterval) * 1000);
                    }
                    catch
                    {
                        LogUtil.Log(
                            LogUtil.LOGLEVELINFO,
                            "Invalid ScheduleInterval in the Agent.conf. The value is set to default(60 seconds).\n");
                    }
                }

                // Cycles are aligned to the Unix epoch, so agents with the same count share cycle
                // boundaries whatever time they started.
                long nowMs = DateTimeOffset
                    .UtcNow
                    .ToUnixTimeMilliseconds();

                long cycleMs = ApplicationData.AgentDetails.TotalBatchCount * 1000L;

                // start of current cycle
                long currentCycleStartMs =
                    (nowMs / cycleMs) * cycleMs;

                // jitter (0–50 ms recommended)
                const int jitterWindowMs = 50;

                // The upper bound is exclusive, so jitter ranges from 0 to 50 inclusive.
                int jitterMs = ThreadSafeRandom.Next(
                    0,
                    jitterWindowMs + 1);

                // next execution time
                long nextExecutionMs =
                    currentCycleStartMs +
                    (ApplicationData.AgentDetails.BatchNumber * 1000L)
                    + jitterMs;

                // schedule into next cycle if needed
                if (nextExecutionMs <= nowMs)
                {
                    // This slot has already passed in the current cycle, so aim for the same slot
                    // in the next one.
                    nextExecutionMs += cycleMs;
                }

                long delayMs = nextExecutionMs - nowMs;

                LogUtil.Log(
                    LogUtil.LOGLEVELINFO,
                    $"Batch={ApplicationData.AgentDetails.BatchNumber}, " +
                    $"Cycle={ApplicationData.AgentDetails.TotalBatchCount}, " +
                    $"Wait={delayMs} ms");

                // safety fallback
                if (delayMs <= 0 || delayMs > cycleMs)
                {
                    // A wait that is not positive or longer than a full cycle falls back to 60000
                    // ms. This happens, for example, when BatchNumber is twice TotalBatchCount.
                    return 60000;
                }

                return delayMs;
            }
            catch
            {
                // Any failure, including a zero cycle length, also gives 60000 ms.
                return 60000;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = "TestService";
        }
    }
}
