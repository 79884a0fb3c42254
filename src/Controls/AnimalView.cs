/*
 * Shows an Animal scaled to fit the control and centred in it, mirrored when the render state
 * faces left. Changing the Animal property redraws through AffectsRender. Update stores a new
 * render state and requests a redraw only when it differs from the current one.
 */
namespace Catomania.Controls;

using System;
using Animals;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Models;

public sealed class AnimalView : Control
{
    /// <summary>
    /// Defaults to a ginger cat, so the control can draw before a binding supplies an animal.
    /// </summary>
    public static readonly StyledProperty<Animal> AnimalProperty =
        AvaloniaProperty.Register<AnimalView, Animal>(nameof(Animal), new Cat(CatColorScheme.Ginger));

    private AnimalRenderState _state = AnimalRenderState.Default;

    static AnimalView()
    {
        AffectsRender<AnimalView>(AnimalProperty);
    }

    public Animal Animal
    {
        get => GetValue(AnimalProperty);
        set => SetValue(AnimalProperty, value);
    }

    /// <summary>
    /// Skips the invalidate when the new state equals the stored one, so repeated identical frames
    /// do not trigger a redraw.
    /// </summary>
    public void Update(AnimalRenderState state)
    {
        if (_state == state)
        {
            return;
        }

        _state = state;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var bounds = Bounds.Size;

        if (bounds.Width <= 1 || bounds.Height <= 1)
        {
            return;
        }

        // Uniform fit of the design square. Example: bounds 200×150 gives scale 1.5, offsetX 25,
        // offsetY 0.
        var scale = Math.Min(bounds.Width, bounds.Height) / Animal.DesignSize;
        var offsetX = (bounds.Width - Animal.DesignSize * scale) / 2;
        var offsetY = (bounds.Height - Animal.DesignSize * scale) / 2;
        // Matrices apply left to right. For left-facing states x becomes 100 − x inside the design
        // square, then the result is scaled and centred.
        var transform = (_state.FacingRight
                ? Matrix.Identity
                : Matrix.CreateScale(-1, 1) * Matrix.CreateTranslation(Animal.DesignSize, 0))
            * Matrix.CreateScale(scale, scale)
            * Matrix.CreateTranslation(offsetX, offsetY);

        using var transformState = context.PushTransform(transform);
        Animal.Render(context, _state);
    }
}
