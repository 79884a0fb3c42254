using Catomania.Input;
using Catomania.Models;
using Catomania.Simulation;
using Avalonia.Threading;

namespace Catomania.Services;

public sealed class AnimalChaseService : IDisposable
{
    /// <summary>
    /// Roughly 60 ticks per second; actual elapsed time is measured separately, so timer jitter
    /// does not change speeds.
    /// </summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(16);

    /// <summary>
    /// Monitor layout is polled once a second so plugging or moving displays is picked up without
    /// querying every frame.
    /// </summary>
    private const double WorkAreasRefreshSeconds = 1.0;
    private const double SpawnOffsetY = 90;

    private readonly IAnimalHost _host;
    private readonly ICursorPositionProvider _cursorPositionProvider;
    private readonly AnimalSimulator _simulator;
    private readonly AppSettings _settings;

    private DispatcherTimer? _timer;

    private SimulationRect _bounds;
    private ScreenPoint _lastCursorPosition;
    private bool _hasCursorPosition;
    private long _lastTickTimestamp;
    private IReadOnlyList<SimulationRect> _workAreas = Array.Empty<SimulationRect>();
    // Start at the threshold so the first tick always fetches work areas from the host,
    // rather than relying on _workAreas.Count == 0 as the initial staleness signal.
    private double _workAreasRefreshTime = WorkAreasRefreshSeconds;

    public AnimalChaseService(IAnimalHost host, ICursorPositionProvider cursorPositionProvider,
        AnimalSimulator simulator, AppSettings settings)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _cursorPositionProvider = cursorPositionProvider ?? throw new ArgumentNullException(nameof(cursorPositionProvider));
        _simulator = simulator ?? throw new ArgumentNullException(nameof(simulator));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        ApplySettings();
    }

    public AnimalSimulator Simulator => _simulator;
    public SimulationRect Bounds => _bounds;

    public void Start()
    {
        _workAreas = _host.GetWorkAreas();
        var center = _host.GetCenter();
        _bounds = ComputeBounds(center);

        // The timestamp is reset on every Start so the first tick after a restart does not see the
        // time spent stopped.
        _lastTickTimestamp = Environment.TickCount64;

        if (_timer is null)
        {
            _timer = new DispatcherTimer
            {
                Interval = TickInterval
            };
            _timer.Tick += OnTimerTick;
        }

        _timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
    }

    public void ApplySettings()
    {
        // A zero or negative setting disables sleeping: the cursor idle time never reaches
        // infinity.
        _simulator.Options.SleepAfterSeconds = _settings.SleepAfterSeconds > 0
            ? _settings.SleepAfterSeconds
            : double.PositiveInfinity;
    }

    public void Recenter()
    {
        TryGetCursorPosition(out var cursorPosition);

        // Spawning below the cursor puts the animal close to the pointer without landing on it.
        var spawnPoint = _hasCursorPosition
            ? new ScreenPoint(cursorPosition.X, cursorPosition.Y + SpawnOffsetY)
            : _host.GetCenter();

        // Refresh work areas explicitly so the bounds reflect the current monitor layout.
        _workAreas = _host.GetWorkAreas();
        // Bounds follow the cursor's monitor here, not the animal's, so recentering can move the
        // animal to another display.
        _bounds = ComputeBounds(cursorPosition);
        _simulator.Teleport(_bounds.Clamp(spawnPoint));
    }

    public void Tick(double deltaSeconds)
    {
        RefreshWorkAreas(deltaSeconds);
        TryGetCursorPosition(out var cursorPosition);

        // While dragging, keep the simulator pinned to the window so it doesn't drift.
        if (_host.IsDragging)
        {
            // The window is moved by the drag itself, so the simulator adopts its position instead
            // of driving it.
            _simulator.Teleport(_host.GetCenter());
        }

        // Clamp within the monitor containing the animal, inset by half the sprite size so the body
        // visual (which extends beyond the window on all sides) stays on screen.
        _bounds = ComputeBounds(_simulator.Position);

        _simulator.Update(deltaSeconds, new AnimalInput(
            CursorPosition: cursorPosition,
            Bounds: _bounds,
            SpeedMultiplier: _settings.Speed.ToMultiplier(),
            IsDragging: _host.IsDragging,
            IsPaused: _settings.Paused,
            SpriteSize: Math.Min(_host.SpriteSize.X, _host.SpriteSize.Y)));

        // During a drag the host owns the window position; writing it back would fight the user's
        // drag.
        if (!_host.IsDragging)
        {
            _host.SetCenter(_simulator.Position);
        }

        _host.ApplyRenderState(_simulator.CreateRenderState());
    }

    public void Dispose()
    {
        if (_timer is not null)
        {
            _timer.Stop();
            _timer.Tick -= OnTimerTick;
            _timer = null;
        }

        (_cursorPositionProvider as IDisposable)?.Dispose();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        var timestamp = Environment.TickCount64;
        // Milliseconds become seconds; the simulator caps large gaps and skips non-positive ones.
        var deltaSeconds = (timestamp - _lastTickTimestamp) / 1000.0;
        _lastTickTimestamp = timestamp;

        Tick(deltaSeconds);
    }

    private bool TryGetCursorPosition(out ScreenPoint cursorPosition)
    {
        if (_cursorPositionProvider.TryGetPosition(out var position))
        {
            _lastCursorPosition = position;
            _hasCursorPosition = true;
            cursorPosition = position;
            return true;
        }

        // When the provider has no new position, reuse the last known cursor location if
        // we have one. This keeps the simulator moving toward the last observed point
        // rather than snapping to the animal's own center position.
        cursorPosition = _hasCursorPosition
            ? _lastCursorPosition
            : _host.GetCenter();

        return false;
    }

    private void RefreshWorkAreas(double deltaSeconds)
    {
        _workAreasRefreshTime += deltaSeconds;

        // An empty list is always refetched, so a host that had no monitors at first is retried
        // every tick.
        if (_workAreasRefreshTime < WorkAreasRefreshSeconds && _workAreas.Count > 0)
        {
            return;
        }

        _workAreasRefreshTime = 0;
        _workAreas = _host.GetWorkAreas();
    }

    /// <summary>
    /// Returns the clamping bounds for the given animal position: the work area of the monitor
    /// containing that position, inset by half the sprite size. Falls back to the union of all
    /// monitors when the position is not over any known work area.
    /// </summary>
    private SimulationRect ComputeBounds(ScreenPoint position)
    {
        // With no work areas the bounds are empty, which leaves the animal unclamped.
        if (_workAreas.Count == 0)
        {
            return SimulationRect.Empty;
        }

        var containing = FindWorkArea(position);

        if (containing.IsEmpty)
        {
            // Position is outside all known monitors — fall back to full virtual screen.
            foreach (var area in _workAreas)
            {
                containing = SimulationRect.Union(containing, area);
            }
        }

        // Inset by half the sprite so the visible body always stays within the monitor.
        // Use the larger axis so the margin covers the sprite on both axes.
        var halfSprite = Math.Max(_host.SpriteSize.X, _host.SpriteSize.Y) / 2.0;
        return containing.Deflate(halfSprite);
    }

    /// <summary>
    /// The first matching area wins; a point on a shared edge belongs to whichever monitor is
    /// listed first.
    /// </summary>
    private SimulationRect FindWorkArea(ScreenPoint point)
    {
        foreach (var area in _workAreas)
        {
            if (area.Contains(point))
            {
                return area;
            }
        }

        return SimulationRect.Empty;
    }
}
