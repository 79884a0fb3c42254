namespace Catomania.Models;

/// <summary>Animals the pet can be.</summary>
public enum AnimalKind
{
    Cat,
}
