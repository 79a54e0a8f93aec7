/*
 * Lets a person either request an API key from the server or paste one they already have. Both
 * paths write to the shared AppSettings and save it. A request stores the pending email. An
 * accepted key replaces the saved key and clears the pending request. While a network call runs,
 * _busy blocks the other buttons and closing. In mandatory mode the Closing handler asks before
 * letting the person leave without a key or a request. MayEnter tells the caller the outcome after
 * the dialog closes.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.Core.SongLibrary;
using ZALNOLIN.Shared;
using MessageBox = System.Windows.MessageBox;

namespace ZALNOLIN.App.Dialogs
{
    /// <summary>
    /// Requesting an API key, or pasting one that was received.
    /// </summary>
    public partial class RegistrationDialog : Window
    {
        /// <summary>
        /// The dated version of the privacy policy this program shows --
        /// a request is recorded with it, so the administrators can tell
        /// whose acceptance is out of date. Revise with the policy text.
        /// </summary>
        public const string PrivacyPolicyVersion = "2026-11-02";

        /// <summary>
        /// Appended to the pending banner after a successful request.
        /// </summary>
        public const string WhileYouWaitText =
            "While you wait for your API key, you can watch the training videos and play " +
            "with a provided song. You will not have access to the song library, and you " +
            "cannot submit songs, until you receive your API key. There is no charge to use " +
            "this software.";

        /// <summary>
        /// True once a request has been sent.
        /// </summary>
        public bool RequestSent { get; private set; }

        /// <summary>
        /// True when the person may go on into the program: a key was saved,
        /// a request was sent, or registering was not mandatory.
        /// </summary>
        public bool MayEnter => _keySaved || RequestSent || !_mandatory;

        /// <summary>
        /// Shared with the caller and saved here whenever a request succeeds or a key is accepted.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Fixed at construction. When true, Not Now is hidden and Window_Closing asks before
        /// closing.
        /// </summary>
        private readonly bool _mandatory;
        /// <summary>
        /// True only while a network call is awaited. Set through SetBusy.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set only after an accepted key has been saved, and before DialogResult is set, so
        /// Window_Closing lets the dialog close.
        /// </summary>
        private bool _keySaved;

        public RegistrationDialog(AppSettings settings, bool mandatory = false)
        {
            InitializeComponent();
            _settings = settings;
            // A pending request turns off mandatory mode. Example: with mandatory true and a saved
            // requested email, _mandatory is false, so Not Now appears and Escape works.
            _mandatory = mandatory && string.IsNullOrWhiteSpace(settings.RegistrationRequestedEmail);
            if (_mandatory)
            {
                NotNowButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Escape presses Not Now. In mandatory mode there is no cancel button, so Escape
                // does nothing.
                NotNowButton.IsCancel = true;
            }
            Closing += Window_Closing;
            // A previously accepted agreement version of 2 or higher pre-ticks the box, so the
            // person need not accept it again.
            if (_settings.EulaAcceptedVersion >= 2)
            {
                EulaCheck.IsChecked = true;
            }
            // A request sent in an earlier session is shown as pending, and the form stays visible
            // for a new request.
            if (!string.IsNullOrWhiteSpace(_settings.RegistrationRequestedEmail))
            {
                PendingText.Text = "A request for " + _settings.RegistrationRequestedEmail +
                    " was sent. You will receive your API key by email once an administrator approves it. " +
                    "When it arrives, paste it in the box below.";
                PendingBanner.Visibility = Visibility.Visible;
            }
            Loaded += (_, _) => NameBox.Focus();
        }

        private void EulaLink_Click(object sender, RoutedEventArgs e)
        {
            // The result is not read, so the EULA checkbox must still be ticked by hand.
            new EulaDialog(true) { Owner = this }.ShowDialog();
        }

        private void PrivacyLink_Click(object sender, RoutedEventArgs e)
        {
            // Opened without requireAcceptance, so it is a plain closable window. Consent here
            // comes only from PrivacyCheck.
            new PrivacyPolicyDialog { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Red for errors, green otherwise. Each call in this file passes error: true.
        /// </summary>
        private void ShowMessage(string text, bool error)
        {
            MessageText.Text = text;
            MessageText.Foreground = error
                ? new SolidColorBrush(Color.FromRgb(0xE0, 0x5C, 0x5C))
                : new SolidColorBrush(Color.FromRgb(0x7F, 0xD6, 0x9B));
            MessageText.Visibility = Visibility.Visible;
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            // Not Now is disabled as well, so the dialog cannot be dismissed mid-request.
            SubmitButton.IsEnabled = UseKeyButton.IsEnabled = NotNowButton.IsEnabled = !busy;
        }

        /// <summary>
        /// The _busy check stops a second click or Enter from sending a duplicate request while one
        /// is awaited.
        /// </summary>
        private async void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            var name = NameBox.Text.Trim();
            var email = EmailBox.Text.Trim();
            // Checks run in order and only the first failure is shown. Example: a one-letter name
            // reports the name, even when the email is also empty.
            string? problem =
                name.Length < 2 ? "Enter your full name." :
                !LooksLikeEmail(email) ? "Enter a valid email address." :
                AgeCheck.IsChecked != true ? "Please confirm that you are 13 or older. Under 13? A parent or guardian must email info@lakeview-shows.example first." :
                EulaCheck.IsChecked != true ? "You must accept the End User License Agreement." :
                PrivacyCheck.IsChecked != true ? "You must accept the Privacy Policy." : null;
            if (problem is not null)
            {
                ShowMessage(problem, error: true);
                return;
            }
            // Clears the previous error before the new attempt.
            MessageText.Visibility = Visibility.Collapsed;
            SetBusy(true);
            try
            {
                using var client = new SongLibraryClient("");
                // Sends version 2 of the license, matching the EulaAcceptedVersion raised below.
                await client.SubmitRegistrationAsync(name, email,
                    agreedToTerms: true, licenseVersion: 2,
                    privacyPolicyVersion: PrivacyPolicyVersion);
                // A saved requested email makes later dialogs non-mandatory and shows the pending
                // banner. The time is local and kept as text.
                _settings.RegistrationRequestedEmail = email;
                _settings.RegistrationRequestedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                // Only raises the stored version and never lowers a newer one.
                if (_settings.EulaAcceptedVersion < 2)
                {
                    _settings.EulaAcceptedVersion = 2;
                }
                _settings.Save();
                // Hides the form so the same request cannot be sent twice. The key box stays
                // usable.
                FormPanel.Visibility = Visibility.Collapsed;
                PendingText.Text =
                    "Thank you. Your request for " + email + " was sent. You will receive your API key by " +
                    "email once an administrator approves it. When it arrives, paste it in the " +
                    "box below.\n\n" + WhileYouWaitText;
                PendingBanner.Visibility = Visibility.Visible;
                // RequestSent makes MayEnter true and lets Window_Closing close without asking.
                RequestSent = true;
                NotNowButton.Content = "Watch the Training Videos";
                // Made visible because mandatory mode collapsed it. It keeps its Not Now handler,
                // which closes with DialogResult false.
                NotNowButton.Visibility = Visibility.Visible;
                NotNowButton.IsDefault = true;
            }
            catch (SongLibraryException exception)
            {
                // The server's own message is shown as it is.
                ShowMessage(exception.Message, error: true);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                ShowMessage("ZALNOLIN could not reach songlibrary.example. Check your internet connection and try again.", error: true);
            }
            finally
            {
                // Runs on every path, including success, so the buttons are enabled again.
                SetBusy(false);
            }
        }

        private async void UseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            var key = KeyBox.Text.Trim();
            if (key.Length == 0)
            {
                ShowMessage("Paste your API key first.", error: true);
                return;
            }
            MessageText.Visibility = Visibility.Collapsed;
            SetBusy(true);
            try
            {
                // Check before saving: a wrong key should not replace the person's
                // previously saved one. Only what the server accepts is saved.
                using var admin = new AdminApiClient(key);
                // The key is only checked here. If the call throws, the settings are never
                // touched.
                var who = await admin.WhoAmIAsync();
                // A null FullName is checked as an empty name. When the gate matches and
                // AskPassword returns false, the method returns without saving, and finally still
                // re-enables the buttons.
                if (FountainDirectorKeyGate.IsFountainDirector(who.FullName ?? "") &&
                    !FountainDirectorKeyGate.AskPassword(this))
                {
                    return;
                }
                _settings.SongLibraryApiKey = key;
                // An accepted key ends any pending request, so the banner and the mandatory
                // relaxation no longer come from it.
                _settings.RegistrationRequestedEmail = "";
                _settings.RegistrationRequestedAt = "";
                // Only a ticked box counts as accepting the current agreement.
                if (_settings.EulaAcceptedVersion < 2 && EulaCheck.IsChecked == true)
                {
                    _settings.EulaAcceptedVersion = 2;
                }
                _settings.Save();
                // Must come before DialogResult, because setting DialogResult closes the window
                // and raises Window_Closing, which checks this flag.
                _keySaved = true;
                DialogResult = true;
            }
            catch (SongLibraryException)
            {
                ShowMessage(
                    "That API key was not accepted. Check that you pasted all of it, with nothing before or after.",
                    error: true);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                ShowMessage("ZALNOLIN could not reach songlibrary.example to check the key. Check your internet connection and try again.", error: true);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void NotNowButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog. MayEnter then depends on RequestSent or on the dialog not being
            // mandatory.
            DialogResult = false;
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is always allowed once a key has succeeded, and, when no network call is in
            // progress, when not mandatory or once a request has succeeded.
            if ((!_busy && (!_mandatory || RequestSent)) || _keySaved)
            {
                return;
            }
            // Blocks closing without asking while a network call is in progress.
            if (_busy)
            {
                e.Cancel = true;
                return;
            }
            // Only Yes lets the window close. MayEnter then stays false for the caller.
            if (MessageBox.Show(this,
                    "ZALNOLIN can't be used until you request an API key or enter one you were given." +
                    "\n\nExit ZALNOLIN?",
                    "ZALNOLIN",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
            }
        }

        private static bool LooksLikeEmail(string email)
        {
            var at = email.IndexOf('@');
            return email.Length >= 5 && at > 0 && at == email.LastIndexOf('@')
                && email.IndexOf('.', at) > at + 1 && !email.EndsWith('.') && !email.Contains(' ');
        }
    }
}
