/*
 * Defines the drawing base for an on-screen pet. Shapes are laid out in a fixed square of design
 * units that callers scale to fit. Subclasses supply kind, colours and a Render body, and can use
 * the triangle, curve and floating "Z" helpers here. Create is the factory that maps app settings
 * to a concrete animal. CreateSimulatorOptions gives the default movement options, which
 * subclasses may replace.
 */
namespace Catomania.Animals;

using System;
using Avalonia;
using Avalonia.Media;
using Models;
using Simulation;

public abstract class Animal
{
    /// <summary>
    /// Side length, in design units, of the square all drawing is laid out in; views scale this
    /// square to their own size.
    /// </summary>
    public const double DesignSize = 100;

    protected const double GroundY = 92;
    protected const double TwoPi = Math.Tau;

    public abstract AnimalKind Kind { get; }
    public abstract Color BodyColor { get; }
    public abstract Color EyeColor { get; }

    public static Animal Create(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Every setting yields a Cat, whatever the animal setting says.
        return new Cat(settings.ColorScheme);
    }

    public abstract void Render(DrawingContext context, AnimalRenderState state);

    public virtual AnimalSimulatorOptions CreateSimulatorOptions() => new();

    /// <summary>
    /// Builds a filled, closed three-point path; the closing edge from c back to a comes from
    /// EndFigure(isClosed: true).
    /// </summary>
    protected static Geometry CreateTriangle(Point a, Point b, Point c)
    {
        var geometry = new StreamGeometry();
        using var context = geometry.Open();

        context.BeginFigure(a, isFilled: true);
        context.LineTo(b, isStroked: true);
        context.LineTo(c, isStroked: true);
        context.EndFigure(isClosed: true);

        return geometry;
    }

    /// <summary>
    /// Builds an open, unfilled cubic Bézier stroke, suitable for lines such as whiskers or a tail
    /// rather than filled areas.
    /// </summary>
    protected static Geometry CreateCurve(Point start, Point controlPoint1, Point controlPoint2, Point end)
    {
        var geometry = new StreamGeometry();
        using var context = geometry.Open();

        context.BeginFigure(start, isFilled: false);
        context.CubicBezierTo(controlPoint1, controlPoint2, end, isStroked: true);
        context.EndFigure(isClosed: false);

        return geometry;
    }

    /// <summary>
    /// Draws three small "Z" strokes drifting up and right from origin, each a third of a cycle
    /// apart, so one full turn of phase (2π) moves each Z once along its path.
    /// </summary>
    protected static void DrawZzz(DrawingContext context, IPen pen, Point origin, double phase)
    {
        for (var index = 0; index < 3; index++)
        {
            // Progress of this Z along its path, in [0, 1). Example: phase 0, index 1 gives 1/3,
            // so x = origin.X + 6.33, y = origin.Y − 9.67, size 4.1.
            var normalized = (phase / TwoPi + index / 3.0) % 1;
            var x = origin.X + normalized * 16 + index;
            var y = origin.Y - normalized * 20 - index * 3;
            var size = 3 + index * 1.1;
            var geometry = new StreamGeometry();

            using (var geometryContext = geometry.Open())
            {
                geometryContext.BeginFigure(new Point(x, y), isFilled: false);
                geometryContext.LineTo(new Point(x + size, y), isStroked: true);
                geometryContext.LineTo(new Point(x, y + size), isStroked: true);
                geometryContext.LineTo(new Point(x + size, y + size), isStroked: true);
                geometryContext.EndFigure(isClosed: false);
            }

            // Opacity is sin(progress·π): zero at the start and end of the path and full at the
            // midpoint, so each Z fades in and out. The scope ends with each loop pass.
            using var opacity = context.PushOpacity(Math.Sin(normalized * Math.PI));
            context.DrawGeometry(brush: null, pen, geometry);
        }
    }
}
