/*
 * Runs the install, reinstall or uninstall chosen in ApplicationData.InstallationData on a
 * BackgroundWorker, while showing an indeterminate progress bar and a status message through the
 * view model. UserControl_Loaded only attaches the worker's handlers; nothing here starts the
 * worker. DoWork calls Install, and the string it returns becomes the result that the completion
 * handler puts into the view model before setting the bar to 100.
 */
using System.Windows;
using System.Windows.Controls;
using AgentInstaller.Utils;
using AgentLibrary;
using AgentLibrary.utils;
using System.ComponentModel;
using System.Threading;
using System.Windows.Controls.Primitives;
using AgentInstaller.ViewModel;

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
            // XAML bindings read InstallationResult from this view model.
            this.DataContext = _installationProgressWindowViewModel;
        }

        internal string Install()
        {
            string result;
            // 0 installs, 1 reinstalls and 2 uninstalls. Any other value installs without setting
            // a status message and without moving to the installation directory.
            switch (ApplicationData.InstallationData.InstallationType)
            {
                case 0:
                    _installationProgressWindowViewModel.InstallationResult = "Installing the Agent..";
                    AgentInstallationUtil.MoveToInstallationDirectory();
                    result = AgentInstallationUtil.InstallAgent();
                    break;
                case 1:
                    _installationProgressWindowViewModel.InstallationResult = "Reinstalling the Agent..";
                    AgentInstallationUtil.MoveToInstallationDirectory();
                    result = AgentInstallationUtil.ReinstallAgent();
                    break;
                case 2:
                    _installationProgressWindowViewModel.InstallationResult = "Uninstalling the Agent..";
                    result = AgentInstallationUtil.UninstallAgent();
                    break;
                default:
                    result = AgentInstallationUtil.InstallAgent();
                    break;
            }

            return result;
        } 


        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            InstallationProgressBar.IsIndeterminate = true;
            // These handlers must be attached before the worker is started, or its result is never
            // shown.
            backgroundWorker.DoWork += BackgroundWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
        }

        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = Install();
            // Keeps the indeterminate bar running for five more seconds after Install returns.
            Thread.Sleep(5000);
        }

        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A non-string result becomes null.
            _installationProgressWindowViewModel.InstallationResult = e.Result as string;
            InstallationProgressBar.IsIndeterminate = false;
            InstallationProgressBar.Value = 100;
        }
    }
}
