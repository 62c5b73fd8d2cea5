/*
 * Keeps this configuration tab's controls and the shared ApplicationData.AgentDetails and
 * ApplicationData.Features objects in step. On the first Loaded event, SetConfValues copies the
 * stored settings into the controls. After that, each text, selection, checkbox and drop-down
 * handler writes the edited value straight back, so AgentDetails holds the current form state.
 * LostFocus handlers warn about blank input, and only the org agent key is stored from one of
 * them. Switching usage to User saves the feature summary in featureListBackUp and pins the
 * features to Zero Trust; switching back to Device restores them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AgentInstaller.TabControls;
using AgentInstaller.Utils;
using AgentLibrary;
using AgentLibrary.utils;
using System.Text;

namespace AgentInstaller.TabControls
{
    /// <summary>
    /// Interaction logic for AgentConfigurationsTab.xaml
    /// </summary>
    public partial class AgentConfigurationsTab : UserControl
    {
        public AgentConfigurationsTab()
        {
            InitializeComponent();

            Loaded += MyControlLoaded;

        }
        
        /// <summary>
        /// Holds FeatureLevel's text as it was when usage last switched to User, so Device mode can
        /// put it back; it stays null until the first switch to User.
        /// </summary>
        private string featureListBackUp;

        private void MyControlLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first means the settings are copied in once, even though WPF raises
            // Loaded again whenever the control is re-added to the visual tree.
            Loaded -= MyControlLoaded;

            SetConfValues();

        }

        internal void SetConfValues()
        {
            AgentTypeTextBlock.Text = ApplicationData.AgentDetails.AgentType;
            ServerNameTextBox.Text = ApplicationData.AgentDetails.ServerName;
            PortTextBox.Text = ApplicationData.AgentDetails.ServerPort;
            JobScheduleIntervalTextBox.Text = ApplicationData.AgentDetails.ScheduleInterval;
            AccountScheduleIntervalTextBox.Text = ApplicationData.AgentDetails.UserAddScheduleInterval;
            UsernameTextBox.Text = ApplicationData.AgentDetails.UserName;
            // Only the exact string "WindowsDomain" selects index 1; anything else keeps the XAML
            // default. If the index changes, OSTypeComboBox_SelectionChanged runs, resets
            // UsageType to index 0 and disables it, all before the usage type is applied below.
            if ("WindowsDomain".Equals(ApplicationData.AgentDetails.OSType))
            {
                OSTypeComboBox.SelectedIndex = 1;
            }
            OrgAgentKeyPasswordBox.Password = ApplicationData.AgentDetails.OrgAgentKey;
            VersionTextBlock.Text = ApplicationData.AgentDetails.Version;
            IncludeDisabledAccountCheckBox.IsChecked = ApplicationData.AgentDetails.FetchDisabledAccount;
            AccountRegexPatternText.Text = ApplicationData.AgentDetails.AccountFilter;
            ListenerTimeoutTextBox.Text = ApplicationData.AgentDetails.ListenerTimeout;

            // Null or any value other than exactly "yes" selects No. If the index changes, the
            // selection handler writes back a normalized "yes" or "no" and sets isTrustedCert.
            if ("yes".Equals(ApplicationData.AgentDetails.TrustedCertificate))
            {
                TrustedCertificate.SelectedIndex = 0;
            }
            else
            {
                TrustedCertificate.SelectedIndex = 1;
            }

            // Handle Usage type
            if ("USER".Equals(ApplicationData.AgentDetails.UsageType))
            {
                // When the index really changes, UsageType_SelectionChanged runs and saves the
                // current summary to featureListBackUp. The three lines after this one repeat the
                // lockdown so that it also holds when the index was already 1 and no event fires.
                UsageType.SelectedIndex = 1;
                AssociatedUserBlock.Visibility = Visibility.Visible; 
                AssociatedUserTextBox.Text = ApplicationData.AgentDetails.AssociatedUser;

                FeatureLevel.IsHitTestVisible = false;
                FeatureLevel.Text = "Zero trust";
                FeatureLevelBorder.IsEnabled = false;
            }
            else
            {
                UsageType.SelectedIndex = 0;
            }
        }
       
        private void ServerNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
               // Stored on every keystroke, with no validation; blank text is only reported on
               // LostFocus.
               ApplicationData.AgentDetails.ServerName = ServerNameTextBox.Text;
            
               
             
        }

        private void PortTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
                ApplicationData.AgentDetails.ServerPort = PortTextBox.Text;  
        }
        private void JobScheduleIntervalTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Empty text is skipped, so clearing the box keeps the last stored interval.
                if(!String.IsNullOrEmpty(JobScheduleIntervalTextBox.Text))
                {
                   // int.Parse throws FormatException on non-digits and OverflowException outside
                   // the int range, and both land in the catch below.
                   int  jobScheduleInterval = int.Parse(JobScheduleIntervalTextBox.Text);

                    // With unit index 1 the entry is multiplied by 60 before storing: typing 5
                    // stores "300" under index 1 and "5" under index 0.
                    if(JobScheduleUnitComboBox.SelectedIndex == 1)
                    {
                        jobScheduleInterval *= 60;
                    }

                    ApplicationData.AgentDetails.ScheduleInterval = jobScheduleInterval.ToString();
                }

                 
            }
            catch
            {
                // Whitespace-only text passes the emptiness test above, fails int.Parse and still
                // shows this message.
                if(!"".Equals(JobScheduleIntervalTextBox.Text))
                MessageBox.Show("Job Schedule Time should not contain characters");
               
            }
        }
        private void AccountScheduleIntervalTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Unlike the job interval, this test trims, so whitespace-only text is ignored
                // silently. Parsing and reformatting normalizes the stored value: "007" or " 7 "
                // both store "7".
                if (!String.IsNullOrEmpty(AccountScheduleIntervalTextBox.Text.Trim()))
                {
                    ApplicationData.AgentDetails.UserAddScheduleInterval = int.Parse(AccountScheduleIntervalTextBox.Text).ToString();
                }
                
            }
            catch
            {
                if (!"".Equals(AccountScheduleIntervalTextBox.Text))
                MessageBox.Show("User Schedule Time should not contain characters");
            }
        }
        private void UsernameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
               ApplicationData.AgentDetails.UserName = UsernameTextBox.Text;
        }

        private void LogLevel_Selected(object sender, RoutedEventArgs e)
        {
            // Skips selection events raised while InitializeComponent is still building the
            // control from XAML.
            if (!IsInitialized)
                return;

            // Compares the selected item with the DEBUG element by reference; every other item
            // maps to INFO. Both messages are written at INFO level.
            if (LogLevel.SelectedItem == this.DEBUG)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent Log Level Changed to DEBUG.");
                ApplicationData.AgentDetails.AgentLogLevel = LogUtil.LOGLEVELDEBUG;
            }
            else
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent Log Level Changed to INFO.");
                ApplicationData.AgentDetails.AgentLogLevel = LogUtil.LOGLEVELINFO;
            }
        }

        private void IncludeDisabledAccountCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, and the indeterminate null state leaves the stored
            // flag unchanged.
            if (IncludeDisabledAccountCheckBox.IsChecked != null)
            {
                ApplicationData.AgentDetails.FetchDisabledAccount = (bool)IncludeDisabledAccountCheckBox.IsChecked;
            }
        }

        private void AccountRegexPatternText_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplicationData.AgentDetails.AccountFilter = AccountRegexPatternText.Text;
            
        }

        private void OSTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsInitialized)
                return;

            // Domain mode forces usage to Device and locks the picker, while plain Windows resets
            // it to Device but leaves it editable. When usage was User, the index change raises
            // UsageType_SelectionChanged, which restores the Device features.
            if (OSTypeComboBox.SelectedIndex == 1)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "OS type changed to Windows Domain.");
                ApplicationData.AgentDetails.OSType = "WindowsDomain";
                UsageType.SelectedIndex = 0;
                UsageType.IsEnabled = false;
            }
            else
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "OS type changed to Windows.");
                ApplicationData.AgentDetails.OSType = "Windows";
                UsageType.SelectedIndex = 0;
                UsageType.IsEnabled = true;
                
            }
        }

        private void JobScheduleUnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsInitialized)
                return;

            // If neither index 0 nor 1 is selected (for example -1), the interval is simply stored
            // as "60".
            int seconds = 60;

            if (JobScheduleUnitComboBox.SelectedIndex == 1)
            {
                // Converts the already-stored interval when the unit changes, so ScheduleInterval
                // must hold an integer string here, since this handler has no catch. Index 0
                // divides using integer division: 90 becomes 1, and switching back to index 1 then
                // gives 60, not 90.
                seconds = int.Parse(ApplicationData.AgentDetails.ScheduleInterval) * 60;
            }
            else if(JobScheduleUnitComboBox.SelectedIndex == 0)
            {
                seconds = int.Parse(ApplicationData.AgentDetails.ScheduleInterval) / 60;
            }

            ApplicationData.AgentDetails.ScheduleInterval = seconds.ToString();
        }

        /// <summary>
        /// This and the other LostFocus checks only show a warning; they neither restore a value
        /// nor keep focus in the box.
        /// </summary>
        private void ServerNameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ServerNameTextBox.Text))
            {
                MessageBox.Show("Enter valid servername");
            }
        }

        private void PortTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(PortTextBox.Text))
            {
                MessageBox.Show("Enter valid port number");
            }
        }

        private void JobScheduleIntervalTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(JobScheduleIntervalTextBox.Text))
            {
                MessageBox.Show("Enter valid job schedule interval");
            }
        }

        private void AccountScheduleIntervalTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(AccountScheduleIntervalTextBox.Text))
            {
                MessageBox.Show("Enter valid account schedule interval");
            }
        }

        private void UsernameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(UsernameTextBox.Text))
            {
                MessageBox.Show("Enter valid username");
            }
        }

        /// <summary>
        /// The org agent key is stored only here and only when it is non-blank, so a blank entry
        /// keeps the previous key.
        /// </summary>
        private void OrgAgentKeyPasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(OrgAgentKeyPasswordBox.Password))
            {
                MessageBox.Show("Enter valid orgagentkey");
            }
            else
            {
                ApplicationData.AgentDetails.OrgAgentKey = OrgAgentKeyPasswordBox.Password;
            }
        }

        /// <summary>
        /// Rebuilds the summary text and the three feature flags from the checkboxes in a fixed
        /// order. For example, password reset plus Zero Trust gives "Manage Passwords, Zero Trust",
        /// and nothing checked gives empty text with all flags false.
        /// </summary>
        private void FeatureLevel_DropDownClosed(object sender, EventArgs e)
        {
            StringBuilder featureList = new StringBuilder();

            // Comparing with true treats an indeterminate null checkbox as unchecked.
            if (IsPasswordResetEnabled.IsChecked == true)
            {
                featureList.Append("Manage Passwords");
                ApplicationData.Features.isPasswordResetenabled = true;
            }
            else
            {
                ApplicationData.Features.isPasswordResetenabled = false;
            }

            if (IsSSPEEnabled.IsChecked == true)
            {
                // A separator is added only when an earlier feature is already in the text.
                if (featureList.Length != 0)
                {
                    featureList.Append(", ");
                }
                featureList.Append("Self Service Privilege Elevation");
                ApplicationData.Features.isSSPEEnabled = true;
            }
            else
            {
                ApplicationData.Features.isSSPEEnabled = false;
            }

            if (IsZTEnabled.IsChecked == true)
            {
                if (featureList.Length != 0)
                {
                    featureList.Append(", ");
                }
                featureList.Append("Zero Trust");
                ApplicationData.Features.isZTEnabled = true;
            }
            else
            {
                ApplicationData.Features.isZTEnabled = false;
            }

            FeatureLevel.Text = featureList.ToString();
        }

        private void ListenerTimeoutText_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplicationData.AgentDetails.ListenerTimeout = ListenerTimeoutTextBox.Text;
        }

        private void TrustedCertificate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsInitialized)
                return;

            if (TrustedCertificate.SelectedIndex == 1) // if No then no need to trust
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Trusted Certificate changed to no.");
                // The string and bool forms of the setting are updated together so that they stay
                // consistent.
                ApplicationData.AgentDetails.TrustedCertificate = "no";
                ApplicationData.AgentDetails.isTrustedCert = false;
            }
            else
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Trusted Certificate changed to yes.");
                ApplicationData.AgentDetails.TrustedCertificate = "yes";
                ApplicationData.AgentDetails.isTrustedCert = true;
            }
        }

        private void AssociatedUserText_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplicationData.AgentDetails.AssociatedUser = AssociatedUserTextBox.Text;
        }

        /// <summary>
        /// Device mode restores the summary saved on entering User mode and sets the three
        /// features back from their checkboxes. The checkboxes themselves are not changed.
        /// </summary>
        private void UsageType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsInitialized)
                return;

            if (UsageType.SelectedIndex == 0)
            {
                ApplicationData.AgentDetails.UsageType = "DEVICE";
                AssociatedUserBlock.Visibility = Visibility.Hidden;
                FeatureLevel.IsHitTestVisible = true;
                // Restores the text saved at the last switch to User.
                FeatureLevel.Text = featureListBackUp;
                FeatureLevelBorder.IsEnabled = true;
                ApplicationData.Features.isSSPEEnabled = IsSSPEEnabled.IsChecked == true;
                ApplicationData.Features.isZTEnabled = IsZTEnabled.IsChecked == true;
                ApplicationData.Features.isPasswordResetenabled = IsPasswordResetEnabled.IsChecked == true;
            }
            else
            {
                ApplicationData.AgentDetails.UsageType = "USER";
                AssociatedUserBlock.Visibility = Visibility.Visible;
                FeatureLevel.IsHitTestVisible = false;
                // The backup must be taken before the text is overwritten; SelectionChanged fires
                // only on a real change, so two User switches in a row cannot overwrite the saved
                // summary.
                featureListBackUp = FeatureLevel.Text;
                FeatureLevel.Text = "Zero Trust";
                FeatureLevelBorder.IsEnabled = false;
                // In User mode the features are fixed to Zero Trust only, whatever the checkboxes
                // show.
                ApplicationData.Features.isSSPEEnabled = false;
                ApplicationData.Features.isZTEnabled = true;
                ApplicationData.Features.isPasswordResetenabled = false;
            }
        }

        private void AssociatedUserTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(AssociatedUserTextBox.Text))
            {
                MessageBox.Show("Enter valid username");
            }
        }
    }
}
