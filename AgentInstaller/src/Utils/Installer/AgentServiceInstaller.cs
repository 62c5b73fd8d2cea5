/*
 * Installs, reinstalls and uninstalls the agent as a Windows service, and reports the outcome as a
 * readable status string built up in a StringBuilder. Install and Reinstall check for the service
 * executable and apply command-line choices to the shared AgentDetails and Features state. They
 * then call the server in a fixed chain: Register returns follow-up URLs, and GetPolicy returns
 * details that are passed to RegisterDevice (Install) or RequestSecurityToken (Reinstall). The
 * values that come back are written to the registry, and the service is installed and started only
 * when that write reports success. The two _Deprecated methods instead fetch a single auth token
 * string, match it against known error markers and store it before installing or starting the
 * service. Uninstall stops a running service before removing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using Newtonsoft.Json.Linq;
using PmpSdk;
using Server = AgentLibrary.utils.ServerUtilsWithJSONResponse;

namespace AgentInstaller.Utils.Installer
{
    class AgentServiceInstaller
    {
        /// <summary>
        /// Checks for the executable and for an existing service, then fetches an auth token with
        /// the stored request parameter. A null or empty token adds nothing past the "Installing"
        /// line. A token containing one of four error markers adds that error. Any other token is
        /// stored, and the service is installed and started only if Features.isPasswordResetenabled
        /// is true.
        /// </summary>
        public static string Install_Deprecated()
        {
            StringBuilder sb = new StringBuilder();
            // File.Exists with a bare file name resolves against the process's current directory,
            // so this check passes only when the executable sits in the working directory.
            if (!File.Exists(ServiceData.ExeName))
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("{0} file is missing in the installation directory.", ServiceData.ExeName));
                return String.Format("{0} file is missing in the installation directory.", ServiceData.ExeName);
            }
            // An existing service blocks a fresh install, and the caller gets this message with
            // nothing changed.
            if (Win32ServiceInstaller.ServiceIsInstalled(ServiceData.ServiceName))
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "The agent is already installed. Kindly uninstall and try again.");
                return "Agent is already installed kindly uninstall and try again.";
            }
            LogUtil.Log(LogUtil.LOGLEVELINFO, "Installation Started.");
            sb.Append("Installing the Agent...\n");
            var authToken = ServerUtils.getAuthtoken(InstallationData.InstallationRequestParameter);
            if (!String.IsNullOrEmpty(authToken))
            {
                // Failures are reported inside the token string itself, so the markers are matched
                // by substring in this order and the first match wins. No match here means nothing
                // is written to the registry.
                if (authToken.Contains("ALREADY_AVAILABLE"))
                {
                    sb.Append("Agent already available in the server with a different user name. \n Use AgentInstaller.exe update <Agent_key>.");
                }
                else if (authToken.Contains("invalid user or installkey"))
                {
                    sb.Append("Invalid user or Invalid installation key");
                }
                else if (authToken.Contains("Invalid_Org_AgentKey"))
                {
                    sb.Append("Invalid Organization Agent Key\n");
                }
                else if (authToken.Contains("AUTHENTICATION_FAILED"))
                {
                    sb.Append("Agent authentication failed");
                }
                else
                {
                    // The install path is saved before the token and stays saved even if the token
                    // write below fails.
                    RegistryUtils.SaveInstallationPathInRegistry();
                    // The helper returns a success flag paired with a builder, and sb is replaced
                    // by that builder so the helper's messages reach the returned text.
                    var authtokenStatus = RegistryUtils.AddAgentAuthtokenInRegistry(sb, authToken);
                    sb = authtokenStatus.Value;
                    if (authtokenStatus.Key)
                    {
                        string installationPath = InstallationData.InstallationPath;
                        string exeName = ServiceData.ExeName;
                        // The service command line is the quoted executable path followed by the
                        // quoted installation folder as its argument. For C:\Agent and agent.exe
                        // this gives "C:\Agent\agent.exe"  "C:\Agent".
                        string binPath = string.Format("\"{0}\\{1}\"  \"{0}\"", installationPath, exeName);
                        try
                        {
                            if (Features.isPasswordResetenabled)
                            {
                                Win32ServiceInstaller.InstallAndStart(ServiceData.ServiceName, ServiceData.DisplayName, binPath, sb);
                            }
                        }
                        catch (Exception e2)
                        {
                            // Exceptions from the service step become part of the returned text
                            // instead of propagating.
                            sb.Append(e2.Message);
                        }
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Performs a fresh install in which each failing step appends its message and ends the
        /// chain. The service is therefore installed only when registration, the policy fetch,
        /// device registration and the registry write all succeed. Exceptions from the service step
        /// are caught and appended, while exceptions from the earlier server and registry calls are
        /// not caught here.
        /// </summary>
        public static string Install()
        {
            StringBuilder sb = new StringBuilder();
            // Same working-directory check as the older path, and it also runs before any server
            // contact.
            if (!File.Exists(ServiceData.ExeName))
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("{0} file is missing in the installation directory.", ServiceData.ExeName));
                return String.Format("{0} file is missing in the installation directory.", ServiceData.ExeName);
            }
            if (Win32ServiceInstaller.ServiceIsInstalled(ServiceData.ServiceName))
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "The agent is already installed. Kindly uninstall and try again.");
                return "Agent is already installed kindly uninstall and try again.";
            }
            // Applied before registering so that Features and AgentDetails already hold the
            // command-line values when they are read later in this method, for example
            // Features.isZTEnabled.
            TakeCommandLineChoices();

            LogUtil.Log(LogUtil.LOGLEVELINFO, "Installation Started.");
            sb.Append("Installing the Agent...\n");
            string installkey = InstallationData.InstallationKey;

            // The same installation key is sent to every server call in this chain.
            var response = Server.Register(installkey);


            if (response.IsSuccess)
            {
                sb.AppendLine(response.Message);

                // If any one of the three URLs is missing, the install ends with this message
                // before any further server call.
                if (response.details["GETPOLICYURL"] == null || response.details["REGISTERDEVICEURL"] == null || response.details["REQUESTSECURITYTOKENURL"] == null)
                {
                    sb.AppendLine("Failed to get the agent URLs during register.");
                }
                else
                {
                    string getPolicyURL = (string)response.details["GETPOLICYURL"];
                    string registerDeviceURL = (string)response.details["REGISTERDEVICEURL"];

                    var policyResponse = Server.GetPolicy(installkey, getPolicyURL);

                    if (policyResponse.IsSuccess)
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, policyResponse.Message);
                        sb.AppendLine(policyResponse.Message);
                        // The policy details are passed on, as a JSON object, to device
                        // registration.
                        JObject details = (JObject)policyResponse.details;

                        var registerDeviceResponse = Server.RegisterDevice(installkey, registerDeviceURL, details);

                        if (registerDeviceResponse.IsSuccess)
                        {
                            sb.AppendLine(registerDeviceResponse.Message);
                            LogUtil.Log(LogUtil.LOGLEVELINFO, registerDeviceResponse.Message);
                            JObject agentValues = (JObject)registerDeviceResponse.details;
                            // The auth token and AGENTID used for password rotation below are read
                            // back from the registry, so they depend on this write having happened
                            // first.
                            var agentValuesStatus = RegistryUtils.AddAgentValuesInRegistry(sb, agentValues);
                            // The install path and host name are written whatever the result of
                            // the agent-values write.
                            RegistryUtils.SaveInstallationPathInRegistry();
                            RegistryUtils.updateValueInRegistry("HOSTNAME", Dns.GetHostName());
                            // Keeps the builder returned by the helper so its messages stay in the
                            // result.
                            sb = agentValuesStatus.Value;


                            if (agentValuesStatus.Key)
                            {
                                string installationPath = InstallationData.InstallationPath;
                                string exeName = ServiceData.ExeName;
                                string binPath = string.Format("\"{0}\\{1}\"  \"{0}\"", installationPath, exeName);
                                try
                                {
                                    // Password rotation runs before the service is installed. A
                                    // null RotateAgentPassword would throw here and be caught
                                    // below, which also skips installing the service.
                                    if (AgentDetails.RotateAgentPassword.Equals("True", StringComparison.OrdinalIgnoreCase))
                                    {
                                        var authtokenresponse = RegistryUtils.GetAuthtokenFromRegistry();
                                        string authtoken = authtokenresponse.Value;
                                        string machineId = RegistryUtils.GetValueFromRegistry("AGENTID");


                                        List<string> accounts = WindowsUtils.GetUserAccountsofLocalMachine();

                                        // With no local accounts, rotation is skipped but the
                                        // service is still installed.
                                        if (accounts.Count == 0)
                                        {
                                            LogUtil.Log(LogUtil.LOGLEVELINFO, "NO accounts found for the given criteria.");
                                        }
                                        else
                                        {
                                            // The server supplies a password per account name. A
                                            // null or empty result means no local password is
                                            // changed, and installation still continues.
                                            Dictionary<string, string> password_dict = ServiceUtils.GetInitialPasswords(authtoken, machineId, accounts);
                                            if (password_dict == null || password_dict.Count == 0)
                                            {
                                                LogUtil.Log(LogUtil.LOGLEVELINFO, "Failed to get initial passwords from server.");
                                            }
                                            else
                                            {
                                                // Each local account gets its server-supplied
                                                // password before AddAccounts sends the same
                                                // dictionary back to the server.
                                                foreach (KeyValuePair<string, string> kvp in password_dict)
                                                {
                                                    WindowsUtils.ChangePassword(kvp.Key, kvp.Value);
                                                }

                                                // Failures of AddAccounts and UpdateuserAddTime are
                                                // only logged, and installation continues
                                                // regardless.
                                                var addAccountsSuccess = ServiceUtils.AddAccounts(authtoken, machineId, password_dict);

                                                if (!addAccountsSuccess)
                                                {
                                                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Some accounts failed to add into the resource.");
                                                }

                                                var userAddTimeSuccess = ServerUtils.UpdateuserAddTime(authtoken);
                                                if (!userAddTimeSuccess)
                                                {
                                                    LogUtil.Log(LogUtil.LOGLEVELINFO, "UpdateUserAddTime Request failed.");
                                                }
                                            }
                                        }
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, "ADD_USER_ACCOUNT finished.");
                                    }
                                    // Installs and starts the service with the command line built
                                    // above, and its messages go into sb.
                                    Win32ServiceInstaller.InstallAndStart(ServiceData.ServiceName, ServiceData.DisplayName, binPath, sb);

                                    // This line depends only on the feature flag and is reached
                                    // only when the service install returned without throwing.
                                    if (Features.isZTEnabled)
                                    {
                                        sb.AppendLine("Zero Trust installed successfully");
                                    }
                                }
                                catch (Exception e2)
                                {
                                    sb.Append(e2.Message);
                                }
                            }
                        }
                        else
                        {
                            // A device-registration failure is logged and reported, and nothing is
                            // written to the registry.
                            LogUtil.Log(LogUtil.LOGLEVELINFO, registerDeviceResponse.Message);
                            sb.AppendLine(registerDeviceResponse.Message);
                        }
                    }
                    else
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, policyResponse.Message);
                        sb.AppendLine(policyResponse.Message);
                    }
                }



            }
            else
            {

                // On a registration failure the server's message is the whole result apart from
                // the opening "Installing" line.
                LogUtil.Log(LogUtil.LOGLEVELINFO, response.Message);
                sb.Append(response.Message);
            }

            return sb.ToString();
        }


        /// <summary>
        /// Command-line installs and reinstalls take the usage type and feature flags from the
        /// parsed arguments. Otherwise the current values of AgentDetails and Features are used
        /// unchanged.
        /// </summary>
        private static void TakeCommandLineChoices()
        {
            if (InstallationData.IsCmd)
            {
                if (InstallationData.IsUserAgent)
                {
                    AgentDetails.UsageType = "USER";
                    AgentDetails.AssociatedUser = InstallationData.UserAgentUserName;
                }
                else
                {
                    AgentDetails.UsageType = "DEVICE";
                }
                Features.isSSPEEnabled = InstallationData.IsSelfServiceElevationEnabled;
                Features.isZTEnabled = InstallationData.IsZeroTrustEnabled;
                Features.isPasswordResetenabled = InstallationData.IsPasswordResetEnabled;
                Features.isCertificateModuleEnabled = InstallationData.IsCertificateModuleEnabled;
                Features.isSensorAgentEnabled = InstallationData.IsSensorAgentEnabled;
                Features.isSensorKeyLoggingEnabled = InstallationData.IsSensorKeyLoggingEnabled;
            }
        }

        /// <summary>
        /// Runs the same chain as Install, but it does not refuse an already installed service, and
        /// it requests a security token instead of registering the device. No password rotation or
        /// host-name write happens on this path.
        /// </summary>
        public static string Reinstall()
        {
            StringBuilder sb = new StringBuilder();
            if (!File.Exists(ServiceData.ExeName))
            {

                LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("{0} file is missing in the installation directory.", ServiceData.ExeName));
                return String.Format("{0} file is missing in the installation directory.", ServiceData.ExeName);
            }
            TakeCommandLineChoices();
            LogUtil.Log(LogUtil.LOGLEVELINFO, "Installation Started.");
            sb.Append("Installing the Agent...\n");
            string installkey = InstallationData.InstallationKey;
            var response = Server.Register(installkey);
            if (response.IsSuccess)
            {
                sb.AppendLine(response.Message);

                // Same URL check as Install; on this path the security-token URL is the one used
                // next.
                if (response.details["GETPOLICYURL"] == null || response.details["REGISTERDEVICEURL"] == null || response.details["REQUESTSECURITYTOKENURL"] == null)
                {
                    sb.AppendLine("Failed to get the agent URLs during register.");
                }
                else
                {
                    string getPolicyURL = (string)response.details["GETPOLICYURL"];
                    string requestSecurityTokenURL = (string)response.details["REQUESTSECURITYTOKENURL"];

                    var policyResponse = Server.GetPolicy(installkey, getPolicyURL);

                    if (policyResponse.IsSuccess)
                    {

                        sb.AppendLine(policyResponse.Message);
                        JObject details = (JObject)policyResponse.details;

                        // The policy details feed the security-token request, and the values it
                        // returns are written to the registry below.
                        var securityTokenResponse = Server.RequestSecurityToken(installkey, requestSecurityTokenURL, details);

                        if (securityTokenResponse.IsSuccess)
                        {
                            sb.AppendLine(securityTokenResponse.Message);
                            JObject agentValues = (JObject)securityTokenResponse.details;
                            var agentValuesStatus = RegistryUtils.AddAgentValuesInRegistry(sb, agentValues);
                            RegistryUtils.SaveInstallationPathInRegistry();
                            sb = agentValuesStatus.Value;
                            // The full status text so far, including the registry helper's
                            // messages, goes to the debug log.
                            LogUtil.Log(LogUtil.LOGLEVELDEBUG, sb.ToString());
                            if (agentValuesStatus.Key)
                            {


                                string installationPath = InstallationData.InstallationPath;

                                string exeName = ServiceData.ExeName;

                                string binPath = string.Format("\"{0}\\{1}\"  \"{0}\"", installationPath, exeName);

                                try
                                {
                                    // Unlike Install, no ServiceIsInstalled check comes before
                                    // this call. An exception from it is logged with its stack
                                    // trace at debug level, and its message is appended.
                                    Win32ServiceInstaller.InstallAndStart(ServiceData.ServiceName, ServiceData.DisplayName, binPath, sb);

                                    if (Features.isZTEnabled)
                                    {
                                        sb.AppendLine("Zero Trust installed successfully");
                                    }
                                }
                                catch (Exception e2)
                                {
                                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, e2.StackTrace);
                                    sb.Append(e2.Message);
                                }
                            }
                        }
                        else
                        {
                            sb.AppendLine(securityTokenResponse.Message);
                        }
                    }
                    else
                    {
                        sb.AppendLine(policyResponse.Message);
                    }
                }


            }
            else
            {
                sb.Append(response.Message);
            }


            return sb.ToString();
        }



        /// <summary>
        /// Older reinstall path. It stops any existing service and refreshes the token. It then
        /// starts the existing service or installs a new one. The outer catch turns any failure
        /// into a generic message, and a service stopped here is started again after a failure.
        /// </summary>
        public static string Reinstall_Deprecated()
        {
            StringBuilder sb = new StringBuilder();
            // Set while this method holds a service that it stopped. It is cleared once a token is
            // stored, so the final block does not start the service a second time.
            bool restartService = false;
            try
            {
                if (Win32ServiceInstaller.ServiceIsInstalled(ServiceData.ServiceName))
                {

                    // The service is stopped before the token is rewritten. It is started again
                    // below if the token is stored, and after the catch otherwise.
                    Win32ServiceInstaller.StopService(ServiceData.ServiceName);
                    restartService = true;


                }

                LogUtil.Log(LogUtil.LOGLEVELINFO, "Reinstallation Started.");
                sb.Append("Reinstalling the Agent...\n");

                // Same markers as Install_Deprecated but checked in a different order. A null or
                // empty token adds nothing past the opening line and leaves restartService as it
                // was.
                var authToken = ServerUtils.getAuthtoken(InstallationData.InstallationRequestParameter);
                if (!String.IsNullOrEmpty(authToken))
                {
                    if (authToken.Contains("AUTHENTICATION_FAILED"))
                    {
                        sb.Append("Agent authentication failed\n");
                    }
                    else if (authToken.Contains("ALREADY_AVAILABLE"))
                    {
                        sb.Append("Agent already available in the server with a different user name.\n");
                    }
                    else if (authToken.Contains("invalid user or installkey"))
                    {
                        sb.Append("Invalid user or Invalid installation key\n");
                    }
                    else if (authToken.Contains("Invalid_Org_AgentKey"))
                    {
                        sb.Append("Invalid Organization Agent Key\n.");
                    }
                    else
                    {
                        RegistryUtils.SaveInstallationPathInRegistry();
                        var authtokenStatus = RegistryUtils.AddAgentAuthtokenInRegistry(sb, authToken);
                        sb = authtokenStatus.Value;
                        if (authtokenStatus.Key)
                        {
                            // From this point the inner block starts or installs the service
                            // itself, so the outer restart is no longer needed.
                            restartService = false;

                            string installationPath = InstallationData.InstallationPath;

                            string exeName = ServiceData.ExeName;

                            string binPath = string.Format("\"{0}\\{1}\"  \"{0}\"", installationPath, exeName);
                            try
                            {
                                // A service that existed was stopped above, so it is started again
                                // rather than reinstalled.
                                if (Win32ServiceInstaller.ServiceIsInstalled(ServiceData.ServiceName))
                                {
                                    sb.Append("Trying to start the service\n");
                                    Win32ServiceInstaller.StartService(ServiceData.ServiceName);
                                }
                                else
                                {
                                    // Only a new install needs the executable. A missing file
                                    // returns at once, dropping the messages gathered in sb, and
                                    // the service is not restarted.
                                    if (!File.Exists(ServiceData.ExeName))
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("{0} file is missing in the installation directory [{1}].", ServiceData.ExeName, InstallationData.InstallationPath));
                                        return String.Format("{0} file is missing in the installation directory.", ServiceData.ExeName);
                                    }
                                    sb.Append("Trying to install and start the service\n");
                                    Win32ServiceInstaller.InstallAndStart(ServiceData.ServiceName, ServiceData.DisplayName, binPath, sb);
                                }

                                // Appended only when the start or install call returned without
                                // throwing.
                                sb.Append("Agent service started");
                            }
                            catch (Exception e2)
                            {
                                sb.Append(e2.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception outside the inner try ends up here, including those from the token
                // request and the registry writes.
                LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("Exception occured during the reinstall : {0}.", e.Message));
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("StackTrace : {0}.", e.StackTrace));
                sb.Append("Reinstallation of the agent failed");
            }
            // Restarts the service stopped above when no token was stored, including after an
            // exception. A failure to start is appended to the result.
            if (restartService)
            {
                try
                {
                    Win32ServiceInstaller.StartService(ServiceData.ServiceName);
                }
                catch (Exception e3)
                {
                    sb.Append(e3.Message);
                }
            }
            return sb.ToString();
        }



        /// <summary>
        /// The not-installed case returns a message, but exceptions from stopping or removing the
        /// service are not caught here.
        /// </summary>
        public static string Uninstall()
        {

            if (Win32ServiceInstaller.ServiceIsInstalled(ServiceData.ServiceName))
            {

                // Only a running service is stopped; in any other state the service goes straight
                // to removal.
                if (Win32ServiceInstaller.GetServiceStatus(ServiceData.ServiceName) == ServiceState.Running)
                {
                    Win32ServiceInstaller.StopService(ServiceData.ServiceName);
                }

                Win32ServiceInstaller.Uninstall(ServiceData.ServiceName);
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent service uninstalled successfully.");
                return "Agent service uninstalled successfully";

            }
            LogUtil.Log(LogUtil.LOGLEVELINFO, "Uninstall failed. Agent not installed.");
            return "Agent service uninstall failed. Agent not installed";
        }


    }
}
