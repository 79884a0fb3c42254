/*
 * Unit tests for AnimalChaseService. FakeHost stands in for the window, and the test sets the
 * cursor through FallbackCursorPositionProvider.Report. Time advances only through Tick, in fixed
 * 16 ms steps, and each test then reads the centre and render state the service pushed to the
 * host. The constructor teleports the simulator to the host's starting centre (500, 500) so the
 * two agree before the first tick.
 */
using Catomania.Input;
using Catomania.Models;
using Catomania.Services;
using Catomania.Simulation;

namespace Catomania.Tests;

public sealed class ChaseTests
{
    /// <summary>
    /// 16 ms per tick, roughly one frame at 60 fps.
    /// </summary>
    private const double Step = 0.016;

    private readonly FakeHost _host = new();
    private readonly FallbackCursorPositionProvider _cursor = new();
    private readonly AppSettings _settings = new();
    private readonly AnimalChaseService _chase;

    public ChaseTests()
    {
        _chase = new AnimalChaseService(_host, _cursor, new AnimalSimulator(), _settings);
        _chase.Simulator.Teleport(_host.Center);
    }

    [Fact]
    public void The_cat_runs_when_far_walks_when_near_stops_in_the_catch_radius_and_sleeps_when_the_cursor_rests()
    {
        // A cursor 500 px away makes the cat run, and the first tick already moves it right.
        _cursor.Report(new ScreenPoint(1000, 500));
        _chase.Tick(Step);
        Assert.Equal(AnimalAnimationState.Run, _host.RenderState.State);
        Assert.True(_host.Center.X > 500);

        // A target 100 px away is close enough that the cat only walks.
        var target = new ScreenPoint(_host.Center.X + 100, 500);
        _cursor.Report(target);
        _chase.Tick(Step);
        Assert.Equal(AnimalAnimationState.Walk, _host.RenderState.State);

        Run(5);
        var caught = _host.Center;
        Assert.InRange(ScreenPoint.Distance(caught, target), 0, _chase.Simulator.Options.CatchRadius);
        Assert.Equal(AnimalAnimationState.Idle, _host.RenderState.State);
        Run(1);
        Assert.Equal(caught, _host.Center);

        // Once the cursor rests for SleepAfterSeconds the cat sleeps, and a 10 px cursor move
        // wakes it.
        Run(_settings.SleepAfterSeconds);
        Assert.Equal(AnimalAnimationState.Sleep, _host.RenderState.State);
        _cursor.Report(target + new ScreenPoint(10, 0));
        _chase.Tick(Step);
        Assert.NotEqual(AnimalAnimationState.Sleep, _host.RenderState.State);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(5)]
    public void Sleep_after_seconds_puts_the_cat_to_sleep_after_that_long_and_zero_never(int sleepAfterSeconds)
    {
        // ApplySettings passes the changed value on to the service.
        _settings.SleepAfterSeconds = sleepAfterSeconds;
        _chase.ApplySettings();
        _cursor.Report(_host.Center);

        // 4.9 s is under the 5 s setting, so the cat is idle in both cases. A zero setting keeps
        // it idle even after 300 s.
        Run(4.9);
        Assert.Equal(AnimalAnimationState.Idle, _host.RenderState.State);
        Run(300);
        Assert.Equal(
            sleepAfterSeconds > 0 ? AnimalAnimationState.Sleep : AnimalAnimationState.Idle,
            _host.RenderState.State);
    }

    [Fact]
    public void A_paused_cat_stands_still_and_a_dragged_one_follows_the_window()
    {
        _cursor.Report(new ScreenPoint(1000, 500));
        // No ApplySettings call is made, yet the next ticks see Paused and keep the cat at (500,
        // 500).
        _settings.Paused = true;
        Run(1);
        Assert.Equal(new ScreenPoint(500, 500), _host.Center);
        Assert.Equal(AnimalAnimationState.Idle, _host.RenderState.State);

        _settings.Paused = false;
        // While dragging, the simulator takes the host's centre and does not call SetCenter back.
        _host.IsDragging = true;
        _host.Center = new ScreenPoint(300, 200);
        var setCenterCalls = _host.SetCenterCalls;
        Run(1);
        Assert.Equal(new ScreenPoint(300, 200), _chase.Simulator.Position);
        Assert.Equal(setCenterCalls, _host.SetCenterCalls);
        Assert.Equal(AnimalAnimationState.Dragged, _host.RenderState.State);
    }

    [Fact]
    public void The_cat_stays_on_its_monitor_and_recenter_brings_it_below_the_cursor_on_the_cursor_monitor()
    {
        _host.WorkAreas = [new SimulationRect(0, 0, 1920, 1080), new SimulationRect(1920, 0, 1280, 1024)];
        _cursor.Report(new ScreenPoint(1950, 500));
        Run(10);
        // Inset by half the 100 px sprite, the first monitor ends at x = 1870; the cat stops within
        // its catch radius of that edge.
        Assert.InRange(_host.Center.X, 1870 - _chase.Simulator.Options.CatchRadius, 1870);

        _cursor.Report(new ScreenPoint(2500, 1000));
        _chase.Recenter();
        // The second monitor ends at y 1024, and half the 100 px sprite is 50, so the lowest
        // centre is 974. The cursor's 1000 is clamped there.
        Assert.Equal(new ScreenPoint(2500, 974), _chase.Simulator.Position);
    }

    private void Run(double seconds)
    {
        // The floating-point sum can add one extra step. Run(1) makes 63 ticks, from 0 to 0.992.
        for (var time = 0.0; time < seconds; time += Step)
        {
            _chase.Tick(Step);
        }
    }

    /// <summary>
    /// Records the centre and the last render state, and counts SetCenter calls. Scaling is 1 and
    /// the sprite is 100 × 100 px.
    /// </summary>
    private sealed class FakeHost : IAnimalHost
    {
        public ScreenPoint Center { get; set; } = new(500, 500);

        public IReadOnlyList<SimulationRect> WorkAreas { get; set; } = [new SimulationRect(0, 0, 1920, 1080)];

        public AnimalRenderState RenderState { get; private set; }

        public int SetCenterCalls { get; private set; }

        public bool IsDragging { get; set; }

        public double Scaling => 1;

        public ScreenPoint SpriteSize => new(100, 100);

        public ScreenPoint GetCenter() => Center;

        public void SetCenter(ScreenPoint center)
        {
            Center = center;
            SetCenterCalls++;
        }

        public IReadOnlyList<SimulationRect> GetWorkAreas() => WorkAreas;

        public void ApplyRenderState(AnimalRenderState state) => RenderState = state;
    }
}
