/*
 * Entry point: runs Velopack's startup handling, then creates and runs the WPF application on an
 * STA thread.
 */
using Velopack;

namespace ZALNOLIN.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before any window exists, so Velopack can handle its install and update hooks
        // first.
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
