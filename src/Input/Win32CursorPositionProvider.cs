/*
 * Reads the Windows cursor position in screen coordinates with GetCursorPos. Returns false when
 * not on Windows, when the call fails, or when the native entry point cannot be loaded.
 */
namespace Catomania.Input;

using System;
using System.Runtime.InteropServices;
using Catomania.Simulation;

public sealed class Win32CursorPositionProvider : ICursorPositionProvider
{
    public string Name => "Win32";

    public bool IsAvailable => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    public bool TryGetPosition(out ScreenPoint position)
    {
        position = ScreenPoint.Zero;

        if (!IsAvailable)
        {
            return false;
        }

        try
        {
            // A false return from GetCursorPos leaves the position at zero.
            if (!NativeMethods.GetCursorPos(out var point))
            {
                return false;
            }

            position = new ScreenPoint(point.X, point.Y);
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }
}
