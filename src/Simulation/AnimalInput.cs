/*
 * Per-frame inputs that one simulator update reads, passed by reference.
 */
namespace Catomania.Simulation;

public readonly record struct AnimalInput(
    ScreenPoint CursorPosition,
    SimulationRect Bounds,
    double SpeedMultiplier = 1,
    bool IsDragging = false,
    bool IsPaused = false,
    double SpriteSize = 0);
