/*
 * Moves a single animal toward a cursor target each frame and derives the animation state, facing,
 * gait phase and blink flag that CreateRenderState snapshots for drawing. Update clamps the frame
 * time, short-circuits while dragged, and otherwise tracks cursor idleness, picks a target state
 * and speed from the distance, blends velocity toward it, integrates and clamps position, and then
 * advances phase and blink. Teleport moves the animal and zeroes velocity without touching state
 * or timers. Options are read on every update, so changes to them apply from the next frame.
 */
using Catomania.Models;

namespace Catomania.Simulation;

public sealed class AnimalSimulator
{
    private const double TwoPi = Math.PI * 2;
    /// <summary>
    /// Two full cycles (4π) pass before wrapping, so a renderer can tell the two halves of a stride
    /// apart.
    /// </summary>
    private const double PhasePeriod = TwoPi * 2;
    private const double IdlePhaseRate = 2.6;
    private const double WalkPhaseRate = 9.0;
    private const double RunPhaseRate = 15.0;
    private const double SleepPhaseRate = 1.3;
    private const double DraggedPhaseRate = 3.5;

    private readonly AnimalSimulatorOptions _options;
    private readonly Random _random;
    private ScreenPoint _cursorPosition;
    /// <summary>
    /// Seconds since the cursor last moved more than CursorMoveThreshold away from _cursorPosition;
    /// it is compared with SleepAfterSeconds.
    /// </summary>
    private double _cursorIdleTime;
    private double _blinkCooldown;
    private double _blinkTimeLeft;

    public AnimalSimulator(AnimalSimulatorOptions? options = null, Random? random = null)
    {
        _options = options ?? new AnimalSimulatorOptions();
        _random = random ?? new Random();
        _blinkCooldown = GetNextBlinkInterval();
    }

    public AnimalSimulatorOptions Options => _options;
    public ScreenPoint Position { get; private set; }
    public ScreenPoint Velocity { get; private set; }
    public AnimalAnimationState State { get; private set; }
    public bool FacingRight { get; private set; } = true;
    public double Phase { get; private set; }
    public bool IsBlinking { get; private set; }
    public double CursorIdleTime => _cursorIdleTime;

    public void Teleport(ScreenPoint position)
    {
        Position = position;
        Velocity = ScreenPoint.Zero;
    }

    public void Update(double deltaSeconds, in AnimalInput input)
    {
        // Zero or negative time leaves every property unchanged, including state and phase.
        if (deltaSeconds <= 0)
        {
            return;
        }

        // With the default 0.1 s cap, a 2 s stall advances the animal as if only 0.1 s had passed.
        deltaSeconds = Math.Min(deltaSeconds, _options.MaxDeltaSeconds);

        if (input.IsDragging)
        {
            State = AnimalAnimationState.Dragged;
            Velocity = ScreenPoint.Zero;
            IsBlinking = false;
            // Re-anchoring the cursor here means the idle timer restarts from the drop point once
            // dragging ends.
            _cursorPosition = input.CursorPosition;
            _cursorIdleTime = 0;
            Phase = WrapPhase(Phase + deltaSeconds * DraggedPhaseRate);
            return;
        }

        TrackCursorActivity(input.CursorPosition, deltaSeconds);

        // Aiming at the clamped cursor keeps the animal from pushing against a bound that it can
        // never cross.
        var targetPoint = input.Bounds.Clamp(input.CursorPosition);
        var toCursor = targetPoint - Position;
        var distance = toCursor.Length;
        var (targetState, targetSpeed) = GetTargetMotion(distance, in input);

        // Cap speed by distance so approach always decelerates instead of overshooting
        var effectiveTargetSpeed = Math.Min(targetSpeed, distance / deltaSeconds);
        // Very small distances give zero velocity, so Normalized is never asked to point along a
        // near-zero vector.
        var targetVelocity = distance < 0.000_001
            ? ScreenPoint.Zero
            : toCursor.Normalized() * effectiveTargetSpeed;

        // This is frame-rate independent easing: with Responsiveness 6 and 0.016 s, blend ≈
        // 0.0915, so velocity closes about 9% of the gap each frame.
        var blend = 1 - Math.Exp(-_options.Responsiveness * deltaSeconds);
        Velocity += (targetVelocity - Velocity) * blend;

        // The snap to zero applies only while the target is at rest, so a slow start toward the
        // cursor is not cut off.
        if (targetSpeed <= 0 && Velocity.Length < _options.StopSpeed)
        {
            Velocity = ScreenPoint.Zero;
        }

        var previousPosition = Position;
        Position += Velocity * deltaSeconds;
        // Clamping after integration can hold the position still while velocity stays non-zero,
        // for example when the animal presses against an edge.
        Position = input.Bounds.Clamp(Position);

        // The dead zone keeps the sprite from flipping on tiny horizontal jitter near a stop.
        if (Math.Abs(Velocity.X) > _options.FacingThreshold)
        {
            FacingRight = Velocity.X > 0;
        }

        State = targetState;
        // The displacement is measured after clamping, so a gait blocked at an edge stops
        // advancing its phase.
        Phase = WrapPhase(Phase + GetPhaseDelta(targetState, (Position - previousPosition).Length, deltaSeconds, in input));
        UpdateBlink(deltaSeconds, targetState);
    }

    public AnimalRenderState CreateRenderState()
    {
        return new AnimalRenderState(State, FacingRight, Phase, IsBlinking);
    }

    private (AnimalAnimationState state, double speed) GetTargetMotion(double distance, in AnimalInput input)
    {
        // When paused, the animal idles or sleeps even if the cursor is far away. If
        // SleepAfterSeconds is infinite, Sleep is never chosen.
        if (input.IsPaused || distance <= _options.CatchRadius)
        {
            return _cursorIdleTime >= _options.SleepAfterSeconds
                ? (AnimalAnimationState.Sleep, 0)
                : (AnimalAnimationState.Idle, 0);
        }

        var runs = distance >= _options.RunDistance;
        var baseSpeed = runs ? _options.RunSpeed : _options.WalkSpeed;
        // A negative multiplier is floored to 0, which gives a Walk or Run state with zero speed.
        var adjustedSpeed = baseSpeed * Math.Max(0, input.SpeedMultiplier);

        return runs
            ? (AnimalAnimationState.Run, adjustedSpeed)
            : (AnimalAnimationState.Walk, adjustedSpeed);
    }

    private void TrackCursorActivity(ScreenPoint cursorPosition, double deltaSeconds)
    {
        // Idle time is measured from an anchor point, so a 1 px drift per frame resets the timer
        // once it totals more than 3 px.
        if (ScreenPoint.Distance(cursorPosition, _cursorPosition) > _options.CursorMoveThreshold)
        {
            _cursorPosition = cursorPosition;
            _cursorIdleTime = 0;
            return;
        }

        _cursorIdleTime += deltaSeconds;
    }

    private void UpdateBlink(double deltaSeconds, AnimalAnimationState state)
    {
        // This clears the visible blink but leaves the remaining blink time and cooldown as they
        // were.
        if (state is AnimalAnimationState.Sleep or AnimalAnimationState.Dragged)
        {
            IsBlinking = false;
            return;
        }

        if (_blinkTimeLeft > 0)
        {
            _blinkTimeLeft = Math.Max(0, _blinkTimeLeft - deltaSeconds);
            IsBlinking = _blinkTimeLeft > 0;

            if (!IsBlinking)
            {
                _blinkCooldown = GetNextBlinkInterval();
            }

            return;
        }

        // The cooldown counts down only between blinks, and a new interval is drawn when each
        // blink ends.
        _blinkCooldown -= deltaSeconds;

        if (_blinkCooldown <= 0)
        {
            _blinkTimeLeft = _options.BlinkDurationSeconds;
            IsBlinking = true;
        }
    }

    private double GetNextBlinkInterval()
    {
        // If the maximum is below the minimum, the range clamps to 0 and every interval equals the
        // minimum.
        var range = _options.BlinkMaxIntervalSeconds - _options.BlinkMinIntervalSeconds;
        return _options.BlinkMinIntervalSeconds + _random.NextDouble() * Math.Max(0, range);
    }

    private double GetPhaseDelta(AnimalAnimationState state, double distance, double deltaSeconds, in AnimalInput input)
    {
        if (state is not (AnimalAnimationState.Walk or AnimalAnimationState.Run))
        {
            return deltaSeconds * GetPhaseRate(state);
        }

        // For example, walking with a sprite size of 100 gives a 36 px stride, so moving 36 px
        // adds 2π to the phase.
        var strideLength = (state == AnimalAnimationState.Run ? _options.RunStrideLength : _options.WalkStrideLength) * input.SpriteSize;
        return strideLength > 0
            ? (distance / strideLength) * TwoPi
            : deltaSeconds * GetPhaseRate(state) * Math.Max(0.2, input.SpeedMultiplier);
    }

    private static double GetPhaseRate(AnimalAnimationState state)
    {
        return state switch
        {
            AnimalAnimationState.Walk => WalkPhaseRate,
            AnimalAnimationState.Run => RunPhaseRate,
            AnimalAnimationState.Sleep => SleepPhaseRate,
            AnimalAnimationState.Dragged => DraggedPhaseRate,
            _ => IdlePhaseRate
        };
    }

    private static double WrapPhase(double phase)
    {
        phase %= PhasePeriod;
        // The % operator keeps the sign of its left operand, so a result of −1 becomes 4π − 1.
        return phase < 0 ? phase + PhasePeriod : phase;
    }
}
