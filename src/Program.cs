/*
 * Entry point that first runs Velopack's install and update hooks. If --update-check appears
 * anywhere in the arguments, it runs a console update check and returns that check's exit code.
 * Otherwise it starts the Avalonia desktop app.
 */
using System;
using Avalonia;
using Catomania.Models;
using Catomania.Services;

namespace Catomania;

class Program
{
    private const string UpdateCheckArgument = "--update-check";
    private const string UpdateUrlArgument = "--update-url";

    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack post-update/install/uninstall hooks. Returns immediately in normal launches.
        Velopack.VelopackApp.Build().Run();

        if (Array.Exists(args, arg => arg == UpdateCheckArgument))
        {
            return RunUpdateCheck(args);
        }

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);

        return 0;
    }

    // CLI hook: "Catomania --update-check [--update-url URL]".
    private static int RunUpdateCheck(string[] args)
    {
        string? urlOverride = null;
        // Stopping one short of the end ignores a trailing --update-url with no value. If the flag
        // repeats, the last one wins, so "--update-url a --update-url b" yields b.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == UpdateUrlArgument)
            {
                urlOverride = args[i + 1];
            }
        }

        var service = new AppUpdateService(urlOverride);
        // Main is synchronous, so the check is awaited by blocking.
        var report = service.CheckAndUpdateAsync().GetAwaiter().GetResult();
        Console.WriteLine(report.Message);
        // Only an Error report gives exit code 1; every other outcome returns 0.
        return report.Kind == UpdateReportKind.Error ? 1 : 0;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
