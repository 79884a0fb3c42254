using Catomania.Simulation;

namespace Catomania.Input;

/// <summary>
/// Cursor provider driven by the application window. It can observe the cursor only
/// while pointer events reach the application's windows.
/// </summary>
public sealed class FallbackCursorPositionProvider : ICursorPositionProvider
{
    /// <summary>
    /// Null until the window reports once, so queries fail instead of returning a made-up origin.
    /// </summary>
    private ScreenPoint? _position;

    /// <inheritdoc />
    public string Name => "Window";

    /// <inheritdoc />
    public bool IsAvailable => true;

    /// <summary>Records the latest cursor position observed by the window.</summary>
    public void Report(ScreenPoint position) => _position = position;

    /// <inheritdoc />
    public bool TryGetPosition(out ScreenPoint position)
    {
        if (_position is { } point)
        {
            position = point;
            return true;
        }

        position = ScreenPoint.Zero;
        return false;
    }
}
