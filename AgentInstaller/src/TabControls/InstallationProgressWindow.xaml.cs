/*
 * Runs the install, reinstall or uninstall chosen in ApplicationData.InstallationData on a
 * BackgroundWorker and reports progress through the view model bound as DataContext. Loaded puts
 * the progress bar in indeterminate mode and attaches the worker handlers. DoWork calls Install,
 * whose status string becomes the worker result, and RunWorkerCompleted shows that string and
 * fills the bar.
 */
using AgentInstaller.Utils;
using AgentInstaller.ViewModel;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace AgentInstaller.TabControls
{
    /// <summary>
    /// Interaction logic for InstallationProgressWindow.xaml
    /// </summary>
    public partial class InstallationProgressWindow : UserControl
    {
        internal BackgroundWorker backgroundWorker = new BackgroundWorker();
        public InstallationProgressWindowViewModel _installationProgressWindowViewModel = new InstallationProgressWindowViewModel();
        public InstallationProgressWindow()
        {
            InitializeComponent();
            DataContext = _installationProgressWindowViewModel;
        }

        internal string Install()
        {
            string InstallationStatus;
            // Type 0 installs, 1 reinstalls and 2 uninstalls; any other value installs without
            // first setting a progress message.
            switch (AgentLibrary.ApplicationData.InstallationData.InstallationType)
            {
                case 0:
                    _installationProgressWindowViewModel.InstallationResult = "Installing the Agent..";
                    InstallationStatus = AgentInstallationUtil.InstallAgent();
                    break;
                case 1:
                    _installationProgressWindowViewModel.InstallationResult = "Reinstalling the Agent..";
                    InstallationStatus = AgentInstallationUtil.ReinstallAgent();
                    break;
                case 2:
                    _installationProgressWindowViewModel.InstallationResult = "Uninstalling the Agent..";
                    InstallationStatus = AgentInstallationUtil.UninstallAgent(true);
                    break;
                default:
                    InstallationStatus = AgentInstallationUtil.InstallAgent();
                    break;
            }
            return InstallationStatus;
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            InstallationProgressBar.IsIndeterminate = true;
            // The handlers are attached here, so the worker must be started after the control has
            // loaded for its result to reach the view model.
            backgroundWorker.DoWork += BackgroundWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
        }

        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = Install();            
            // Holds the worker for five seconds after Install returns, delaying the completion
            // handler by that much.
            Thread.Sleep(5000);
        }
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A result that is not a string shows as null.
            _installationProgressWindowViewModel.InstallationResult = e.Result as string;            
            InstallationProgressBar.IsIndeterminate = false;
            InstallationProgressBar.Value = 100;
        }
    }
}
