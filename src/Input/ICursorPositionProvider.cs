using Catomania.Simulation;

namespace Catomania.Input;

/// <summary>A source of the global cursor position in physical screen pixels.</summary>
public interface ICursorPositionProvider
{
    /// <summary>Short name of the source, for diagnostics.</summary>
    string Name { get; }

    /// <summary>Whether the source can be queried on this system.</summary>
    bool IsAvailable { get; }

    /// <summary>Reads the current cursor position; false when it is not known.</summary>
    bool TryGetPosition(out ScreenPoint position);
}
