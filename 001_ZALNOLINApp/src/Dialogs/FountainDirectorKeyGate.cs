/*
 * Guards saving the Fountain Director account's API key: that key needs its password as well.
 * The password can only be checked by the vendor's key server, which this program has no way to
 * ask, so the password step refuses.
 */
using System.Windows;

namespace ZALNOLIN.App.Dialogs;

internal static class FountainDirectorKeyGate
{
    /// <summary>True when the key's account is the Fountain Director account (by its full name).</summary>
    public static bool IsFountainDirector(string fullName) =>
        string.Equals(fullName.Trim(), "Fountain Director", StringComparison.OrdinalIgnoreCase);

    /// <summary>False: the password cannot be checked here, so the key is not accepted.</summary>
    public static bool AskPassword(Window owner)
    {
        MessageBox.Show(owner, "The Fountain Director key needs its password, and it cannot be checked here. The key was not saved.",
            "Fountain Director", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }
}
