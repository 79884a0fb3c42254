namespace Catomania.Models;

/// <summary>Fur colours of the cat. Ginger comes first, so it is the default.</summary>
public enum CatColorScheme
{
    Ginger,
    Gray,
    Black,
    Cream,
}
