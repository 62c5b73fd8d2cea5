/*
 * Raises a change notification on every assignment of the result text, so bindings pick up each
 * new value.
 */
using System.ComponentModel;

namespace AgentInstaller.ViewModel
{
    /// <summary>Holds the progress control's status text; the control's TextBlock binds to it.</summary>
    public class InstallationProgressWindowViewModel : INotifyPropertyChanged
    {
        private string installationResult;

        public event PropertyChangedEventHandler PropertyChanged;

        public string InstallationResult
        {
            get { return installationResult; }
            set
            {
                installationResult = value;
                // Raised even when the new text equals the old one; with no subscribers the
                // null-conditional call does nothing.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InstallationResult)));
            }
        }
    }
}
