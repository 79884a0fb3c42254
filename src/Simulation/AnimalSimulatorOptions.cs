/*
 * Holds the mutable tuning values that AnimalSimulator reads on each update. Speeds are in pixels
 * per second, distances in pixels and times in seconds, and stride lengths are fractions that are
 * multiplied by the sprite size. SleepAfterSeconds may be infinite to disable sleeping.
 */
namespace Catomania.Simulation;

public sealed class AnimalSimulatorOptions
{
    public double WalkSpeed { get; set; } = 120;
    public double RunSpeed { get; set; } = 430;
    public double WalkStrideLength { get; set; } = 0.36;
    public double RunStrideLength { get; set; } = 0.80;
    public double RunDistance { get; set; } = 260;
    public double CatchRadius { get; set; } = 48;
    public double Responsiveness { get; set; } = 6;
    public double StopSpeed { get; set; } = 8;
    public double FacingThreshold { get; set; } = 10;
    public double CursorMoveThreshold { get; set; } = 3;
    public double SleepAfterSeconds { get; set; } = 30;
    public double BlinkMinIntervalSeconds { get; set; } = 2;
    public double BlinkMaxIntervalSeconds { get; set; } = 6;
    public double BlinkDurationSeconds { get; set; } = 0.13;
    public double MaxDeltaSeconds { get; set; } = 0.1;
}
