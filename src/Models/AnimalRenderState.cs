namespace Catomania.Models;

/// <summary>
/// A snapshot of everything the view needs to draw. Equality is value-based so the
/// view can skip work when nothing changed.
/// </summary>
/// <param name="State">Animation state to draw.</param>
/// <param name="FacingRight">Horizontal orientation.</param>
/// <param name="Phase">Cycle phase in radians, in <c>[0, 4π)</c>.</param>
/// <param name="IsBlinking">Whether the eyes are currently blinked.</param>
public readonly record struct AnimalRenderState(
    AnimalAnimationState State,
    bool FacingRight,
    double Phase,
    bool IsBlinking)
{
    /// <summary>Initial state: standing still, facing right, eyes open.</summary>
    public static AnimalRenderState Default { get; } =
        new(AnimalAnimationState.Idle, FacingRight: true, Phase: 0.0, IsBlinking: false);
}
