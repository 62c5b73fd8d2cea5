/*
 * Asks the agent service, through the self-service elevation pipe, for a privileged account to run
 * one chosen file, then starts that file under the account and reports the outcome back. When
 * Approve is clicked, the path given to the constructor is checked, held open and hashed, and sent
 * with the user's reason as a /sspe-configuration request. The answer's details object goes to
 * ProceedProcessElevation, which picks one of three launchers from
 * AgentDetails.ExecuteSSPEviaTerminal. Each launcher starts the process, sends a result object as
 * /sspe-update through InformCompleted, and calls Environment.Exit. The handling of the answer
 * also ends with Environment.Exit rather than returning to the window.
 */
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Security;
using System.Threading;
using System.Windows;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Windows.Controls;

namespace PAM360SelfServiceElevator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Without a path, applicationName stays empty, so the File.Exists check in Approve fails
        /// and only the missing-file message appears.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }
        private string applicationName = "";

        /// <summary>
        /// Keeps the full path for the approval and launch steps and shows only the file name in
        /// the title.
        /// </summary>
        public MainWindow(string applicationName)
        {
            InitializeComponent();
            this.applicationName = applicationName;
            string exeName = "";
            try
            {
                exeName = Path.GetFileName(applicationName);
                // The window widens by one unit per character of the file name, so for
                // C:\Tools\setup.exe it grows by 9.
                SSPEMainWindow.Width = SSPEMainWindow.Width + exeName.Length;
            }
            catch (Exception)
            {
                // A path that Path.GetFileName rejects ends here and leaves the title unset, and
                // Approve checks File.Exists again later.
                MessageBox.Show("File does not exists.");
                return;
            }
            titleblock.Text = string.Format("Run {0} as PAM360 Privileged Account", exeName);
        }
    
        /// <summary>
        /// RequestAsync opens a new pipe connection on each call, so this one instance serves both
        /// the configuration request and the update request.
        /// </summary>
        ClientPipe _pipeClient = new ClientPipe();
        // Open until the process exits, so that the file hashed and approved is the one that runs.
        FileStream approvedFile;
       
        /// <summary>
        /// Ends the whole process at once instead of only closing the window.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Environment.Exit(0);
        }

        /// <summary>
        /// The pipe answer is handled in a continuation that runs after this handler has returned,
        /// so the button still reads Loading while the request is pending.
        /// </summary>
        private void ApproveButton_Click(object sender, RoutedEventArgs e)
        {
            // Only empty text and text with angle brackets are refused, so a reason made only of
            // spaces passes.
            if (string.IsNullOrEmpty(ReasonTextBox.Text) || ReasonTextBox.Text.Contains("<") || ReasonTextBox.Text.Contains(">"))
            {
                MessageBox.Show("Please enter a valid reason to continue.");
                return;
            }
            // The file is checked again because it may have been removed since the window opened,
            // and because the parameterless constructor leaves the path empty.
            if (!File.Exists(applicationName))
            {
                MessageBox.Show("File does not exists.");
                return;
            }
            string hostname = System.Net.Dns.GetHostName();
            // Only the reason is URL-encoded, so "needs admin" becomes "needs+admin", while the
            // path and the host name go in as they are.
            string reason = string.Format("Elevating application - {0} for {1} in {2}. ", applicationName, HttpUtility.UrlEncode(ReasonTextBox.Text), hostname);

            try
            {
                // The button is disabled so that a second click cannot send a second request while
                // the first is pending.
                ApproveButton.Content = "Loading...";
                ApproveButton.IsEnabled = false;
                string loggedinuser = System.Environment.UserName;
                // FileShare.Read lets others read the file but makes any open for writing fail
                // while this stream is held. If another handle already has the file open for
                // writing, this line throws, and the general catch below exits.
                approvedFile = new FileStream(applicationName, FileMode.Open, FileAccess.Read, FileShare.Read);
                string shaCode = SecurityUtils.SHA256CheckSum(applicationName);
                string exeName = Path.GetFileName(applicationName);

                JObject requestBodyJSONObject = new JObject
                {
                    { "applicationName", applicationName },
                    { "reason", reason },
                    { "exeName", exeName },
                    { "hashValue", shaCode },
                    { "loggedinuser", loggedinuser }
                };
                // ToString spreads the JSON over several lines. This does no harm, because the
                // pipe carries it as an escaped string value inside a single request line.
                string requestBody = requestBodyJSONObject.ToString();

                // The 110000 ms limit applies to the connection attempt and again to the wait for
                // the answer line, up to 110 s each. Connection failures come back as a faulted
                // task rather than a thrown exception, so they reach the check below and not the
                // catch blocks.
                _pipeClient.RequestAsync("/sspe-configuration", requestBody, 110000).ContinueWith(t =>
                {
                    // t.Exception holds the connection error, the IOException for a pipe closed
                    // without an answer, or the TimeoutException from RequestAsync.
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        MessageBox.Show("Cannot elevate and run the application! Failed to connect to the agent service!");
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Failed to connect to PAM360 service. Exception : {0}", t.Exception));
                        Environment.Exit(0);
                        return;
                    }
                    JObject responseJSONObject;
                    try
                    {
                        // t.Result is the single answer line, and anything that is not a JSON
                        // object ends here.
                        responseJSONObject = JObject.Parse(t.Result);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Cannot elevate and run the application! Failed to parse response from agent service!");
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Failed to parse response. Exception : {0}", ex.Message));
                        Environment.Exit(0);
                        return;
                    }

                    // A missing or null status counts as false.
                    bool status = (responseJSONObject.TryGetValue("status", out JToken statusVal) && statusVal != null && (bool)statusVal);
                    string message = "unknown message";
                    if (responseJSONObject.TryGetValue("message", out JToken messageVal) && messageVal != null)
                    {
                        message = (string)messageVal;
                    }
                    JObject data = null;
                    // data is set only when data.details is itself a JSON object. A details array
                    // or string, or a failed server call that the service answered without data,
                    // leaves it null, so the message is shown instead.
                    if (
                        responseJSONObject.TryGetValue("data", out JToken dataVal) && dataVal != null && typeof(JObject).IsAssignableFrom(dataVal.GetType()) &&
                        ((JObject)dataVal).TryGetValue("details", out JToken extractedValue) && extractedValue != null && typeof(JObject).IsAssignableFrom(extractedValue.GetType())
                    )
                    {
                        data = (JObject)extractedValue;
                    }

                    if (status && data != null)
                    {
                        ProceedProcessElevation(data);
                    }
                    else
                    {
                        MessageBox.Show(message);
                    }
                    // Reached only when no launcher ran, since each launcher exits on its own.
                    Environment.Exit(0);
                });
            }
            catch (WebException we)
            {
                // Pipe errors never arrive here, because RequestAsync returns them inside its
                // task.
                MessageBox.Show("Cannot elevate and run the application! Failed to connect to the PAM360 server!");
                LogUtil.Log(LogUtil.LOGLEVELINFO, we.ToString());
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// The credentials are read before IS_SUCCESS is checked, so a refused reply without them
        /// reads them as nulls. Any exception from reading the reply is only logged, with no
        /// message box, and the caller then exits.
        /// </summary>
        private void ProceedProcessElevation(JObject responseJSONObject)
        {
            try
            {
                string password = (string)responseJSONObject["PASSWORD"];
                string userName = (string)responseJSONObject["ACCOUNTNAME"];
                string domainName = (string)responseJSONObject["DOMAINNAME"];
                if ((bool)responseJSONObject["IS_SUCCESS"])
                {
                    // The setting is matched ignoring case. "powershell" or "ps" picks the
                    // PowerShell launcher, "cmd" or "true" picks the command prompt one, and
                    // anything else, null included, picks the direct start, so "PS" selects
                    // PowerShell.
                    if (string.Equals("powershell", AgentDetails.ExecuteSSPEviaTerminal, StringComparison.OrdinalIgnoreCase) || string.Equals("ps", AgentDetails.ExecuteSSPEviaTerminal, StringComparison.OrdinalIgnoreCase))
                    {
                        ElevateApplicationviaPowerShell(this.applicationName, userName, password, domainName);
                    }
                    else if (string.Equals("cmd", AgentDetails.ExecuteSSPEviaTerminal, StringComparison.OrdinalIgnoreCase) || string.Equals("true", AgentDetails.ExecuteSSPEviaTerminal, StringComparison.OrdinalIgnoreCase))
                    {
                        ElevateApplicationviaCMD(this.applicationName, userName, password, domainName);
                    }
                    else
                    {
                        ElevateApplication(this.applicationName, userName, password, domainName);
                    }
                }
                else
                {
                    string reason = (string)responseJSONObject["REASON"];
                    if (reason == null)
                    {
                        // Used when a refused reply carries no REASON.
                        reason = "Accounts not configured properly. Unable to get elevate applications.";
                    }
                    MessageBox.Show(reason);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Failed to parse response from server. Exception : {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Callers exit right after this returns, so the continuation below may never get to log
        /// anything. The update still reaches the service because RequestAsync has already
        /// connected and written the request before it returns.
        /// </summary>
        private void InformCompleted(JObject updateDetails)
        {
            try
            {
                JObject requestBodyJSONObject = new JObject
                {
                    { "updateDetails", updateDetails }
                };
                string requestBody = requestBodyJSONObject.ToString();
                _pipeClient.RequestAsync("/sspe-update", requestBody, 5000).ContinueWith(t =>
                {
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Failed to inform completion to server. Exception : {0}", t.Exception));
                        return;
                    }
                });
            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Failed to inform completion to server. Exception : {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Reports value 0 with an empty reason when Process.Start returns, or value 1 with the
        /// error text, in the update sent before exiting. Success means only that the process was
        /// started, not that the program ran to completion.
        /// </summary>
        private void ElevateApplication(string ApplicationName, string Username, string Password, string DomainName)
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Elevating Application :{0} as Account : {1}", ApplicationName, Username));
            JObject elevateResult = new JObject()
            {
                { "loggedinuser", Environment.UserName },
                { "filename", applicationName },
                { "userAccount", Username }
            };

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                // The extension test ignores case, so C:\Tools\setup.MSI runs as msiexec.exe /i
                // "C:\Tools\setup.MSI". .msc files open in mmc.exe, and anything else is started
                // directly.
                if (string.Equals(Path.GetExtension(applicationName), ".msi", StringComparison.OrdinalIgnoreCase))
                {
                    startInfo.FileName = "msiexec.exe";
                    startInfo.Arguments = "/i \"" + applicationName + "\"";
                }
                else if (string.Equals(Path.GetExtension(applicationName), ".msc", StringComparison.OrdinalIgnoreCase))
                {
                    startInfo.FileName = @"C:\Windows\System32\mmc.exe";
                    startInfo.Arguments = "\"" + applicationName + "\"";
                }
                else
                {
                    startInfo.FileName = applicationName;
                }
                startInfo.CreateNoWindow = false;
                startInfo.Verb = "runas";
                startInfo.UseShellExecute = false;

                // A null value leaves the matching field at its default, so without a user name
                // the process starts as the current user.
                if (DomainName != null)
                {
                    startInfo.Domain = DomainName;
                }
                    if (Username != null)
                {
                    startInfo.UserName = Username;
                }
                if (Password != null)
                {
                    // ProcessStartInfo.Password takes a SecureString, so the plain password from
                    // the reply is copied into one character by character.
                    SecureString ssPwd = new SecureString();
                    foreach (Char x in Password)
                    {
                        ssPwd.AppendChar(x);
                    }
                    startInfo.Password = ssPwd;
                }
                startInfo.ErrorDialog = true;
                // UseShellExecute must be false for Process.Start to use UserName and Password.
                startInfo.UseShellExecute = false;
                Process.Start(startInfo);
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Application {0} elevated successfully as {1}", applicationName, Username));

                elevateResult["reason"] = "";
                elevateResult["value"] = 0;
            }
            catch (System.ComponentModel.Win32Exception e1)
            {
                // Only this exact message text is reported as bad credentials, and any other Win32
                // error passes its own message through.
                if (e1.Message == "The stub received bad data")
                {
                    elevateResult["reason"] = "Invalid credentials are configured in PAM360 Server.";
                    elevateResult["value"] = 1;
                    MessageBox.Show("Invalid credentials are configured in PAM360 Server");
                }
                else
                {
                    elevateResult["reason"] = e1.Message;
                    elevateResult["value"] = 1;
                    MessageBox.Show(e1.Message);
                }
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Application {0} elevation failed as {1}", applicationName, Username));
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Exception {0}", e1));
            }
            catch (Exception e)
            {
                elevateResult["reason"] = e.Message;
                elevateResult["value"] = 1;
                MessageBox.Show(e.Message);
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Application {0} elevation failed as {1}", applicationName, Username));
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Exception {0}", e));
            }
            // InformCompleted returns once the update has been written to the pipe, so exiting
            // right after it does not lose the update.
            InformCompleted(elevateResult);
            Environment.Exit(0);
        }

        /// <summary>
        /// powershell.exe is started as the returned account, and its Start-Process -Verb runAs
        /// then launches the file. The logged success therefore means only that PowerShell started,
        /// not the file.
        /// </summary>
        private void ElevateApplicationviaPowerShell(string ApplicationName, string Username, string Password, string DomainName)
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Elevating Application via PowerShell :{0} as Account : {1}", ApplicationName, Username));
            JObject elevateResult = new JObject()
            {
                { "loggedinuser", Environment.UserName },
                { "filename", applicationName },
                { "userAccount", Username }
            };

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = "powershell.exe";
                // Single quotes are doubled for the PowerShell single-quoted string, so
                // C:\Apps\O'Neil.exe is passed as 'C:\Apps\O''Neil.exe'.
                startInfo.Arguments = string.Format("-Command \"Start-Process '{0}' -Verb runAs\"", applicationName.Replace("'", "''"));
                startInfo.CreateNoWindow = false;
                startInfo.Verb = "runAs";
                startInfo.UseShellExecute = false;

                if (DomainName != null)
                {
                    startInfo.Domain = DomainName;
                }
                if (Username != null)
                {
                    startInfo.UserName = Username;
                }
                if (Password != null)
                {
                    SecureString ssPwd = new SecureString();
                    foreach (Char x in Password)
                    {
                        ssPwd.AppendChar(x);
                    }
                    startInfo.Password = ssPwd;
                }
                startInfo.ErrorDialog = true;
                startInfo.UseShellExecute = false;
                Process.Start(startInfo);
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Application {0} elevated successfully as {1}", applicationName, Username));

                elevateResult["reason"] = "";
                elevateResult["value"] = 0;
            }
            catch (System.ComponentModel.Win32Exception e1)
            {
                if (e1.Message == "The stub received bad data")
                {
                    elevateResult["reason"] = "Invalid credentials are configured in PAM360 Server.";
                    elevateResult["value"] = 1;
                    MessageBox.Show("Invalid credentials are configured in PAM360 Server");
                }
                else
                {
                    elevateResult["reason"] = e1.Message;
                    elevateResult["value"] = 1;
                    MessageBox.Show(e1.Message);
                }
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Application {0} elevation failed as {1}", applicationName, Username));
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Exception {0}", e1));
            }
            catch (Exception e)
            {
                elevateResult["reason"] = e.Message;
                elevateResult["value"] = 1;
                MessageBox.Show(e.Message);
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Application {0} elevation failed as {1}", applicationName, Username));
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Exception {0}", e));
            }
            InformCompleted(elevateResult);
            Environment.Exit(0);
        }


        /// <summary>
        /// cmd.exe is started as the returned account to launch the file, and the shell is killed
        /// after one second. The result reports only that the shell started.
        /// </summary>
        private void ElevateApplicationviaCMD(string ApplicationName, string Username, string Password, string DomainName)
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Elevating Application via CMD :{0} as Account : {1}", ApplicationName, Username));
            JObject elevateResult = new JObject()
            {
                { "loggedinuser", Environment.UserName },
                { "filename", applicationName },
                { "userAccount", Username }
            };

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = "cmd.exe";
                // cmd /c strips the outer pair of quotes, so C:\My Apps\tool.exe, sent as /c
                // ""C:\My Apps\tool.exe"", still runs as one quoted path despite its space.
                startInfo.Arguments = string.Format("/c \"\"{0}\"\"", applicationName);
                startInfo.CreateNoWindow = false;
                startInfo.Verb = "runas";
                startInfo.UseShellExecute = false;

                if (DomainName != null)
                {
                    startInfo.Domain = DomainName;
                }
                if (Username != null)
                {
                    startInfo.UserName = Username;
                }
                if (Password != null)
                {
                    SecureString ssPwd = new SecureString();
                    foreach (Char x in Password)
                    {
                        ssPwd.AppendChar(x);
                    }
                    startInfo.Password = ssPwd;
                }
                startInfo.ErrorDialog = true;
                startInfo.UseShellExecute = false;
                Process tempCmd = Process.Start(startInfo);
                // The shell gets one second to start the file before it is killed, and Kill ends
                // only cmd.exe, not a program it has already started.
                Thread.Sleep(1000);
                try
                {
                    tempCmd.Kill();
                }
                catch (InvalidOperationException)
                {
                    // The shell has already exited, having started the application.
                }
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Application {0} elevated successfully as {1}", applicationName, Username));

                elevateResult["reason"] = "";
                elevateResult["value"] = 0;
            }
            catch (System.ComponentModel.Win32Exception e1)
            {
                if (e1.Message == "The stub received bad data")
                {
                    elevateResult["reason"] = "Invalid credentials are configured in PAM360 Server.";
                    elevateResult["value"] = 1;
                    MessageBox.Show("Invalid credentials are configured in PAM360 Server");
                }
                else
                {
                    elevateResult["reason"] = e1.Message;
                    elevateResult["value"] = 1;
                    MessageBox.Show(e1.Message);
                }
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Application {0} elevation failed as {1}", applicationName, Username));
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Exception {0}", e1));
            }
            catch (Exception e)
            {
                elevateResult["reason"] = e.Message;
                elevateResult["value"] = 1;
                MessageBox.Show(e.Message);
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Application {0} elevation failed as {1}", applicationName, Username));
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Exception {0}", e));
            }
            InformCompleted(elevateResult);
            Environment.Exit(0);
        }

    }

}
