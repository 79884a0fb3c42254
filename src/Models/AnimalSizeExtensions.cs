namespace Catomania.Models;

/// <summary>Conversions from <see cref="AnimalSize" /> to rendering dimensions.</summary>
public static class AnimalSizeExtensions
{
    /// <summary>
    /// Logical size of the animated body in device-independent pixels; the native
    /// backend multiplies it by the screen scale factor to obtain physical pixels.
    /// </summary>
    public static double ToLogicalSize(this AnimalSize size) => size switch
    {
        AnimalSize.Small => 72,
        AnimalSize.Large => 152,
        _ => 104,
    };
}
