/*
 * Draws a right-facing cat with Avalonia drawing calls, in one of four fur schemes, in the pose
 * picked by the render state. Render makes its brushes and pens once per call. The local helpers
 * Head and Leg capture them and the drawing context, and every branch of the switch reuses them.
 * The state's Phase feeds sine and cosine terms that drive breathing, sway, bob and stride. In
 * every pose the tail and far legs are drawn before the body, and the near legs and head after it,
 * so later shapes cover earlier ones.
 */
namespace Catomania.Animals;

using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Models;

/// <summary>
/// The cat, drawn facing right inside the <see cref="Animal.DesignSize" /> square with its feet on
/// <see cref="Animal.GroundY" />.
/// </summary>
public sealed class Cat(CatColorScheme colorScheme) : Animal
{
    public override AnimalKind Kind => AnimalKind.Cat;

    /// <summary>
    /// Ginger, and any value not listed, falls through to the last arm.
    /// </summary>
    public override Color BodyColor => colorScheme switch
    {
        CatColorScheme.Gray => Color.FromRgb(0x8E, 0x94, 0x9B),
        CatColorScheme.Black => Color.FromRgb(0x2E, 0x2C, 0x30),
        CatColorScheme.Cream => Color.FromRgb(0xF1, 0xDE, 0xBA),
        _ => Color.FromRgb(0xE8, 0x91, 0x45),
    };

    public override Color EyeColor => colorScheme switch
    {
        CatColorScheme.Gray => Color.FromRgb(0xE0, 0xB0, 0x30),
        CatColorScheme.Black => Color.FromRgb(0xF2, 0xD4, 0x3A),
        CatColorScheme.Cream => Color.FromRgb(0x4A, 0x90, 0xD9),
        _ => Color.FromRgb(0x4C, 0xAF, 0x50),
    };

    public override void Render(DrawingContext context, AnimalRenderState state)
    {
        var body = BodyColor;
        var fill = new ImmutableSolidColorBrush(body);
        // Each channel is scaled to 55% and truncated, so the outline is a darker shade of the
        // fur. For example, R 0x8E (142) gives 78.
        var outlineColor = Color.FromRgb((byte)(body.R * 0.55), (byte)(body.G * 0.55), (byte)(body.B * 0.55));
        var outline = new ImmutablePen(new ImmutableSolidColorBrush(outlineColor), 1.6, lineCap: PenLineCap.Round);
        // The limb pen reuses the fur brush, so legs blend into the body without an outline of
        // their own.
        var limb = new ImmutablePen(fill, 5.5, lineCap: PenLineCap.Round);
        var tailPen = new ImmutablePen(fill, 5, lineCap: PenLineCap.Round);
        var eyeBrush = new ImmutableSolidColorBrush(EyeColor);
        var featurePen = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22)), 1.3, lineCap: PenLineCap.Round);
        var nose = new ImmutableSolidColorBrush(Color.FromRgb(0xE3, 0x7C, 0x8C));
        var phase = state.Phase;

        // Ears are drawn before the head ellipse so it covers their bases. The two eyes sit at x −
        // 0.2r and x + 0.45r. Nose and whiskers lie right of centre because the cat faces right.
        void Head(Point center, double radius, bool eyesClosed)
        {
            var (x, y, r) = (center.X, center.Y, radius);
            context.DrawGeometry(fill, outline, CreateTriangle(new(x - r * 0.85, y - r * 0.35), new(x - r * 0.55, y - r * 1.45), new(x - r * 0.05, y - r * 0.8)));
            context.DrawGeometry(fill, outline, CreateTriangle(new(x + r * 0.15, y - r * 0.8), new(x + r * 0.65, y - r * 1.45), new(x + r * 0.9, y - r * 0.3)));
            context.DrawEllipse(fill, outline, center, r, r * 0.9);
            foreach (var eyeX in new[] { x - r * 0.2, x + r * 0.45 })
            {
                if (eyesClosed)
                {
                    context.DrawLine(featurePen, new(eyeX - r * 0.17, y - r * 0.1), new(eyeX + r * 0.17, y - r * 0.1));
                }
                else
                {
                    context.DrawEllipse(eyeBrush, featurePen, new(eyeX, y - r * 0.12), r * 0.17, r * 0.22);
                    // An open eye gets a vertical slit pupil that runs from above to just below
                    // the eye centre.
                    context.DrawLine(featurePen, new(eyeX, y - r * 0.25), new(eyeX, y + r * 0.01));
                }
            }

            // The null pen draws the nose with no outline.
            context.DrawGeometry(nose, null, CreateTriangle(new(x + r * 0.62, y + r * 0.2), new(x + r * 0.88, y + r * 0.2), new(x + r * 0.75, y + r * 0.36)));
            context.DrawLine(featurePen, new(x + r * 0.95, y + r * 0.3), new(x + r * 1.35, y + r * 0.18));
            context.DrawLine(featurePen, new(x + r * 0.95, y + r * 0.42), new(x + r * 1.35, y + r * 0.5));
        }

        void Leg(double hipX, double hipY, double swing, double lift)
        {
            // The foot ends 2 px above GroundY, minus lift, so a positive lift raises the paw.
            // Swing shifts the foot sideways from the hip.
            context.DrawLine(limb, new(hipX, hipY), new(hipX + swing, GroundY - 2 - lift));
        }

        switch (state.State)
        {
            case AnimalAnimationState.Sleep:
            {
                // Curled up on the ground: the tail wraps around the front, the head rests on the
                // paws and the body rises and falls slowly.
                var breath = Math.Sin(phase) * 0.8;
                context.DrawGeometry(null, tailPen, CreateCurve(new(24, 82), new(12, 96), new(52, 98), new(70, 90)));
                // Breath both grows the vertical radius and raises the centre by half as much. At
                // breath 0.8 the top moves up 1.2 px but the bottom moves down only 0.4 px, so the
                // body swells mostly upward.
                context.DrawEllipse(fill, outline, new(46, 78 - breath / 2), 28, 13 + breath);
                Head(new(70, 78), 12, eyesClosed: true);
                DrawZzz(context, featurePen, new(76, 58), phase);
                break;
            }

            case AnimalAnimationState.Dragged:
            {
                // Held up by the scruff: the body hangs below the head and the legs dangle.
                var sway = Math.Sin(phase) * 3;
                context.DrawGeometry(null, tailPen, CreateCurve(new(48, 68), new(44 - sway, 80), new(40 + sway, 88), new(44 - sway, 96)));
                // The back legs hang from y 68 and are drawn before the body. The front legs,
                // drawn after it, start at y 44 and end 30 px higher than the back paws.
                Leg(42, 68, -sway, 8);
                Leg(58, 68, sway, 8);
                context.DrawEllipse(fill, outline, new(50, 54), 13, 20);
                Leg(40, 44, -2 - sway, 30);
                Leg(60, 44, 2 + sway, 30);
                Head(new(50, 24), 14, state.IsBlinking);
                break;
            }

            default:
            {
                var moving = state.State is AnimalAnimationState.Walk or AnimalAnimationState.Run;
                var running = state.State == AnimalAnimationState.Run;
                // Running stretches the body and lengthens the stride; idle only breathes.
                var stride = running ? 9 : moving ? 5 : 0;
                var bob = moving ? Math.Abs(Math.Sin(phase)) * (running ? 3 : 1.5) : 0;
                var breath = moving ? 0 : Math.Sin(phase) * 0.8;
                var halfLength = running ? 30 : 25;
                var bodyY = 66 - bob;
                var tailSway = moving ? Math.Sin(phase) * 4 : Math.Sin(phase / 2) * 6;
                var step = Math.Sin(phase) * stride;
                // Lift takes the positive half of cos and backLift the negative half, so at most
                // one leg pair is raised at a time. At phase 0 while running, lift is 5 and
                // backLift 0.
                var lift = moving ? Math.Max(0, Math.Cos(phase)) * (running ? 5 : 3) : 0;
                var backLift = moving ? Math.Max(0, -Math.Cos(phase)) * (running ? 5 : 3) : 0;

                context.DrawGeometry(null, tailPen, CreateCurve(
                    new(48 - halfLength + 3, bodyY - 3),
                    new(12, bodyY - 4),
                    new(8 + tailSway, bodyY - 24),
                    new(16 + tailSway, running ? bodyY - 30 : bodyY - 38)));
                // Legs pair diagonally: hips 36 and 66 share −step and backLift, and hips 30 and
                // 60 share step and lift. The far pair, at bodyY + 6, is drawn behind the body.
                Leg(36, bodyY + 6, -step, backLift);
                Leg(60, bodyY + 6, step, lift);
                context.DrawEllipse(fill, outline, new(48, bodyY - breath / 2), halfLength, 15 + breath);
                Leg(30, bodyY + 8, step, lift);
                Leg(66, bodyY + 8, -step, backLift);
                // Running moves the head 4 px forward and 6 px lower.
                Head(new(running ? 78 : 74, bodyY - (running ? 12 : 18)), 15, state.IsBlinking);
                break;
            }
        }
    }
}
