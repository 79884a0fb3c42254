/*
 * Represents an immutable axis-aligned rectangle with its origin at top-left, which is empty
 * whenever its width or height is not positive. Contains is inclusive of all edges. Clamp leaves
 * points unchanged for empty rectangles, and Union ignores empty inputs, so folding from Empty
 * works. Deflate floors the size at 0: (0,0,100,80) with a margin of 50 becomes (50,50,0,0), which
 * is empty and so clamps nothing.
 */
namespace Catomania.Simulation;

public readonly record struct SimulationRect(double X, double Y, double Width, double Height)
{
    public static SimulationRect Empty => new(0, 0, 0, 0);
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public bool Contains(ScreenPoint point) =>
        point.X >= Left && point.X <= Right && point.Y >= Top && point.Y <= Bottom;

    public SimulationRect Deflate(double margin) =>
        new(X + margin, Y + margin, Math.Max(0, Width - margin * 2), Math.Max(0, Height - margin * 2));

    public ScreenPoint Clamp(ScreenPoint point)
    {
        if (IsEmpty)
        {
            return point;
        }

        return new ScreenPoint(
            Math.Clamp(point.X, Math.Min(Left, Right), Math.Max(Left, Right)),
            Math.Clamp(point.Y, Math.Min(Top, Bottom), Math.Max(Top, Bottom)));
    }

    public static SimulationRect Union(SimulationRect left, SimulationRect right)
    {
        if (left.IsEmpty)
        {
            return right;
        }

        if (right.IsEmpty)
        {
            return left;
        }

        var x = Math.Min(left.Left, right.Left);
        var y = Math.Min(left.Top, right.Top);

        return new SimulationRect(
            x,
            y,
            Math.Max(left.Right, right.Right) - x,
            Math.Max(left.Bottom, right.Bottom) - y);
    }
}
