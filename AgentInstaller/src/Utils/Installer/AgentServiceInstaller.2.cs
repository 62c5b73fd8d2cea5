/*
 * Manages the agent's Windows service lifecycle. Each public method builds a human-readable status
 * string in a StringBuilder, logs parts of it through LogUtil, and returns the text instead of
 * throwing. Install and Reinstall run a three-step server exchange (Register, then GetPolicy, then
 * RegisterDevice or RequestSecurityToken), write the results to the registry, and then may install
 * and start the service. The _Deprecated variants instead fetch one auth token string and classify
 * it by substring markers. All of them read shared static state from InstallationData,
 * ServiceData, Features and AgentDetails, so those must be filled before a call, while Uninstall
 * stops a running service and removes it.
 */
using System;
using System.IO;
using System.Text;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using Newtonsoft.Json.Linq;

namespace AgentInstaller.Utils.Installer;

/// <summary>
/// Holds no state of its own; every member is static and works only through the shared static data
/// classes.
/// </summary>
internal class AgentServiceInstaller
{
    /// <summary>
    ///     Install the agent service with the given installation path.
    /// </summary>
    /// <returns>string</returns>
    public static string Install_Deprecated()
    {
        var message = new StringBuilder();
        // File.Exists gets ExeName as given, so a relative name is resolved against the process's
        // current working directory, and this check passes only when that directory holds the exe.
        if (!File.Exists(ServiceData.ExeName))
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO,
                string.Format("{0} file is missing in the installation directory.", ServiceData.ExeName,
                    InstallationData.InstallationPath));
            return string.Format("{0} file is missing in the installation directory.", ServiceData.ExeName,
                InstallationData.InstallationPath);
        }

        // Stops when a service with this name already exists; nothing has been written to the
        // registry at this point.
        if (Win32ServiceInstaller.ServiceIsInstalled(ServiceData.ServiceName))
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO, "The agent is already installed. Kindly uninstall and try again.");
            return "Agent is already installed kindly uninstall and try again.";
        }

        LogUtil.Log(LogUtil.LOGLEVELINFO, "Installation Started.");
        message.Append("Installing the Agent...\n");

        var installationKey = InstallationData.InstallationKey;
        // The reply is either a token or a server error marker; a null or empty reply skips every
        // branch below, and the method returns only the "Installing the Agent..." line.
        var authtoken = ServerUtils.getAuthtoken(InstallationData.InstallationRequestParameter);
        if (!string.IsNullOrEmpty(authtoken))
        {
            // Markers are tested in this order and the first substring match wins. For example, a
            // reply containing both ALREADY_AVAILABLE and AUTHENTICATION_FAILED is reported here
            // as already available, whereas Reinstall_Deprecated checks AUTHENTICATION_FAILED
            // first.
            if (authtoken.Contains("ALREADY_AVAILABLE"))
                message.Append(
                    "Agent already available in the server with a different user name. \n Use AgentInstaller.exe update <Agent_key>.");
            else if (authtoken.Contains("invalid user or installkey"))
                message.Append("Invalid user or Invalid installation key");
            else if (authtoken.Contains("Invalid_Org_AgentKey"))
                message.Append("Invalid Organization Agent Key\n");
            else if (authtoken.Contains("AUTHENTICATION_FAILED"))
                message.Append("Agent authentication failed");
            else
            {
                // Reached only for a reply that matches none of the markers; the installation path
                // is stored before the token and stays stored even if writing the token fails.
                RegistryUtils.SaveInstallationPathInRegistry();
                // Returns a pair: Key tells whether the token was stored, and Value is the builder
                // to keep appending to, which is why message is reassigned.
                var output = RegistryUtils.AddAgentAuthtokenInRegistry(message, authtoken);
                message = output.Value;
                if (output.Key)
                {
                    var agentPath = InstallationData.InstallationPath;
                    var agentExeName = ServiceData.ExeName;
                    // Builds the service command line as the quoted exe path followed by the
                    // quoted installation directory as its argument; directory C:\Agent and exe
                    // A.exe give "C:\Agent\A.exe"  "C:\Agent" with two spaces between.
                    var path = string.Format("\"{0}\\{1}\"  \"{0}\"", agentPath, agentExeName);
                    try
                    {
                        // The service is installed and started only when
                        // Features.isPasswordResetenabled is set; otherwise the token is saved, no
                        // service is created, and the returned text does not say so.
                        if (Features.isPasswordResetenabled)
                            Win32ServiceInstaller.InstallAndStart(ServiceData.ServiceName, ServiceData.DisplayName,
                                path, message);
                    }
                    catch (Exception ex)
                    {
                        // Service creation errors go into the returned text instead of
                        // propagating; the registry values written above stay in place.
                        message.Append(ex.Message);
                    }
                }
            }
        }

        return message.ToString();
    }

    /// <summary>
    ///     Install the agent service with the given installation parameter.
    /// </summary>
    /// <returns>string</returns>
    public static string Install()
    {
        var message = new StringBuilder();
        // Same two preconditions as Install_Deprecated: the exe must exist relative to the current
        // directory, and the service must not already be installed.
        if (!File.Exists(ServiceData.ExeName))
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO,
                string.Format("{0} file is missing in the installation directory.", ServiceData.ExeName,
                    InstallationData.InstallationPath));
            return string.Format("{0} file is missing in the installation directory.", ServiceData.ExeName,
                InstallationData.InstallationPath);
        }

        if (Win32ServiceInstaller.ServiceIsInstalled(ServiceData.ServiceName))
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO, "The agent is already installed. Kindly uninstall and try again.");
            return "Agent is already installed kindly uninstall and try again.";
        }


        // Only command-line runs copy the requested options into AgentDetails and Features;
        // otherwise those statics keep whatever values they already hold, and the service decision
        // below reads Features either way.
        if (InstallationData.IsCmd)
        {
            //Assign the installation parameters respectively
            if (InstallationData.IsUserAgent)
            {
                // USER mode records the named account; DEVICE mode leaves AssociatedUser
                // unchanged.
                AgentDetails.UsageType = "USER";
                AgentDetails.AssociatedUser = InstallationData.UserAgentUserName;
            }
            else
            {
                AgentDetails.UsageType = "DEVICE";
            }

            //Assign the features values based on user selection
            Features.isSSPEEnabled = InstallationData.IsSelfServiceElevationEnabled;
            Features.isZTEnabled = InstallationData.IsZeroTrustEnabled;
            Features.isPasswordResetenabled = InstallationData.IsPasswordResetEnabled;
        }

        LogUtil.Log(LogUtil.LOGLEVELINFO, "Installation Started.");
        message.Append("Installing the Agent...\n");
        var installationKey = InstallationData.InstallationKey;
        // Step one of three: Register must succeed and return the endpoint URLs used by the later
        // calls.
        var registerResponse = ServerUtilsWithJSONResponse.Register(installationKey);
        if (registerResponse.IsSuccess)
        {
            message.AppendLine(registerResponse.Message);
            // All three URLs must be present even though only GETPOLICYURL and REGISTERDEVICEURL
            // are used below; if any is null, the method adds an error line and makes no further
            // server call.
            if (registerResponse.details["GETPOLICYURL"] == null ||
                registerResponse.details["REGISTERDEVICEURL"] == null ||
                registerResponse.details["REQUESTSECURITYTOKENURL"] == null)
            {
                message.AppendLine("Failed to get the agent URLs during register.");
            }
            else
            {
                var GetPolicyURL = (string)registerResponse.details["GETPOLICYURL"];
                var RegisterDeviceURL = (string)registerResponse.details["REGISTERDEVICEURL"];
                var RequestSecurityTokenURL = (string)registerResponse.details["REQUESTSECURITYTOKENURL"];
                // Step two fetches the policy from the URL that Register supplied; its details are
                // passed unchanged to step three as a JObject.
                var getPolicyResponse =
                    ServerUtilsWithJSONResponse.GetPolicy(installationKey, GetPolicyURL);
                if (getPolicyResponse.IsSuccess)
                {
                    var RegisterDeviceURLValue = (string)registerResponse.details["REGISTERDEVICEURL"];
                    LogUtil.Log(LogUtil.LOGLEVELINFO, getPolicyResponse.Message);
                    message.AppendLine(getPolicyResponse.Message);
                    var getPolicyResult = (JObject)getPolicyResponse.details;
                    // Step three registers this device using the policy; its details hold the
                    // agent values that go into the registry.
                    var registerDeviceResponse = ServerUtilsWithJSONResponse.RegisterDevice(installationKey,
                        RegisterDeviceURLValue, getPolicyResult);
                    if (registerDeviceResponse.IsSuccess)
                    {
                        message.AppendLine(registerDeviceResponse.Message);
                        LogUtil.Log(LogUtil.LOGLEVELINFO, registerDeviceResponse.Message);
                        var registerDeviceResult = (JObject)registerDeviceResponse.details;
                        // Agent values are written first and the installation path second, and the
                        // path is saved even when Key reports that the values could not be stored.
                        var output =
                            RegistryUtils.AddAgentValuesInRegistry(message, registerDeviceResult);
                        RegistryUtils.SaveInstallationPathInRegistry();
                        message = output.Value;
                        if (output.Key)
                        {
                            var agentPath = InstallationData.InstallationPath;
                            var agentExeName = ServiceData.ExeName;
                            var path = string.Format("\"{0}\\{1}\"  \"{0}\"", agentPath, agentExeName);
                            try
                            {
                                // The Windows service is created only for password reset or ZT.
                                // With neither enabled, registration and registry writes still
                                // complete, but no service is installed, and the message shows
                                // only the server replies.
                                if (Features.isPasswordResetenabled || Features.isZTEnabled)
                                {
                                    Win32ServiceInstaller.InstallAndStart(ServiceData.ServiceName,
                                        ServiceData.DisplayName, path, message);
                                    if (Features.isZTEnabled)
                                    {
                                        message.AppendLine("Zero Trust installed successfully");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // An installation failure is appended to the returned text; the
                                // server registration and registry values are not undone.
                                message.Append(ex.Message);
                            }
                        }
                    }
                    else
                    {
                        // Each failed step logs its server message and returns it; the later steps
                        // are skipped.
                        LogUtil.Log(LogUtil.LOGLEVELINFO, registerDeviceResponse.Message);
                        message.AppendLine(registerDeviceResponse.Message);
                    }
                }
                else
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, getPolicyResponse.Message);
                    message.AppendLine(getPolicyResponse.Message);
                }
            }
        }
        else
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO, registerResponse.Message);
            message.Append(registerResponse.Message);
        }

        return message.ToString();
    }

    /// <summary>
    ///     Reinstall the agent service with the given installation parameter.
    /// </summary>
    /// <returns>string</returns>
    public static string Reinstall()
    {
        // Runs the same checks and Register/GetPolicy steps as Install but requests a security
        // token instead of registering the device. It does not apply the command-line options, so
        // Features must already hold the wanted values.
        var message = new StringBuilder();
        if (!File.Exists(ServiceData.ExeName))
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO,
                string.Format("{0} file is missing in the installation directory.", ServiceData.ExeName,
                    InstallationData.InstallationPath));
            return string.Format("{0} file is missing in the installation directory.", ServiceData.ExeName,
                InstallationData.InstallationPath);
        }

        // An existing service makes this return at once, so the previous service must be
        // uninstalled before calling it.
        if (Win32ServiceInstaller.ServiceIsInstalled(ServiceData.ServiceName))
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO, "The agent is already installed. Kindly uninstall and try again.");
            return "Agent is already installed kindly uninstall and try again.";
        }

        LogUtil.Log(LogUtil.LOGLEVELINFO, "Installation Started.");
        message.Append("Installing the Agent...\n");

        var installationKey = InstallationData.InstallationKey;
        var registerResponse = ServerUtilsWithJSONResponse.Register(installationKey);
        if (registerResponse.IsSuccess)
        {
            message.AppendLine(registerResponse.Message);
            if (registerResponse.details["GETPOLICYURL"] == null ||
                registerResponse.details["REGISTERDEVICEURL"] == null ||
                registerResponse.details["REQUESTSECURITYTOKENURL"] == null)
            {
                message.AppendLine("Failed to get the agent URLs during register.");
            }
            else
            {
                var GetPolicyURL = (string)registerResponse.details["GETPOLICYURL"];
                var RegisterDeviceURL = (string)registerResponse.details["REGISTERDEVICEURL"];
                var RequestSecurityTokenURL = (string)registerResponse.details["REQUESTSECURITYTOKENURL"];
                var getPolicyResponse =
                    ServerUtilsWithJSONResponse.GetPolicy(installationKey, GetPolicyURL);
                if (getPolicyResponse.IsSuccess)
                {
                    // RequestSecurityToken takes the place of RegisterDevice; its URL comes from
                    // the REQUESTSECURITYTOKENURL entry of the Register reply.
                    var RequestSecurityTokenURLValue = (string)registerResponse.details["REQUESTSECURITYTOKENURL"];
                    message.AppendLine(getPolicyResponse.Message);
                    var getPolicyResult = (JObject)getPolicyResponse.details;
                    var requestSecurityTokenResponse = ServerUtilsWithJSONResponse.RequestSecurityToken(
                        installationKey, RequestSecurityTokenURLValue, getPolicyResult);
                    if (requestSecurityTokenResponse.IsSuccess)
                    {
                        message.AppendLine(requestSecurityTokenResponse.Message);
                        var requestSecurityTokenResult = (JObject)requestSecurityTokenResponse.details;
                        // Token details are stored the same way Install stores device details,
                        // with the installation path saved afterwards regardless of Key.
                        var output =
                            RegistryUtils.AddAgentValuesInRegistry(message, requestSecurityTokenResult);
                        RegistryUtils.SaveInstallationPathInRegistry();
                        message = output.Value;
                        // The whole accumulated message is logged at debug level before the
                        // service step.
                        LogUtil.Log(LogUtil.LOGLEVELDEBUG, message.ToString());
                        if (output.Key)
                        {
                            var agentPath = InstallationData.InstallationPath;
                            var agentExeName = ServiceData.ExeName;
                            var path = string.Format("\"{0}\\{1}\"  \"{0}\"", agentPath, agentExeName);
                            try
                            {
                                if (Features.isPasswordResetenabled || Features.isZTEnabled)
                                {
                                    Win32ServiceInstaller.InstallAndStart(ServiceData.ServiceName,
                                        ServiceData.DisplayName, path, message);
                                }

                                // Reached only when the InstallAndStart call above returned
                                // without throwing, because a throw jumps straight to the catch.
                                if (Features.isZTEnabled)
                                {
                                    message.AppendLine("Zero Trust installed successfully");
                                }
                            }
                            catch (Exception ex)
                            {
                                // The stack trace goes to the debug log before the exception
                                // message is appended to the text.
                                LogUtil.Log(LogUtil.LOGLEVELDEBUG, ex.StackTrace);
                                message.Append(ex.Message);
                            }
                        }
                    }
                    else
                    {
                        // Failure messages from the token, policy and register steps go only into
                        // the returned text; this method does not log them.
                        message.AppendLine(requestSecurityTokenResponse.Message);
                    }
                }
                else
                {
                    message.AppendLine(getPolicyResponse.Message);
                }
            }
        }
        else
        {
            message.Append(registerResponse.Message);
        }

        return message.ToString();
    }

    /// <summary>
    ///     Reinstall the agent service with the given installation path.
    /// </summary>
    /// <returns>string</returns>
    public static string Reinstall_Deprecated()
    {
        var message = new StringBuilder();
        // Stays true while this call has stopped an existing service that has not yet been
        // replaced by a successful token write; the block at the end then starts that service
        // again.
        var restartService = false;
        try
        {
            // The service is stopped before new credentials are written, so it does not run while
            // the registry is being updated. A failed reinstall starts it again below.
            if (Win32ServiceInstaller.ServiceIsInstalled(ServiceData.ServiceName))
            {
                Win32ServiceInstaller.StopService(ServiceData.ServiceName);
                restartService = true;
            }

            LogUtil.Log(LogUtil.LOGLEVELINFO, "Reinstallation Started.");
            message.Append("Reinstalling the Agent...\n");

            var installationKey = InstallationData.InstallationKey;
            // Unlike Install_Deprecated, there is no exe or already-installed precheck here; an
            // existing service is reused rather than rejected.
            var authtoken = ServerUtils.getAuthtoken(InstallationData.InstallationRequestParameter);
            if (!string.IsNullOrEmpty(authtoken))
            {
                // The failure markers are checked first; any other non-empty reply is stored as
                // the token.
                if (authtoken.Contains("AUTHENTICATION_FAILED"))
                    message.Append("Agent authentication failed\n");
                else if (authtoken.Contains("ALREADY_AVAILABLE"))
                    message.Append("Agent already available in the server with a different user name.\n");
                else if (authtoken.Contains("invalid user or installkey"))
                    message.Append("Invalid user or Invalid installation key\n");
                else if (authtoken.Contains("Invalid_Org_AgentKey"))
                    message.Append("Invalid Organization Agent Key\n.");
                else
                {
                    // Path first, then token, with the same returned pair as in
                    // Install_Deprecated.
                    RegistryUtils.SaveInstallationPathInRegistry();
                    var output = RegistryUtils.AddAgentAuthtokenInRegistry(message, authtoken);
                    message = output.Value;
                    if (output.Key)
                    {
                        // Cleared once the token is stored so that the closing block does not
                        // start the service a second time; any start failure after this point is
                        // reported but not retried.
                        restartService = false;
                        var agentPath = InstallationData.InstallationPath;
                        var agentExeName = ServiceData.ExeName;
                        var path = string.Format("\"{0}\\{1}\"  \"{0}\"", agentPath, agentExeName);
                        try
                        {
                            // A service stopped above is started again with its existing command
                            // line; only when no service exists is the exe checked and a new
                            // service created.
                            if (Win32ServiceInstaller.ServiceIsInstalled(ServiceData.ServiceName))
                            {
                                message.Append("Trying to start the service\n");
                                Win32ServiceInstaller.StartService(ServiceData.ServiceName);
                            }
                            else
                            {
                                if (!File.Exists(ServiceData.ExeName))
                                {
                                    LogUtil.Log(LogUtil.LOGLEVELINFO,
                                        string.Format("{0} file is missing in the installation directory [{1}].",
                                            ServiceData.ExeName, InstallationData.InstallationPath));
                                    // This return skips the closing restart block, which has
                                    // nothing to do here because restartService was already
                                    // cleared.
                                    return string.Format(
                                        "{0} file is missing in the installation directory.", ServiceData.ExeName,
                                        InstallationData.InstallationPath);
                                }

                                message.Append("Trying to install and start the service\n");
                                Win32ServiceInstaller.InstallAndStart(ServiceData.ServiceName,
                                    ServiceData.DisplayName, path, message);
                            }

                            // Appended after either start path returns without throwing.
                            message.Append("Agent service started");
                        }
                        catch (Exception ex)
                        {
                            message.Append(ex.Message);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from stopping the service, fetching the token or writing the registry
            // lands here; a failure line is added, and control falls through to the restart check.
            LogUtil.Log(LogUtil.LOGLEVELINFO,
                string.Format("Exception occured during the reinstall : {0}.", ex.Message));
            LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("StackTrace : {0}.", ex.StackTrace));
            message.Append("Reinstallation of the agent failed");
        }

        // For example, if the service was installed and stopped and the server replied
        // AUTHENTICATION_FAILED, restartService is still true, and the old service starts again
        // with the registry left as it was.
        if (restartService)
        {
            try
            {
                Win32ServiceInstaller.StartService(ServiceData.ServiceName);
            }
            catch (Exception ex)
            {
                // A restart error is only appended to the returned text.
                message.Append(ex.Message);
            }
        }

        return message.ToString();
    }

    /// <summary>
    /// Stops the service first only when it reports Running, then removes it; the returned text is
    /// the only sign of whether anything was removed.
    /// </summary>
    public static string Uninstall()
    {
        if (Win32ServiceInstaller.ServiceIsInstalled(ServiceData.ServiceName))
        {
            if (Win32ServiceInstaller.GetServiceStatus(ServiceData.ServiceName) == ServiceState.Running)
                Win32ServiceInstaller.StopService(ServiceData.ServiceName);
            Win32ServiceInstaller.Uninstall(ServiceData.ServiceName);
            LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent service uninstalled successfully.");
            return "Agent service uninstalled successfully";
        }

        LogUtil.Log(LogUtil.LOGLEVELINFO, "Uninstall failed. Agent not installed.");
        return "Agent service uninstall failed. Agent not installed";
    }
}
