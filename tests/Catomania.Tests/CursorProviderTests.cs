/*
 * Integration tests for the composite cursor provider from CursorPositionProviderFactory, each run
 * under set environment variables. The X11 path runs against Xvfb and xdotool. The KWin and GNOME
 * Shell paths run against fake D-Bus peers on a private dbus-daemon, which PrivateBus starts once
 * for the whole class. Each test adds its environment scopes and peer connections to _cleanup, and
 * Dispose releases them in reverse order. A per-instance temp folder serves as both runtime and
 * data directory.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Catomania.Input;
using Catomania.Simulation;
using Tmds.DBus.Protocol;

namespace Catomania.Tests;

public sealed class CursorProviderTests(CursorProviderTests.PrivateBus bus) : IClassFixture<CursorProviderTests.PrivateBus>, IDisposable
{
    /// <summary>
    /// With this 2560 × 1440 screen, a position of (640, 360) reported in a 1280 × 720 area is
    /// expected back doubled, as (1280, 720).
    /// </summary>
    private static readonly SimulationRect Screen = new(0, 0, 2560, 1440);

    private readonly string _folder = Directory.CreateTempSubdirectory("catomania-cursor-").FullName;
    private readonly List<IDisposable> _cleanup = [];

    [Fact]
    public void The_default_stack_tracks_the_X11_pointer()
    {
        using var xvfb = TestAppBuilder.StartXvfb("800x600", out var display);
        // Points DISPLAY at Xvfb for native code; the finally block clears it again.
        TestAppBuilder.SetNativeEnvironment("DISPLAY", display);
        try
        {
            using var cursor = CreateDefault("x11", null);
            // The provider must read back exactly the pointer that xdotool set, with X11 as the
            // active source.
            Process.Start("xdotool", "mousemove 321 123").WaitForExit();

            Assert.True(cursor.TryGetPosition(out var position));
            Assert.Equal(new ScreenPoint(321, 123), position);
            Assert.Equal("X11", cursor.ActiveProviderName);
        }
        finally
        {
            TestAppBuilder.SetNativeEnvironment("DISPLAY", null);
            xvfb.Kill();
        }
    }

    [Fact]
    public async Task The_KWin_script_reports_reach_the_pet_in_screen_space_until_it_quits()
    {
        var calls = new ConcurrentQueue<(string Member, string Sender, string[] Args)>();
        // The fake KWin records each call's member, sender and string arguments. It replies with
        // int 0 to loadScript, bool true to unloadScript, and an empty body to anything else.
        // loadScript carries a script path and a plugin name.
        var kwin = await StartPeerAsync("org.kde.KWin", "/Scripting", context =>
        {
            var reader = context.Request.GetBodyReader();
            var member = context.Request.MemberAsString!;
            calls.Enqueue((member, context.Request.SenderAsString!,
                member == "start" ? [] : member == "loadScript" ? [reader.ReadString(), reader.ReadString()] : [reader.ReadString()]));
            using var writer = context.CreateReplyWriter(member switch { "loadScript" => "i", "unloadScript" => "b", _ => null });
            if (member == "loadScript") writer.WriteInt32(0);
            if (member == "unloadScript") writer.WriteBool(true);
            context.Reply(writer.CreateMessage());
        });
        var cursor = CreateDefault("wayland", "KDE");

        // The first query returns false because the tracker still connects in the background.
        Assert.False(cursor.TryGetPosition(out _));
        await WaitUntil(() => calls.Any(call => call.Member == "start"));
        var load = calls.Single(call => call.Member == "loadScript");
        var script = File.ReadAllText(load.Args[0]);
        Assert.Equal("catomania-cursor", load.Args[1]);
        // The %SERVICE% placeholder must be replaced by the pet's bus name, the sender of
        // loadScript, so the script calls back to it.
        Assert.DoesNotContain("%SERVICE%", script);
        Assert.Contains($"callDBus(\"{load.Sender}\", \"/org/catomania/CursorTracker\", \"org.catomania.CursorTracker\", \"SetPosition\"", script);

        // The test calls SetPosition on the pet as the KWin script would.
        await SetPositionAsync(kwin, load.Sender, 640, 360, 0, 0, 1280, 720);
        Assert.True(cursor.TryGetPosition(out var position));
        Assert.Equal(new ScreenPoint(1280, 720), position);
        Assert.Equal("KWin", cursor.ActiveProviderName);

        // A mixed body is refused and leaves the last position in place.
        await Assert.ThrowsAsync<DBusErrorReplyException>(() => SetPositionAsync(kwin, load.Sender, 1, 1, 0, 0, 1280, 720.5));
        Assert.True(cursor.TryGetPosition(out position));
        Assert.Equal(new ScreenPoint(1280, 720), position);

        // The pet disposes on its UI thread, off the thread pool that the D-Bus replies come in on.
        await Task.Factory.StartNew(cursor.Dispose, TaskCreationOptions.LongRunning);
        // An unload comes before the load and start, and Dispose sends a final unload and deletes
        // the temporary script file.
        Assert.Equal(["unloadScript", "loadScript", "start", "unloadScript"], calls.Select(call => call.Member));
        Assert.False(File.Exists(load.Args[0]));
    }

    [Fact]
    public async Task Quitting_while_the_KWin_tracker_still_connects_releases_its_bus_connection()
    {
        var observer = await StartPeerAsync("org.catomania.Observer", "/", _ => { });
        var owners = new ConcurrentQueue<(string Name, bool Owned)>();
        // Each NameOwnerChanged signal is read as the name and whether its new owner is non-empty.
        // The old owner is skipped.
        using var watch = await observer.WatchSignalAsync("org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "NameOwnerChanged",
            static (Message message, object? _) =>
            {
                var reader = message.GetBodyReader();
                var name = reader.ReadString();
                reader.ReadString();
                return (name, reader.ReadString().Length > 0);
            },
            (Notification<(string Name, bool Owned)> change) => owners.Enqueue(change.Value), ObserverFlags.None, emitOnCapturedContext: false);
        var cursor = CreateDefault("wayland", "KDE");

        // The first query starts connecting in the background; the pet quits before it is done.
        Assert.False(cursor.TryGetPosition(out _));
        cursor.Dispose();
        // Some name must have been acquired, and every acquired name later released. This proves
        // the connection opened in the background was closed after Dispose.
        await WaitUntil(() => owners.Any(owner => owner.Owned)
            && owners.Where(owner => owner.Owned).All(owner => owners.Contains((owner.Name, false))));
    }

    [Fact]
    public async Task The_GNOME_Shell_extension_is_installed_enabled_and_polled()
    {
        var enabled = new ConcurrentQueue<string>();
        // The fake GNOME Shell records each extension id it is asked to enable and replies true.
        await StartPeerAsync("org.gnome.Shell", "/org/gnome/Shell", context =>
        {
            enabled.Enqueue(context.Request.GetBodyReader().ReadString());
            using var writer = context.CreateReplyWriter("b");
            writer.WriteBool(true);
            context.Reply(writer.CreateMessage());
        });
        // The fake extension answers every call with four int32 values: position and area.
        await StartPeerAsync("org.catomania.CursorTracker", "/org/catomania/CursorTracker", context =>
        {
            using var writer = context.CreateReplyWriter("iiii");
            foreach (var value in new[] { 640, 360, 1280, 720 })
            {
                writer.WriteInt32(value);
            }

            context.Reply(writer.CreateMessage());
        });
        using var cursor = CreateDefault("wayland", "GNOME");

        var position = ScreenPoint.Zero;
        // Polls, because the position arrives only after the extension is installed, enabled and
        // queried.
        await WaitUntil(() => cursor.TryGetPosition(out position));
        Assert.Equal(new ScreenPoint(1280, 720), position);
        Assert.Equal("GNOME Shell", cursor.ActiveProviderName);
        Assert.Equal([GnomeShellCursorPositionProvider.ExtensionUuid], enabled);

        // The extension must be written under XDG_DATA_HOME/gnome-shell/extensions/<uuid>, and
        // each file must match its bundled text.
        var directory = Path.Combine(_folder, "gnome-shell", "extensions", GnomeShellCursorPositionProvider.ExtensionUuid);
        foreach (var fileName in GnomeShellCursorPositionProvider.ExtensionFiles)
        {
            Assert.Equal(GnomeShellCursorPositionProvider.ReadExtensionFile(fileName), File.ReadAllText(Path.Combine(directory, fileName)));
        }

        using var metadata = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "metadata.json")));
        Assert.Equal(GnomeShellCursorPositionProvider.ExtensionUuid, metadata.RootElement.GetProperty("uuid").GetString());
        // InstallExtension returns false when the files already match, and true once one differs
        // and is rewritten.
        Assert.False(GnomeShellCursorPositionProvider.InstallExtension(directory));
        File.WriteAllText(Path.Combine(directory, "extension.js"), "// old");
        Assert.True(GnomeShellCursorPositionProvider.InstallExtension(directory));
    }

    public void Dispose()
    {
        foreach (var item in Enumerable.Reverse(_cleanup))
        {
            item.Dispose();
        }
    }

    private CompositeCursorPositionProvider CreateDefault(string sessionType, string? desktop)
    {
        // Sets the session type and desktop, clears WAYLAND_DISPLAY, and points the runtime and
        // data directories at the temp folder. The scope is undone in Dispose.
        _cleanup.Add(new EnvironmentScope(
            ("XDG_SESSION_TYPE", sessionType),
            ("WAYLAND_DISPLAY", null),
            ("XDG_CURRENT_DESKTOP", desktop),
            ("XDG_RUNTIME_DIR", _folder),
            ("XDG_DATA_HOME", _folder)));
        // Screen is passed as the fixed screen bounds.
        return CursorPositionProviderFactory.CreateDefault(new FallbackCursorPositionProvider(), null, () => Screen);
    }

    /// <summary>Puts a peer on the private session bus under the given name.</summary>
    private Task<DBusConnection> StartPeerAsync(string name, string path, Action<MethodContext> handle) => Task.Run(async () =>
    {
        var connection = new DBusConnection(bus.Address);
        _cleanup.Add(connection);
        await connection.ConnectAsync();
        connection.AddMethodHandler(new PathHandler(path, handle));
        await connection.RequestNameAsync(name);
        return connection;
    });

    private static Task SetPositionAsync(DBusConnection connection, string destination, params double[] values)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(destination, "/org/catomania/CursorTracker", "org.catomania.CursorTracker", "SetPosition",
            string.Concat(values.Select(value => value == Math.Floor(value) ? 'i' : 'd')));
        foreach (var value in values)
        {
            if (value == Math.Floor(value))
            {
                writer.WriteInt32((int)value);
            }
            else
            {
                writer.WriteDouble(value);
            }
        }

        return connection.CallMethodAsync(writer.CreateMessage());
    }

    /// <summary>
    /// Polls every 20 ms and fails after 10 s.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Routes calls on exactly one object path, with no child paths, to the given handler.
    /// </summary>
    private sealed class PathHandler(string path, Action<MethodContext> handle) : IPathMethodHandler
    {
        public string Path => path;

        public bool HandlesChildPaths => false;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            handle(context);
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// One session bus for the whole class: Tmds.DBus reads DBUS_SESSION_BUS_ADDRESS once per process.
    /// </summary>
    public sealed class PrivateBus : IDisposable
    {
        /// <summary>
        /// --print-address=1 writes the bus address to standard output, which the constructor reads
        /// as the first line.
        /// </summary>
        private readonly Process _daemon = Process.Start(new ProcessStartInfo("dbus-daemon", "--session --nofork --print-address=1")
        {
            RedirectStandardOutput = true,
        })!;

        public PrivateBus()
        {
            Address = _daemon.StandardOutput.ReadLine()!;
            // The code under test connects through this variable, so it reaches this private
            // daemon.
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", Address);
        }

        public string Address { get; }

        public void Dispose() => _daemon.Kill();
    }
}
