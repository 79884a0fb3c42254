/*
 * Tracks the cursor under KWin by loading a small script into the compositor that calls back into
 * this process over D-Bus. StartAsync first registers a handler for SetPosition on this
 * connection. It then writes the embedded script, with the connection's unique bus name filled in,
 * to a per-process file. Finally it asks KWin to unload any earlier copy, load the file and start
 * scripts. Each incoming call carries a position plus a bounds rectangle, which the handler passes
 * to the base class through ReportPosition. StopAsync unloads the script and deletes the file.
 */
namespace Catomania.Input;

using System;
using System.IO;
using System.Threading.Tasks;
using Catomania.Simulation;
using Tmds.DBus.Protocol;

public sealed class KWinCursorPositionProvider(Func<SimulationRect>? screenBoundsProvider = null)
    : CompositorCursorPositionProvider(screenBoundsProvider)
{
    /// <summary>
    /// The handler accepts calls only at this path, interface and member; anything else gets an
    /// unknown-method error.
    /// </summary>
    public const string ObjectPath = "/org/catomania/CursorTracker";
    public const string InterfaceName = "org.catomania.CursorTracker";
    public const string SetPositionMethod = "SetPosition";

    private const string ScriptResourceName = "Catomania.Input.Scripts.kwin-cursor.js";
    private const string ServicePlaceholder = "%SERVICE%";
    private const string PluginName = "catomania-cursor";
    private const string KWinService = "org.kde.KWin";
    private const string ScriptingPath = "/Scripting";
    private const string ScriptingInterface = "org.kde.kwin.Scripting";
    /// <summary>
    /// Set by StartAsync. StopAsync deletes the file only if this was assigned.
    /// </summary>
    private string? _scriptPath;

    public override string Name => "KWin";

    /// <summary>
    /// Reads the embedded script and replaces every %SERVICE% with the given bus name, so the
    /// script knows where to send positions. Throws if the resource is absent.
    /// </summary>
    public static string CreateScript(string service)
    {
        using var stream = typeof(KWinCursorPositionProvider).Assembly.GetManifestResourceStream(ScriptResourceName)
            ?? throw new InvalidOperationException($"Resource {ScriptResourceName} is not found.");
        using var reader = new StreamReader(stream);

        return reader.ReadToEnd().Replace(ServicePlaceholder, service, StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts only a body of six Int32 values or six Double values, in the order x, y, then the
    /// four bounds values. A mixed or different signature returns false with zero position and
    /// empty bounds.
    /// </summary>
    internal static bool TryReadPosition(Message message, out ScreenPoint position, out SimulationRect bounds)
    {
        position = ScreenPoint.Zero;
        bounds = SimulationRect.Empty;

        var signature = message.SignatureAsString;

        if (signature != "iiiiii" && signature != "dddddd")
        {
            return false;
        }

        var reader = message.GetBodyReader();
        var values = new double[6];

        for (var index = 0; index < values.Length; index++)
        {
            // The first signature character picks the reader for all six values; the exact-match
            // check above guarantees they share a type.
            values[index] = signature[0] == 'i'
                ? reader.ReadInt32()
                : reader.ReadDouble();
        }

        position = new ScreenPoint(values[0], values[1]);
        bounds = new SimulationRect(values[2], values[3], values[4], values[5]);

        return true;
    }

    protected override async Task StartAsync(DBusConnection connection)
    {
        connection.AddMethodHandler(new PositionHandler(this));

        var runtimeDirectory = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // Falls back to the system temp directory when XDG_RUNTIME_DIR is unset or empty.
        var directory = string.IsNullOrEmpty(runtimeDirectory) ? Path.GetTempPath() : runtimeDirectory;

        // The process id in the file name keeps concurrent instances from overwriting each other's
        // script file.
        _scriptPath = Path.Combine(directory, $"catomania-{Environment.ProcessId}-kwin-cursor.js");
        await File.WriteAllTextAsync(_scriptPath, CreateScript(connection.UniqueName)).ConfigureAwait(false);

        // Unloads any script already registered under PluginName before loading, so the load
        // starts without a copy left by an earlier run.
        await UnloadScriptAsync(connection).ConfigureAwait(false);

        var loadCall = CreateMethodCall(
            connection,
            KWinService,
            ScriptingPath,
            ScriptingInterface,
            "loadScript",
            _scriptPath,
            PluginName);
        var scriptId = await connection.CallMethodAsync(loadCall, static (message, _) => message.GetBodyReader().ReadInt32())
            .ConfigureAwait(false);

        // KWin's loadScript returns a negative id on failure; this is turned into an exception so
        // start is never called for a script that did not load.
        if (scriptId < 0)
        {
            throw new InvalidOperationException("KWin has refused to load the cursor tracking script.");
        }

        var startCall = CreateMethodCall(connection, KWinService, ScriptingPath, ScriptingInterface, "start");
        await connection.CallMethodAsync(startCall).ConfigureAwait(false);
    }

    protected override async Task StopAsync(DBusConnection connection)
    {
        // The finally block removes the script file even when the unload call fails.
        try
        {
            await UnloadScriptAsync(connection).ConfigureAwait(false);
        }
        finally
        {
            if (_scriptPath is not null)
            {
                File.Delete(_scriptPath);
            }
        }
    }

    private static Task UnloadScriptAsync(DBusConnection connection)
    {
        var unloadCall = CreateMethodCall(
            connection,
            KWinService,
            ScriptingPath,
            ScriptingInterface,
            "unloadScript",
            PluginName);

        return connection.CallMethodAsync(unloadCall);
    }

    /// <summary>
    /// Serves D-Bus calls made to ObjectPath, but not to paths below it.
    /// </summary>
    private sealed class PositionHandler(KWinCursorPositionProvider owner) : IPathMethodHandler
    {
        public string Path => ObjectPath;

        public bool HandlesChildPaths => false;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            var request = context.Request;

            if (request.InterfaceAsString != InterfaceName ||
                request.MemberAsString != SetPositionMethod ||
                !TryReadPosition(request, out var position, out var bounds))
            {
                context.ReplyUnknownMethodError();
                return ValueTask.CompletedTask;
            }

            owner.ReportPosition(position, bounds);

            // Sends an empty reply only when the caller asked for one; one-way calls get no reply.
            if (!context.NoReplyExpected)
            {
                using var writer = context.CreateReplyWriter(null);
                context.Reply(writer.CreateMessage());
            }

            return ValueTask.CompletedTask;
        }
    }
}
