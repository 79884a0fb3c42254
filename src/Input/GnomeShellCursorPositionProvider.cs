/*
 * Installs an embedded GNOME Shell extension into the user's extension folder and asks the Shell
 * over D-Bus to enable it when the base class starts. After that, each position query starts at
 * most one asynchronous GetPosition call to the extension's service. A reply gives a logical point
 * and frame, which go to the base class for mapping to screen pixels. D-Bus failures clear the
 * position and pause requests for a retry interval. An in-flight flag and a retry timestamp are
 * shared between the query thread and the call's continuation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Catomania.Simulation;
using Tmds.DBus.Protocol;

namespace Catomania.Input;

/// <summary>
/// Tracks the GNOME Shell cursor through a small Shell extension that exports a
/// session-bus method with its ready <c>global.get_pointer</c> value. GNOME Mutter does
/// not expose a public external cursor API, so this provider polls that method.
/// </summary>
public sealed class GnomeShellCursorPositionProvider : CompositorCursorPositionProvider
{
    /// <summary>GNOME extension identifier and directory name.</summary>
    public const string ExtensionUuid = "catomania-cursor@catomania";

    private const string ExtensionResourcePrefix =
        "Catomania.Input.Scripts.GnomeShellExtension.";
    private const string TrackerService = "org.catomania.CursorTracker";
    private const string TrackerPath = "/org/catomania/CursorTracker";
    private const string TrackerInterface = "org.catomania.CursorTracker";
    private const string ShellService = "org.gnome.Shell";
    private const string ShellPath = "/org/gnome/Shell";
    private const string ShellExtensionsInterface = "org.gnome.Shell.Extensions";
    /// <summary>
    /// After a failed call, no new request starts until this many milliseconds of
    /// Environment.TickCount64 have passed.
    /// </summary>
    private const long RetryMilliseconds = 5000;

    /// <summary>Files copied into the GNOME extension directory.</summary>
    public static readonly IReadOnlyList<string> ExtensionFiles = [
        "metadata.json",
        "extension.js",
    ];

    /// <summary>
    /// 0 or 1, claimed with Interlocked.Exchange and reset when the call ends, so only one
    /// GetPosition call is outstanding.
    /// </summary>
    private int _isRequestInFlight;
    /// <summary>
    /// Starts at 0, so the first request is not delayed.
    /// </summary>
    private long _retryTimestamp;

    /// <summary>Creates a provider reading physical screen bounds from the supplied callback.</summary>
    public GnomeShellCursorPositionProvider(
        Func<SimulationRect>? screenBoundsProvider = null)
        : base(screenBoundsProvider)
    {
    }

    /// <inheritdoc />
    public override string Name => "GNOME Shell";

    /// <summary>
    /// User-local GNOME Shell extension directory. XDG_DATA_HOME overrides the default
    /// ~/.local/share according to the XDG Base Directory Specification.
    /// </summary>
    public static string GetExtensionDirectoryPath()
    {
        var root = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An empty variable falls back too, giving
        // <home>/.local/share/gnome-shell/extensions/catomania-cursor@catomania.
        if (string.IsNullOrEmpty(root))
        {
            root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local",
                "share");
        }

        return Path.Combine(root, "gnome-shell", "extensions", ExtensionUuid);
    }

    /// <summary>Copies missing or changed extension files, returning true if any file was written.</summary>
    public static bool InstallExtension(string directoryPath)
    {
        Directory.CreateDirectory(directoryPath);
        var changed = false;
        foreach (var fileName in ExtensionFiles)
        {
            var content = ReadExtensionFile(fileName);
            var destinationPath = Path.Combine(directoryPath, fileName);
            // Unchanged files are not rewritten; only real writes count as a change, which
            // StartAsync reports to the user.
            if (!File.Exists(destinationPath) || File.ReadAllText(destinationPath) != content)
            {
                File.WriteAllText(destinationPath, content);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>Reads an embedded GNOME extension resource by its file name.</summary>
    public static string ReadExtensionFile(string fileName)
    {
        // For example "metadata.json" becomes the prefix followed by "metadata.json".
        var resourceName = ExtensionResourcePrefix + fileName;
        using var stream = typeof(GnomeShellCursorPositionProvider).Assembly
            .GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Resource {resourceName} is not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <inheritdoc />
    protected override async Task StartAsync(DBusConnection connection)
    {
        // An exception from file access or a missing resource escapes to the base class, which
        // marks the provider failed.
        var isInstalled = InstallExtension(GetExtensionDirectoryPath());
        bool isEnabled;
        try
        {
            // A D-Bus error reply is logged and treated as not enabled, so polling still starts;
            // other exceptions still propagate.
            isEnabled = await connection.CallMethodAsync(
                CreateMethodCall(
                    connection,
                    ShellService,
                    ShellPath,
                    ShellExtensionsInterface,
                    "EnableExtension",
                    ExtensionUuid),
                static (message, _) => message.GetBodyReader().ReadBool()).ConfigureAwait(false);
        }
        catch (DBusErrorReplyException exception)
        {
            Console.Error.WriteLine(
                $"Catomania: cannot enable the GNOME Shell extension {ExtensionUuid}: {exception.Message}");
            isEnabled = false;
        }

        if (isInstalled || !isEnabled)
        {
            Console.Error.WriteLine(
                $"Catomania: the GNOME Shell extension {ExtensionUuid} is installed. "
                + "If the animal does not follow the cursor, log out and back in, then "
                + "make sure the extension is enabled in the Extensions application.");
        }
    }

    /// <inheritdoc />
    protected override void OnPositionRequested(DBusConnection connection)
    {
        // During back-off the flag is left untouched. Example: a failure at tick 10000 sets 15000,
        // so a query at 12000 returns at once.
        if (Environment.TickCount64 < Volatile.Read(ref _retryTimestamp)
            || Interlocked.Exchange(ref _isRequestInFlight, 1) == 1)
        {
            return;
        }

        // Not awaited: the reply arrives later through ReportPosition, so the current query
        // returns the previous position, or false before any reply.
        _ = RequestPositionAsync(connection);
    }

    private async Task RequestPositionAsync(DBusConnection connection)
    {
        try
        {
            var (logicalPosition, logicalBounds) = await connection.CallMethodAsync(
                CreateMethodCall(
                    connection,
                    TrackerService,
                    TrackerPath,
                    TrackerInterface,
                    "GetPosition"),
                static (message, _) =>
                {
                    // The body holds four int32 values: x, y, width, height. With frame 1920x1080
                    // and screen 3840x2160 at the origin, point (960, 540) maps to (1920, 1080).
                    var reader = message.GetBodyReader();
                    var x = reader.ReadInt32();
                    var y = reader.ReadInt32();
                    var width = reader.ReadInt32();
                    var height = reader.ReadInt32();
                    return (new ScreenPoint(x, y), new SimulationRect(0, 0, width, height));
                }).ConfigureAwait(false);
            ReportPosition(logicalPosition, logicalBounds);
        }
        catch (Exception exception) when (
            exception is DBusErrorReplyException
                or DBusConnectionException
                or ObjectDisposedException)
        {
            // The extension, sender process, or session bus is temporarily unavailable.
            ClearPosition();
            // With the position cleared, queries return false and the composite moves on to the
            // next provider.
            Volatile.Write(
                ref _retryTimestamp,
                Environment.TickCount64 + RetryMilliseconds);
        }
        finally
        {
            // Runs on every outcome, so a failed call never blocks later requests.
            Volatile.Write(ref _isRequestInFlight, 0);
        }
    }
}
