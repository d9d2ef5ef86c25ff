/*
 * Starts the terminal. Main first lets Velopack handle its own startup hooks, then checks the
 * update feed. When an installed copy finds a newer release, it downloads and applies it and
 * restarts instead of opening the window. Any update failure is appended to a local log, and
 * startup continues with the current version.
 */
using System.IO;
using System.Windows;
using Velopack;

namespace ForgedSpaceTerminal;

public partial class App : Application
{
    internal const string UpdateFeed = "https://updates.example/releases/windows/stable";

    internal static string ClientVersion => typeof(App).Assembly
        .GetName().Version?.ToString(3) ?? "unknown";

    [STAThread]
    private static void Main(string[] args)
    {
        // This must run before WPF resources, WebView2 or the shell are initialised.
        VelopackApp.Build().Run();

        if (TryApplyStartupUpdate())
        {
            return;
        }

        var application = new App();
        application.InitializeComponent();
        application.Run(new MainWindow());
    }

    private static bool TryApplyStartupUpdate()
    {
        try
        {
            var manager = new UpdateManager(UpdateFeed);
            // Copies not installed through Velopack never contact the feed and always start
            // normally.
            if (!manager.IsInstalled)
            {
                return false;
            }

            // Blocks on the async calls because Main is synchronous and no WPF dispatcher exists
            // yet.
            var update = manager.CheckForUpdatesAsync()
                .GetAwaiter()
                .GetResult();
            if (update is null)
            {
                return false;
            }

            // Download and apply before the WPF window is constructed. This keeps
            // the WebView2 user-data directory closed while Velopack replaces files.
            manager.DownloadUpdatesAsync(update)
                .GetAwaiter()
                .GetResult();
            // When this returns true, Main exits without creating the application or its window.
            manager.ApplyUpdatesAndRestart(update);
            return true;
        }
        catch (Exception error)
        {
            WriteUpdateDiagnostic(error);
            return false;
        }
    }

    private static void WriteUpdateDiagnostic(Exception error)
    {
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "ForgedSpaceTerminal", "logs");
            Directory.CreateDirectory(root);
            File.AppendAllText(Path.Combine(root, "updater.log"),
                $"{DateTimeOffset.UtcNow:O} {error.GetType().Name}: {error.Message}{Environment.NewLine}");
        }
        catch
        {
            // Updates are best-effort; never interrupt terminal startup for a log.
        }
    }
}
