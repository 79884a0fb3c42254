namespace Catomania.Models;

/// <summary>What the animal is doing, which selects the pose it is drawn in.</summary>
public enum AnimalAnimationState
{
    Idle,
    Walk,
    Run,
    Sleep,
    Dragged,
}
