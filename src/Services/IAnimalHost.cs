using Catomania.Models;
using Catomania.Simulation;

namespace Catomania.Services;

/// <summary>
/// The window that shows the animal, as seen by <see cref="AnimalChaseService" />. Positions and
/// sizes are in physical screen pixels.
/// </summary>
public interface IAnimalHost
{
    double Scaling { get; }

    bool IsDragging { get; }

    ScreenPoint SpriteSize { get; }

    ScreenPoint GetCenter();

    void SetCenter(ScreenPoint center);

    IReadOnlyList<SimulationRect> GetWorkAreas();

    void ApplyRenderState(AnimalRenderState state);
}
