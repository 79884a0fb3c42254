using System;
using System.Threading;
using System.Threading.Tasks;
using Catomania.Simulation;
using Tmds.DBus.Protocol;

namespace Catomania.Input;

/// <summary>
/// Base for cross-process cursor sources that report through D-Bus, such as a
/// compositor script or shell extension. It owns one D-Bus connection, isolates
/// connection failures from the fallback listener, and maps the latest logical cursor
/// position to Avalonia's physical screen space.
/// </summary>
public abstract class CompositorCursorPositionProvider : ICursorPositionProvider, IDisposable
{
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(1);

    private readonly Lock _syncRoot = new();
    private readonly Func<SimulationRect> _screenBoundsProvider;
    private DBusConnection? _connection;
    private Task? _startTask;
    private ScreenPoint _logicalPosition;
    private SimulationRect _logicalBounds;
    private bool _hasPosition;
    private volatile bool _failed;
    private volatile bool _disposed;

    /// <summary>Creates a provider reading physical screen bounds from the supplied callback.</summary>
    protected CompositorCursorPositionProvider(Func<SimulationRect>? screenBoundsProvider)
    {
        // A missing callback yields empty bounds, which makes MapToScreen return the logical point
        // unchanged.
        _screenBoundsProvider = screenBoundsProvider ?? (static () => SimulationRect.Empty);
    }

    /// <inheritdoc />
    public abstract string Name { get; }

    /// <inheritdoc />
    public bool IsAvailable => !_failed && !_disposed;

    /// <summary>
    /// Maps a point in the frame used by the compositor source agent to physical screen
    /// coordinates.
    /// </summary>
    public static ScreenPoint MapToScreen(
        ScreenPoint logicalPosition,
        SimulationRect logicalBounds,
        SimulationRect screenBounds)
    {
        // Empty bounds on either side make scaling impossible, so the point is passed through as
        // is rather than divided by a zero width or height.
        if (logicalBounds.IsEmpty || screenBounds.IsEmpty)
        {
            return logicalPosition;
        }

        // Linear map between frames: logical bounds 0,0,1920x1080 and screen bounds 0,0,3840x2160
        // turn logical (960, 540) into (1920, 1080).
        return new ScreenPoint(
            screenBounds.X
                + (logicalPosition.X - logicalBounds.X)
                    * screenBounds.Width / logicalBounds.Width,
            screenBounds.Y
                + (logicalPosition.Y - logicalBounds.Y)
                    * screenBounds.Height / logicalBounds.Height);
    }

    /// <inheritdoc />
    public bool TryGetPosition(out ScreenPoint position)
    {
        position = ScreenPoint.Zero;
        if (!IsAvailable)
        {
            return false;
        }

        // Connecting starts lazily on the first query and runs only once; the query never waits
        // for it.
        _startTask ??= Task.Run(StartAsync);
        var connection = _connection;
        // Backends are asked to poll only after a successful start, so a pending or failed
        // connection triggers no D-Bus calls.
        if (connection is not null
            && _startTask.IsCompletedSuccessfully
            && !_failed)
        {
            OnPositionRequested(connection);
        }

        ScreenPoint logicalPosition;
        SimulationRect logicalBounds;
        using (_syncRoot.EnterScope())
        {
            // Before any report, and after ClearPosition, the query fails so the composite moves
            // on to the next provider.
            if (!_hasPosition)
            {
                return false;
            }

            logicalPosition = _logicalPosition;
            logicalBounds = _logicalBounds;
        }

        // Screen bounds are read outside the lock, so the callback never runs while the lock is
        // held.
        position = MapToScreen(
            logicalPosition,
            logicalBounds,
            _screenBoundsProvider());
        return true;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>Disposes the instance, optionally flushing backend state synchronously.</summary>
    protected virtual void Dispose(bool disposing)
    {
        // Cleanup runs once and only from Dispose(); the finalizer path must not touch the managed
        // connection.
        if (_disposed || !disposing)
        {
            return;
        }

        // Set before the connection is read so StartAsync, if it finishes later, sees the flag and
        // skips backend start.
        _disposed = true;
        var connection = _connection;
        if (connection is null)
        {
            return;
        }

        try
        {
            // StopAsync runs only when the backend actually started, and it is capped at one
            // second so shutdown cannot hang on the bus.
            if (_startTask is { IsCompletedSuccessfully: true } && !_failed)
            {
                Task.Run(() => StopAsync(connection)).Wait(StopTimeout);
            }
        }
        catch (AggregateException exception)
        {
            Console.Error.WriteLine(
                $"Catomania: {Name} cursor tracking cleanup failed: {exception.InnerException?.Message}");
        }
        finally
        {
            // The connection is released even when StopAsync throws or times out.
            connection.Dispose();
        }
    }

    /// <summary>
    /// Stop reporting and remove backend state. The default implementation is suitable
    /// when disposing the socket automatically removes the sender.
    /// </summary>
    protected virtual Task StopAsync(DBusConnection connection)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called on every position query once the connection is ready. Polling backends
    /// start an asynchronous read here and call <see cref="ReportPosition" />;
    /// signal-driven backends typically do nothing.
    /// </summary>
    protected virtual void OnPositionRequested(DBusConnection connection)
    {
    }

    /// <summary>
    /// Called by the backend when a new logical position and reporting frame arrive.
    /// </summary>
    protected void ReportPosition(ScreenPoint logicalPosition, SimulationRect logicalBounds)
    {
        using (_syncRoot.EnterScope())
        {
            _logicalPosition = logicalPosition;
            _logicalBounds = logicalBounds;
            _hasPosition = true;
        }
    }

    /// <summary>Forgets the last reported position, for example after the backend disappears.</summary>
    protected void ClearPosition()
    {
        using (_syncRoot.EnterScope())
        {
            _hasPosition = false;
        }
    }

    /// <summary>Creates a D-Bus method-call message with string arguments.</summary>
    protected static MessageBuffer CreateMethodCall(
        DBusConnection connection,
        string destination,
        string path,
        string interfaceName,
        string member,
        params string[] arguments)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination,
            path,
            interfaceName,
            member,
            signature: arguments.Length > 0 ? new string('s', arguments.Length) : null);
        foreach (var argument in arguments)
        {
            writer.WriteString(argument);
        }

        return writer.CreateMessage();
    }

    private async Task StartAsync()
    {
        try
        {
            var address = DBusAddress.Session
                ?? throw new InvalidOperationException("The session bus address is not set.");
            var connection = new DBusConnection(address);
            await connection.ConnectAsync().ConfigureAwait(false);
            // Stored before the disposed check so a later Dispose or query can see the connection;
            // if Dispose ran meanwhile, it found none, so the connection is released here.
            _connection = connection;

            if (_disposed)
            {
                connection.Dispose();
                return;
            }

            await StartAsync(connection).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Any start failure marks the provider unavailable for good, and the composite then
            // uses the next provider.
            _failed = true;
            Console.Error.WriteLine(
                $"Catomania: {Name} cursor tracking is not available: {exception.Message}");
        }
    }

    /// <summary>Starts cursor reporting. The connection is already ready.</summary>
    protected abstract Task StartAsync(DBusConnection connection);
}
