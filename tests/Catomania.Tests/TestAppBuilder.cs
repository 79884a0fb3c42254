using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Headless;
using Catomania;
using Catomania.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
// The tests share the one UI thread, the process environment and the settings folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Catomania.Tests;

public static class TestAppBuilder
{
    /// <summary>Settings folder root of every test; App's own SettingsStorage writes below it.</summary>
    public static readonly string ConfigHome = Directory.CreateTempSubdirectory("catomania-tests-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        // No desktop's pointer reaches the pet windows: only the X11 test opens a display, its own.
        SetNativeEnvironment("DISPLAY", null);
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    /// <summary>
    /// libX11 reads the C environment, which Environment.SetEnvironmentVariable does not change on
    /// Unix.
    /// </summary>
    public static void SetNativeEnvironment(string name, string? value)
    {
        Environment.SetEnvironmentVariable(name, value);
        _ = value is null ? unsetenv(name) : setenv(name, value, 1);
    }

    /// <summary>Starts an X server of its own on a free display and returns it with its name.</summary>
    public static Process StartXvfb(string size, out string display)
    {
        var xvfb = Process.Start(new ProcessStartInfo("Xvfb", $"-displayfd 1 -noreset -screen 0 {size}x24")
        {
            RedirectStandardOutput = true,
        })!;
        display = ":" + xvfb.StandardOutput.ReadLine();
        return xvfb;
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern int unsetenv(string name);
}
