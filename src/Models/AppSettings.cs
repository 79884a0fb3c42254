namespace Catomania.Models;

/// <summary>
/// Persisted user preferences. Every property has a valid default, so a settings file
/// that is missing or structurally incompatible still yields usable settings.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Selected animal.</summary>
    public AnimalKind Animal { get; set; }

    /// <summary>Selected colour scheme.</summary>
    public CatColorScheme ColorScheme { get; set; }

    /// <summary>Selected movement and animation speed.</summary>
    public AnimalSpeed Speed { get; set; } = AnimalSpeed.Normal;

    /// <summary>Selected animal render size.</summary>
    public AnimalSize Size { get; set; } = AnimalSize.Medium;

    /// <summary>Whether the animal stays on top of other windows.</summary>
    public bool AlwaysOnTop { get; set; } = true;

    /// <summary>Whether all animation is paused.</summary>
    public bool Paused { get; set; }

    /// <summary>
    /// Seconds without cursor movement before the animal falls asleep. Zero disables
    /// sleeping.
    /// </summary>
    public int SleepAfterSeconds { get; set; } = 30;
}
