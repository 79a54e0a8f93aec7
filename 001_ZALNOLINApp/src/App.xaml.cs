/*
 * The WPF application: Program.Main creates it after Velopack's hooks, and on startup it opens the
 * main editor window.
 */
using System.Windows;

namespace ZALNOLIN.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
