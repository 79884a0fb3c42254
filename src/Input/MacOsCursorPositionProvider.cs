/*
 * Reads the macOS cursor location through CoreGraphics and multiplies it by an optional scaling
 * factor. Returns false when not on macOS or when the native calls are unavailable.
 */
namespace Catomania.Input;

using System;
using System.Runtime.InteropServices;
using Catomania.Simulation;

public sealed class MacOsCursorPositionProvider(Func<double>? scalingProvider = null) : ICursorPositionProvider
{
    /// <summary>
    /// Without a provider the factor is 1, so CoreGraphics coordinates pass through unchanged.
    /// </summary>
    private readonly Func<double> _scalingProvider = scalingProvider ?? (() => 1);

    public string Name => "macOS";

    public bool IsAvailable => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    public bool TryGetPosition(out ScreenPoint position)
    {
        position = ScreenPoint.Zero;

        if (!IsAvailable)
        {
            return false;
        }

        var eventRef = IntPtr.Zero;

        try
        {
            // An event created with no source carries the current cursor location, which is read
            // from it below.
            eventRef = NativeMethods.CGEventCreate(IntPtr.Zero);

            if (eventRef == IntPtr.Zero)
            {
                return false;
            }

            var point = NativeMethods.CGEventGetLocation(eventRef);
            var scaling = _scalingProvider();

            // A zero or negative factor is treated as 1, so a bad provider value cannot collapse
            // or mirror the position.
            if (scaling <= 0)
            {
                scaling = 1;
            }

            position = new ScreenPoint(point.X * scaling, point.Y * scaling);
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
        finally
        {
            // The created event is released on every exit path once it exists, including after an
            // exception.
            if (eventRef != IntPtr.Zero)
            {
                NativeMethods.CGEventRelease(eventRef);
            }
        }
    }
}
