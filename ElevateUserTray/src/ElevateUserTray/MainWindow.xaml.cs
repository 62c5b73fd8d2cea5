/*
 * Shows a tray icon that toggles a small status window anchored at the bottom-right of the work
 * area, and lets the user request elevation from it. Each time the window opens, the agent
 * configuration is reloaded, and the machine name and elevation expiry are filled in. A server
 * connectivity check runs on a background task and posts its result back through the Dispatcher.
 * The Deactivated handler and the tray Click handler share hiddenOnDeactivate, so the click that
 * took focus away does not reopen the window. A background loop also accepts messages on a
 * per-user named pipe and shows each one as a balloon tip.
 */
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media;

namespace ElevateUserTray
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Created in InitializeIcon; its Click toggles the window, and it shows balloon tips for
        /// both the elevation result and pipe messages.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _trayIcon;
        // When Deactivated last hid the window; a tray click that follows at once is the one that
        // took the focus away, and it closes the window rather than opening it again.
        private DateTime hiddenOnDeactivate = DateTime.MinValue;

        public MainWindow()
        {
            // Must run before InitializeUI, because InitializeIcon sets AppIconImage.Source on a
            // control that the XAML creates.
            this.InitializeComponent();
            InitializeUI();
        }

        private void InitializeUI()
        {
            PositionWindowBottomRight();
            //Hide window if there is and click outside
            this.Deactivated += (s, e) => { this.Hide(); hiddenOnDeactivate = DateTime.Now; };
           

            //Set tray icon which is stored in installation dir

            InitializeIcon();

        }

        private void PositionWindowBottomRight()
        {
            // WorkArea excludes the taskbar. With Right 1920, Bottom 1040, Width 300 and Height
            // 400, the window lands at Left 1590, Top 640.
            System.Windows.Rect workingArea = SystemParameters.WorkArea;
            this.Left = workingArea.Right - Width - 30;
            this.Top = workingArea.Bottom - Height;
        }
        
        private System.Drawing.Icon appIcon; 
        private void InitializeIcon() {
            // Taking the icon from the running executable keeps the tray and window icon identical
            // to the file's own icon.
            appIcon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            _trayIcon = new NotifyIcon()
            {
                Icon = appIcon,
                Text = "PAM360 Elevate",
                Visible = true,
            };
            // The GDI icon is re-encoded as PNG for WPF. Seek rewinds the stream after Save, and
            // OnLoad makes EndInit read it fully before the stream is disposed.
            using (var ms = new MemoryStream())
            {
                this.appIcon.ToBitmap().Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Seek(0, SeekOrigin.Begin);

                var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = ms;
                bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                AppIconImage.Source = bitmapImage;
            }


            // Handled in NotifyIcon_Click, which shows or hides the window.
            _trayIcon.Click += NotifyIcon_Click;

            //Start Named Pipes to send notifications for the logged in users
            System.Threading.Tasks.Task.Run(()=>StartPipeServer());

        }



        /// <summary>
        /// A tray click first deactivates a visible window, hiding it. The 500 ms window lets that
        /// same click end as a close instead of reopening. Activate gives the window focus, so a
        /// later outside click raises Deactivated.
        /// </summary>
        private void NotifyIcon_Click(object sender, EventArgs e) { 
        
            if (this.IsVisible)
            {
                this.Hide();
            }
            else if ((DateTime.Now - hiddenOnDeactivate).TotalMilliseconds < 500)
            {
                // Deactivated has just closed the window for this click.
            }
            else {
                // May end the process if the configuration file is gone.
                LoadConfigFile();
                this.PositionWindowBottomRight();
                SetUserDetails();
                this.Show();
                this.Activate();
            }
        }

        private void SetUserDetails() {
            HostNameText.Text = System.Environment.MachineName;

            //Update elevation status
            long ExpiryTime = ElevateTrayUtil.ElevationStatus(ElevateTrayUtil.getCurrentUser());
            // -1 means not elevated; any other value is read as a Unix time in milliseconds and
            // shown in local time.
            ElevationState.Text = ExpiryTime == -1 ? "Not Elevated" : "Elevated until " + DateTimeOffset.FromUnixTimeMilliseconds(ExpiryTime).DateTime.ToLocalTime();
            ElevationState.Foreground = new SolidColorBrush(ExpiryTime == -1 ? System.Windows.Media.Colors.Red : System.Windows.Media.Colors.Green);

            //Check Server state
            ServerState.Text = "Connecting...";
            ServerState.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Blue);
            // The window shows a blue "Connecting..." at once. The result comes back through
            // InvokeAsync because controls may only be changed on the UI thread.
            System.Threading.Tasks.Task.Run(() =>
            {
                bool isConnected = ServerUtilsWithJSONResponse.TestServerConnection();

                Dispatcher.InvokeAsync(() =>
                {
                    ServerState.Text = isConnected ? "Connected" : "Disconnected";
                    ServerState.Foreground = new SolidColorBrush(isConnected ? System.Windows.Media.Colors.Green : System.Windows.Media.Colors.Red);
                });
            });
        }


        /// <summary>
        /// Each call starts its own timer, which closes ErrorPopup after 4 seconds and then stops
        /// after its single tick.
        /// </summary>
        private void ErrorPopupNotifier(String txt) {
            var timer = new System.Windows.Threading.DispatcherTimer()
            {

                Interval = TimeSpan.FromSeconds(4)
            };
            timer.Tick += (s, ev) =>
            {

                // Hide popup after 4s
                ErrorPopup.IsOpen = false;

                // Stop the timer so it only happens once
                timer.Stop();
            };
            timer.Start();
            ErrorText.Text = txt;
            ErrorPopup.IsOpen = true;
        }

        /// <summary>
        /// Three checks run in order: already elevated, empty TicketBox, then no groups configured.
        /// Each failure clears TicketBox and returns before ElevateUserJob is called. An empty
        /// entry opens TicketPopup rather than the error popup.
        /// </summary>
        private void ValidateAndElevate_Click(object sender, RoutedEventArgs e)
        {
            //Check if user already elevated
            if (ElevateTrayUtil.ElevationStatus(ElevateTrayUtil.getCurrentUser()) != -1)
            {
                ErrorPopupNotifier("User already elevated");
                TicketBox.Text = "";
                return;
            }
            //Check that a ticket was entered

            if (TicketBox.Text == null || TicketBox.Text.Trim().Length == 0)
            {
                TicketPopup.IsOpen = true;
                TicketBox.Text = "";
                return;
            }
            //Check configured groups
            if (AgentDetails.ElevateGroups == null ||AgentDetails.ElevateGroups.Length == 0) {
                ErrorPopupNotifier("Groups not configured");
                TicketBox.Text = "";
                return;
            }
           // The untrimmed text is passed on. Only the exact string "true" counts as success; any
           // other response is shown as the error text.
           String response = ElevateTrayUtil.ElevateUserJob(TicketBox.Text);

            if (response == "true")
            {
                this.Hide();
                _trayIcon.ShowBalloonTip(2000, "WelreRel PAM360", "User account privilege will be elevated in 60 seconds.", ToolTipIcon.Info);

            }
            else {
                ErrorPopupNotifier(response);
            }
            TicketBox.Text = "";
        }

        /// <summary>
        /// The user suffix gives each user's tray its own pipe. Each loop serves one client, reads
        /// its UTF-8 text until the client closes, then disposes the pipe and waits on a new
        /// instance.
        /// </summary>
        public void StartPipeServer()
        {
            while (true)
            {
                using (var pipeServer = new NamedPipeServerStream("PAM360ElevateNotifyPipe@" + ElevateTrayUtil.getCurrentUser(), PipeDirection.In))
                {
                    pipeServer.WaitForConnection();

                    using (var reader = new StreamReader(pipeServer, Encoding.UTF8))
                    {
                        string message = reader.ReadToEnd();
                        ShowNotification(message);  // show balloon, etc.
                    }
                }
            }
        }

        private void LoadConfigFile() {
            // If the file is missing, the user sees a message box and the process exits with code
            // 0.
            if (File.Exists(AppData.AgentConfFilePath))
            {
                AgentUtil.LoadAgentConf();
            }
            else
            {
                System.Windows.MessageBox.Show("Unable to find the conf file" + AppData.AgentConfFilePath);
                Environment.Exit(0);
            }
        }
        public void ShowNotification(String message)
        {
            // Shows the pipe message as a balloon tip; the timeout passed is 0.
            _trayIcon.ShowBalloonTip(0, "WelreRel PAM360", message, ToolTipIcon.Info);
        }
    }
}
