using System.Windows;
using AgentInstaller.TabControls;
using AgentLibrary.ApplicationData;

namespace AgentInstaller
{
    /// <summary>Shows the configuration tab and, once an action is chosen, its progress.</summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Install_Click(object sender, RoutedEventArgs e) => Start(0);

        private void Reinstall_Click(object sender, RoutedEventArgs e) => Start(1);

        private void Uninstall_Click(object sender, RoutedEventArgs e) => Start(2);

        /// <summary>
        /// Install and reinstall register with the key typed beside the buttons, as the command
        /// line does with its argument. The worker is started on the progress control's first
        /// load, after it has attached its handlers.
        /// </summary>
        private void Start(int installationType)
        {
            InstallationData.InstallationType = installationType;
            InstallationData.InstallationKey = InstallationData.InstallationRequestParameter = InstallationKeyBox.Text.Trim();
            ActionButtons.IsEnabled = false;
            var progress = new InstallationProgressWindow();
            RoutedEventHandler startOnce = null;
            startOnce = (s, args) =>
            {
                progress.Loaded -= startOnce;
                progress.backgroundWorker.RunWorkerAsync();
            };
            progress.Loaded += startOnce;
            ProgressTab.Content = progress;
            ProgressTab.IsSelected = true;
        }
    }
}
