namespace Catomania.Models;

/// <summary>Render sizes, declared from smallest to largest.</summary>
public enum AnimalSize
{
    Small,
    Medium,
    Large,
}
