/*
 * Provides an immutable 2D point and vector in screen units, with component-wise arithmetic,
 * length and distance. Normalized returns Zero when the length is below double.Epsilon, which
 * avoids a division that would yield NaN or infinite components.
 */
namespace Catomania.Simulation;

public readonly record struct ScreenPoint(double X, double Y)
{
    public static ScreenPoint Zero => new(0, 0);
    public double Length => Math.Sqrt(X * X + Y * Y);

    public static ScreenPoint operator +(ScreenPoint left, ScreenPoint right) =>
        new(left.X + right.X, left.Y + right.Y);

    public static ScreenPoint operator -(ScreenPoint left, ScreenPoint right) =>
        new(left.X - right.X, left.Y - right.Y);

    public static ScreenPoint operator *(ScreenPoint point, double factor) =>
        new(point.X * factor, point.Y * factor);

    public static ScreenPoint operator /(ScreenPoint point, double divisor) =>
        new(point.X / divisor, point.Y / divisor);

    public static double Distance(ScreenPoint left, ScreenPoint right) =>
        (left - right).Length;

    public ScreenPoint Normalized()
    {
        var length = Length;
        return length < double.Epsilon ? Zero : new ScreenPoint(X / length, Y / length);
    }

    /// <summary>
    /// Math.Round defaults to rounding to even, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    public ScreenPoint Rounded() =>
        new(Math.Round(X), Math.Round(Y));
}
