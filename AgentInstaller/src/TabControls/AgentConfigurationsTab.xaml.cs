/*
 * Edits the agent settings in ApplicationData.AgentDetails and the feature flags in
 * ApplicationData.Features through a WPF tab. On first load SetConfValues copies the stored
 * settings into the controls. After that, each TextChanged, SelectionChanged or Checked handler
 * writes its control's value straight back, so the shared objects follow the controls as they
 * change rather than waiting for a save step. LostFocus handlers only warn about blank fields. The
 * OS type, usage type and feature drop-down depend on each other: a domain OS forces device usage,
 * and user usage narrows the features to Zero Trust while remembering the previous summary.
 */
using AgentInstaller.Utils;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using AgentLibrary;
using AgentLibrary.utils;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AgentInstaller.TabControls
{
    /// <summary>
    /// Interaction logic for AgentConfigurationsTab.xaml
    /// </summary>
    public partial class AgentConfigurationsTab : UserControl
    {
        /// <summary>
        /// Feature summary text saved when usage switches to USER and restored when it switches
        /// back to DEVICE; it stays null until the first switch to USER.
        /// </summary>
        private string featureListBackUp;
        public AgentConfigurationsTab()
        {
            InitializeComponent();
            // Values are copied in Loaded rather than here. The handler detaches itself, so they
            // are copied once only, even though WPF raises Loaded again whenever the control
            // re-enters the visual tree.
            this.Loaded += MyControlLoaded;
        }

        private void MyControlLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Loaded -= MyControlLoaded;
            SetConfValues();
        }

        /// <summary>
        /// Setting each Text raises that box's TextChanged handler, which writes the value back
        /// into AgentDetails. For most fields this stores the same string again. The job interval
        /// instead goes through int.Parse and, when the unit combo is at index 1, is multiplied by
        /// 60.
        /// </summary>
        internal void SetConfValues()
        {
            AgentTypeTextBlock.Text = ApplicationData.AgentDetails.AgentType;
            ServerNameTextBox.Text = ApplicationData.AgentDetails.ServerName;
            PortTextBox.Text = ApplicationData.AgentDetails.ServerPort;
            JobScheduleIntervalTextBox.Text = ApplicationData.AgentDetails.ScheduleInterval;
            AccountScheduleIntervalTextBox.Text = ApplicationData.AgentDetails.UserAddScheduleInterval;
            UsernameTextBox.Text = ApplicationData.AgentDetails.UserName;
            // Exact, case-sensitive match; any other value leaves "Windows" selected and OSType is
            // not rewritten. Index 1 runs OSTypeComboBox_SelectionChanged, which resets UsageType
            // to 0 and disables it, so the usage-type block below runs after it and has the last
            // word.
            if ("WindowsDomain".Equals(ApplicationData.AgentDetails.OSType))
            {
                OSTypeComboBox.SelectedIndex = 1;
            }
            // The PasswordBox has no change handler; the key is written back only from
            // OrgAgentKeyPasswordBox_LostFocus, and only when non-blank.
            OrgAgentKeyPasswordBox.Password = ApplicationData.AgentDetails.OrgAgentKey;
            VersionTextBlock.Text = ApplicationData.AgentDetails.Version;
            IncludeDisabledAccountCheckBox.IsChecked = ApplicationData.AgentDetails.FetchDisabledAccount;
            AccountRegexPatternText.Text = ApplicationData.AgentDetails.AccountFilter;
            ListenerTimeoutTextBox.Text = ApplicationData.AgentDetails.ListenerTimeout;
            // Only the exact string "yes" selects index 0; any other value, null included, selects
            // index 1. If this changes the selection, TrustedCertificate_SelectionChanged rewrites
            // the stored string and isTrustedCert to match.
            if ("yes".Equals(ApplicationData.AgentDetails.TrustedCertificate))
            {
                TrustedCertificate.SelectedIndex = 0;
            }
            else
            {
                TrustedCertificate.SelectedIndex = 1;
            }
            if ("USER".Equals(ApplicationData.AgentDetails.UsageType))
            {
                // Changing the index to 1 first runs UsageType_SelectionChanged, which stores
                // USER, backs up the current summary and sets the Zero Trust flags. The lines
                // below repeat its control changes and fill in the associated user.
                UsageType.SelectedIndex = 1;
                this.AssociatedUserBlock.Visibility = Visibility.Visible;
                AssociatedUserTextBox.Text = ApplicationData.AgentDetails.AssociatedUser;
                FeatureLevel.IsHitTestVisible = false;
                FeatureLevel.Text = "Zero trust";
                FeatureLevelBorder.IsEnabled = false;
            }
            else
            {
                // This raises UsageType_SelectionChanged only if the index was different, and then
                // runs its DEVICE branch.
                UsageType.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Stored as typed, blanks included; the LostFocus check only warns.
        /// </summary>
        private void ServerNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplicationData.AgentDetails.ServerName = ServerNameTextBox.Text;
        }
        private void PortTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The port stays a string; nothing here checks that it is numeric or in range.
            ApplicationData.AgentDetails.ServerPort = PortTextBox.Text;
        }
        private void JobScheduleIntervalTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Empty text is skipped and keeps the previous value. Whitespace-only text is not
                // empty, so it reaches int.Parse, throws, and shows the message.
                if (!String.IsNullOrEmpty(JobScheduleIntervalTextBox.Text))
                {
                    int JobTime = int.Parse(JobScheduleIntervalTextBox.Text);
                    // With the unit combo at index 1, typing 5 stores "300"; at index 0 the number
                    // is stored as typed.
                    if (this.JobScheduleUnitComboBox.SelectedIndex == 1)
                    {
                        JobTime = JobTime * 60;
                    }
                    ApplicationData.AgentDetails.ScheduleInterval = JobTime.ToString();

                }
            }
            catch
            {
                // Any parse failure ends up here, including a number outside the int range, and
                // the stored interval keeps its previous value.
                if (!"".Equals(JobScheduleIntervalTextBox.Text))
                {
                    MessageBox.Show("Job Schedule Time should not contain characters");
                }
            }
        }
        private void AccountScheduleIntervalTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Emptiness is tested on trimmed text, but int.Parse gets the untrimmed text. Its
                // default style accepts surrounding white space, so " 7 " stores "7", and "007" is
                // normalised to "7".
                if (!String.IsNullOrEmpty(AccountScheduleIntervalTextBox.Text.Trim()))
                {
                    ApplicationData.AgentDetails.UserAddScheduleInterval = int.Parse(AccountScheduleIntervalTextBox.Text).ToString();
                }
            }
            catch
            {
                if (!"".Equals(AccountScheduleIntervalTextBox.Text))
                {
                    MessageBox.Show("User Schedule Time should not contain characters");
                }
            }
        }
        private void UsernameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplicationData.AgentDetails.UserName = UsernameTextBox.Text;

        }

        /// <summary>
        /// The IsInitialized guard skips SelectionChanged raised while InitializeComponent applies
        /// SelectedIndex="0", before every named element has been assigned. DEBUG maps to
        /// LOGLEVELDEBUG, anything else to LOGLEVELINFO.
        /// </summary>
        private void LogLevel_Selected(object sender, RoutedEventArgs e)
        {
            if (this.IsInitialized)
            {
                if (this.LogLevel.SelectedItem == this.DEBUG)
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
        }
        private void IncludeDisabledAccountCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; the indeterminate (null) state leaves
            // FetchDisabledAccount unchanged.
            if(this.IncludeDisabledAccountCheckBox.IsChecked != null)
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
            if (this.IsInitialized)
            {
                // Index 1 means Windows Domain; any other index, including -1, stores "Windows".
                // Resetting UsageType to 0 runs its DEVICE branch when it was on USER.
                if (OSTypeComboBox.SelectedIndex == 1)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "OS type changed to Windows Domain.");
                    ApplicationData.AgentDetails.OSType = "WindowsDomain";
                    this.UsageType.SelectedIndex = 0;
                    this.UsageType.IsEnabled = false;
                }
                else
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "OS type changed to Windows.");
                    ApplicationData.AgentDetails.OSType = "Windows";
                    this.UsageType.SelectedIndex = 0;
                    this.UsageType.IsEnabled = true;
                }
            }
        }
        private void JobScheduleUnitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsInitialized)
            {
                // Converts the stored interval when the unit changes: index 1 multiplies by 60 (5
                // → 300), and index 0 divides by 60 with integer division (90 → 1). Any other
                // index stores 60. ScheduleInterval must hold an integer string, or int.Parse
                // throws.
                int Time = 60;
                if (this.JobScheduleUnitComboBox.SelectedIndex == 1)
                {
                    Time = int.Parse(ApplicationData.AgentDetails.ScheduleInterval) * 60;
                }
                else if (this.JobScheduleUnitComboBox.SelectedIndex == 0)
                {
                    Time = int.Parse(ApplicationData.AgentDetails.ScheduleInterval) / 60;
                }
                ApplicationData.AgentDetails.ScheduleInterval = Time.ToString();
            }
        }
        /// <summary>
        /// Blank text only triggers a warning. Focus still moves on, and the blank value already
        /// stored by TextChanged stays.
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

        private void OrgAgentKeyPasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // A cleared box shows the warning and leaves the earlier key in AgentDetails.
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
        /// Rebuilds the summary and all six feature flags from the check boxes each time the
        /// drop-down closes, and true.Equals(IsChecked) counts null as unchecked. Names join in a
        /// fixed order, so ticking password reset and keystroke logging gives "Manage Passwords,
        /// Keystroke Logging"; with none ticked the summary is empty.
        /// </summary>
        private void FeatureLevel_DropDownClosed(object sender, EventArgs e)
        {
            StringBuilder featureBuilder = new StringBuilder();
            if (true.Equals(IsPasswordResetEnabled.IsChecked))
            {
                featureBuilder.Append("Manage Passwords");
                ApplicationData.Features.isPasswordResetenabled = true;

            }
            else
            {
                ApplicationData.Features.isPasswordResetenabled = false;
            }
            if (true.Equals(IsSSPEEnabled.IsChecked))
            {
                // The separator is added only after an earlier name, so the text never starts with
                // a comma.
                if (featureBuilder.Length != 0)
                {
                    featureBuilder.Append(", ");
                }
                featureBuilder.Append("Self Service Privilege Elevation");
                ApplicationData.Features.isSSPEEnabled = true;
            }
            else
            {
                ApplicationData.Features.isSSPEEnabled = false;
            }
            if (true.Equals(IsZTEnabled.IsChecked))
            {
                if (featureBuilder.Length != 0)
                {
                    featureBuilder.Append(", ");
                }
                featureBuilder.Append("Zero Trust");
                ApplicationData.Features.isZTEnabled = true;
            }
            else
            {
                ApplicationData.Features.isZTEnabled = false;
            }
            if (true.Equals(IsCertificateModuleEnabled.IsChecked))
            {
                if (featureBuilder.Length != 0)
                {
                    featureBuilder.Append(", ");
                }
                featureBuilder.Append("Certificate Management");
                ApplicationData.Features.isCertificateModuleEnabled = true;
            }
            else
            {
                ApplicationData.Features.isCertificateModuleEnabled = false;
            }
            if (true.Equals(this.isSensorAgentEnabled.IsChecked))
            {
                if (featureBuilder.Length != 0)
                {
                    featureBuilder.Append(", ");
                }
                featureBuilder.Append("System Event Logging");
                ApplicationData.Features.isSensorAgentEnabled = true;
            }
            else 
            {
                ApplicationData.Features.isSensorAgentEnabled = false;
            }
            if (true.Equals(this.isSensorKeyLoggingEnabled.IsChecked))
            {
                if (featureBuilder.Length != 0)
                {
                    featureBuilder.Append(", ");
                }
                featureBuilder.Append("Keystroke Logging");
                ApplicationData.Features.isSensorKeyLoggingEnabled = true;
            }
            else
            {
                ApplicationData.Features.isSensorKeyLoggingEnabled = false;
            }
            FeatureLevel.Text = featureBuilder.ToString();
        }

        private void ListenerTimeoutText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The timeout is kept as raw text with no numeric check.
            ApplicationData.AgentDetails.ListenerTimeout = ListenerTimeoutTextBox.Text;
        }

        private void TrustedCertificate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsInitialized)
            {
                // Index 1 is "no"; any other index, including -1, is "yes". The string and
                // isTrustedCert are written together so they stay in step.
                if (TrustedCertificate.SelectedIndex == 1)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Trusted Certificate changed to no.");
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
        }

        /// <summary>
        /// Written on every keystroke. Collapsing the block does not clear it, so a value typed
        /// under USER stays after switching to DEVICE.
        /// </summary>
        private void AssociatedUserText_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplicationData.AgentDetails.AssociatedUser = AssociatedUserTextBox.Text;
        }

        /// <summary>
        /// USER saves the current summary and keeps only Zero Trust on. DEVICE restores that
        /// summary and sets password reset, SSPE and Zero Trust back from their check boxes,
        /// leaving certificate and sensor flags as they were. Neither branch touches the check
        /// boxes, so the next DropDownClosed recomputes all flags from them.
        /// </summary>
        private void UsageType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsInitialized)
            {
                if (UsageType.SelectedIndex == 0)
                {
                    ApplicationData.AgentDetails.UsageType = "DEVICE";
                    AssociatedUserBlock.Visibility = Visibility.Collapsed;
                    FeatureLevel.IsHitTestVisible = true;
                    FeatureLevel.Text = featureListBackUp;
                    FeatureLevelBorder.IsEnabled = true;
                    ApplicationData.Features.isSSPEEnabled = true.Equals(IsSSPEEnabled.IsChecked);
                    ApplicationData.Features.isZTEnabled = true.Equals(IsZTEnabled.IsChecked);
                    ApplicationData.Features.isPasswordResetenabled = true.Equals(IsPasswordResetEnabled.IsChecked);
                }
                else
                {
                    ApplicationData.AgentDetails.UsageType = "USER";
                    AssociatedUserBlock.Visibility = Visibility.Visible;
                    FeatureLevel.IsHitTestVisible = false;
                    // The backup is taken before the text is replaced, so it holds the summary
                    // from the last DropDownClosed or whatever text the box had before.
                    featureListBackUp = FeatureLevel.Text;
                    FeatureLevel.Text = "Zero Trust";
                    FeatureLevelBorder.IsEnabled = false;
                    ApplicationData.Features.isSSPEEnabled = false;
                    ApplicationData.Features.isZTEnabled = true;
                    ApplicationData.Features.isPasswordResetenabled = false;
                }
            }
        }

        private void AssociatedUserTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(AssociatedUserTextBox.Text))
            {
                MessageBox.Show("Enter valid username");
            }
        }

        private void isSensorAgentEnabled_Click(object sender, RoutedEventArgs e) {

        }
    }
}
