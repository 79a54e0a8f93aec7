/*
 * The WPF application: Program.Main creates it after Velopack's hooks, and on startup it asks for
 * the launch-time consent (privacy policy, then registration without a key, then the licence)
 * before it opens the main editor window. A person who declines any of them does not enter: the
 * application shuts down.
 */
using System.Windows;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.App.Persistence;

namespace ZALNOLIN.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Until the main window exists, closing a consent dialog must not end the application.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (!LaunchConsentGiven(AppSettings.Load()))
        {
            Shutdown();
            return;
        }
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    /// <summary>
    /// The mandatory launch-time consent: the current privacy policy accepted, an API key saved or
    /// requested (RegistrationDialog.MayEnter), and the current licence accepted. Each acceptance is
    /// saved, so it is asked again only when its version changes or nothing was accepted yet.
    /// </summary>
    private static bool LaunchConsentGiven(AppSettings settings)
    {
        if (settings.PrivacyAcceptedVersion < PrivacyPolicyDialog.CurrentVersion)
        {
            var privacy = new PrivacyPolicyDialog(requireAcceptance: true);
            privacy.ShowDialog();
            if (!privacy.Accepted) return false;
            settings.PrivacyAcceptedVersion = PrivacyPolicyDialog.CurrentVersion;
            settings.Save();
        }
        if (string.IsNullOrWhiteSpace(settings.SongLibraryApiKey))
        {
            var registration = new RegistrationDialog(settings, mandatory: true) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            registration.ShowDialog();
            if (!registration.MayEnter) return false;
        }
        if (settings.EulaAcceptedVersion < EulaDialog.CurrentVersion)
        {
            if (new EulaDialog(viewOnly: false) { WindowStartupLocation = WindowStartupLocation.CenterScreen }.ShowDialog() != true) return false;
            settings.EulaAcceptedVersion = EulaDialog.CurrentVersion;
            settings.Save();
        }
        return true;
    }
}
