namespace Catomania.Models;

/// <summary>Movement and animation speed presets.</summary>
public enum AnimalSpeed
{
    Slow,
    Normal,
    Fast,
}
