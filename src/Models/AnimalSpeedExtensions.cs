namespace Catomania.Models;

/// <summary>Conversions from <see cref="AnimalSpeed" /> to simulation parameters.</summary>
public static class AnimalSpeedExtensions
{
    /// <summary>
    /// Speed multiplier applied to movement and animation timing. <see cref="AnimalSpeed.Normal" />
    /// yields <c>1.0</c>.
    /// </summary>
    public static double ToMultiplier(this AnimalSpeed speed) => speed switch
    {
        AnimalSpeed.Slow => 0.55,
        AnimalSpeed.Fast => 1.75,
        _ => 1.0,
    };
}
