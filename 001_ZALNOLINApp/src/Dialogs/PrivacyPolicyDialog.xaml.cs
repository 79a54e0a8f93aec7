/*
 * Shows the privacy policy text in a scrolling dialog. It can also run as a consent prompt that
 * reports whether the person accepted. The constructor builds the body once from the static
 * Sections table, adding a bold heading block and a wrapped body block for each entry in order.
 * The requireAcceptance flag only changes which buttons are visible and where the window opens.
 * Callers read Accepted after the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZALNOLIN.App.Dialogs
{
    /// <summary>
    /// Shows the privacy policy, optionally asking the person to accept it.
    /// </summary>
    public partial class PrivacyPolicyDialog : Window
    {
        /// <summary>
        /// The version of the policy text below. Revise this with the policy
        /// text whenever it changes.
        /// </summary>
        public const int CurrentVersion = 1;

        /// <summary>
        /// requireAcceptance is for the mandatory launch-time consent: it adds
        /// Accept and Decline and no Close. Opened from the link on the
        /// registration form it stays a plain, closable window -- the form
        /// asks for its own acceptance there.
        /// </summary>
        public PrivacyPolicyDialog(bool requireAcceptance = false)
        {
            InitializeComponent();
            // Without the flag, the XAML defaults apply: Accept and Decline collapsed, Close
            // visible and centred on the owner.
            if (requireAcceptance)
            {
                // Replaces the XAML's CenterOwner so the window is centred on the screen.
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                DeclineButton.Visibility = Visibility.Visible;
                AcceptButton.Visibility = Visibility.Visible;
                // With Close hidden, the window can still be shut from its title bar, and that
                // leaves Accepted at its default of false.
                CloseButton.Visibility = Visibility.Collapsed;
            }

            AddSections(PolicyBodyPanel, Sections);
        }

        /// <summary>A bold heading (when there is one) over a wrapped body, for each section in order.</summary>
        internal static void AddSections(System.Windows.Controls.Panel panel, (string Heading, string Body)[] sections)
        {
            // Sections are shown in array order, so reordering the table reorders the policy on
            // screen.
            foreach (var (heading, body) in sections)
            {
                // An empty heading adds only the body with no heading block. The first entry uses
                // this for its unheaded introduction.
                if (heading.Length > 0)
                {
                    // The top margin of 14 separates each heading from the previous section's
                    // body, and the bottom margin of 4 keeps it close to its own body.
                    panel.Children.Add(new TextBlock
                    {
                        Text = heading,
                        FontSize = 14,
                        FontWeight = FontWeights.Bold,
                        Margin = new Thickness(0, 14, 0, 4),
                    });
                }
                // The body wraps to the panel width. The light grey foreground is set explicitly
                // so it shows against the window's dark background from the XAML.
                panel.Children.Add(new TextBlock
                {
                    Text = body,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)),
                });
            }
        }

        /// <summary>
        /// True once the person accepts the privacy policy.
        /// </summary>
        public bool Accepted { get; private set; }

        /// <summary>
        /// Closes without changing Accepted, so in the plain mode Accepted stays false.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            // Set before Close so the value is in place when ShowDialog returns to the caller.
            Accepted = true;
            Close();
        }

        private void DeclineButton_Click(object sender, RoutedEventArgs e)
        {
            // Explicitly false, the same as when the window is closed any other way. Only the
            // Accept button sets it true.
            Accepted = false;
            Close();
        }

        /// <summary>
        /// Each entry is a heading and a body, rendered by the constructor. The wording is tied to
        /// CurrentVersion, and an empty heading means no heading line.
        /// </summary>
        private static readonly (string Heading, string Body)[] Sections =
        {
            ("", "This policy explains what information ZALNOLIN collects, why we collect it, and how we handle it. " +
                 "ZALNOLIN is provided by Lakeview Township, the Harbor Arts Volunteers, and Sam Example (developer)."),
            ("What we collect", "When you create an account and use ZALNOLIN, we collect your name, whether you are over 13, " +
                 "your login information, and statistics about your computer system, such as your hardware and operating system."),
            ("How we use it", "We use this information to generate a unique API key that gives you access to the software. " +
                 "Your computer system statistics help us make sure ZALNOLIN performs its best on your machine. " +
                 "We do not use your information for any other purpose."),
            ("Usage data and Understudy", "ZALNOLIN also collects usage data about how you choreograph, such as how you use water, " +
                 "lighting and effects, and which of the software's suggestions you keep or remove. This data is stored on your " +
                 "computer and, unless you turn off Sync Understudy, on a secure server. It is used only to train ZALNOLIN's Understudy " +
                 "feature in your personal style of choreography. No personally identifiable information is stored in it, and the " +
                 "data points can only be used by the software."),
            ("Opting out of Understudy", "You can opt out at any time in Settings, under Understudy. Turn off Sync Understudy to " +
                 "keep this data on your computer only. Turn off Allow Understudy to stop collecting it altogether; ZALNOLIN will ask you " +
                 "to confirm, and then deletes what Understudy has learned, on your computer and on our server."),
            ("Sharing and selling", "We do not share or sell the information we collect."),
            ("Children", "ZALNOLIN asks whether you are over 13 because of the Children’s Online Privacy Protection Act (COPPA). " +
                 "Children under 13 may not use ZALNOLIN without a parent or guardian’s permission. If you are under 13, a parent or " +
                 "guardian must email info@lakeview-shows.example to give consent before an account is created. We do not knowingly " +
                 "collect information from a child under 13 without that permission. If you believe a child has provided information " +
                 "without a parent or guardian’s permission, contact us at info@lakeview-shows.example, and we will delete it. Please " +
                 "see our End User License Agreement for details on how ZALNOLIN and the choreography created with it are licensed and owned."),
            ("Security", "We take reasonable steps to protect your information from unauthorized access, but no system can be " +
                 "guaranteed to be completely secure."),
            ("Your choices", "You can ask us to access, correct, or delete your information at any time by contacting us at " +
                 "info@lakeview-shows.example. Deleting your information will end your access to ZALNOLIN. You can also opt out of " +
                 "Understudy at any time in Settings (see Opting out of Understudy)."),
            ("Changes to this policy", "If we change this policy, we will update the effective date above and, where appropriate, " +
                 "let you know within the software."),
            ("Contact", "Questions about this policy can be sent to info@lakeview-shows.example."),
        };
    }
}
