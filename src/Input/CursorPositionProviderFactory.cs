/*
 * Builds the cursor provider chain for the running operating system, in priority order: a Win32
 * provider on Windows, a macOS provider given the scaling callback, or on Linux and FreeBSD an
 * optional Wayland compositor provider followed by X11. The supplied window fallback always comes
 * last, and the composite tries the list front to back on each query.
 */
using System;
using System.Collections.Generic;
using Catomania.Simulation;

namespace Catomania.Input;

/// <summary>Platform-specific cursor provider stack creation.</summary>
public static class CursorPositionProviderFactory
{
    /// <summary>
    /// Creates the default cursor provider stack for the current operating system.
    /// </summary>
    public static CompositeCursorPositionProvider CreateDefault(
        FallbackCursorPositionProvider fallbackProvider,
        Func<double>? scalingProvider = null,
        Func<SimulationRect>? screenBoundsProvider = null)
    {
        var providers = new List<ICursorPositionProvider>();
        if (OperatingSystem.IsWindows())
        {
            providers.Add(new Win32CursorPositionProvider());
        }
        else if (OperatingSystem.IsMacOS())
        {
            providers.Add(new MacOsCursorPositionProvider(scalingProvider));
        }
        else if (OperatingSystem.IsLinux() || OperatingSystem.IsFreeBSD())
        {
            // At most one of KWin or GNOME Shell is added, and only in a Wayland session; X11 is
            // added after it either way.
            if (LinuxDesktop.IsWaylandSession && LinuxDesktop.IsCurrentDesktop(LinuxDesktop.Kde))
            {
                providers.Add(new KWinCursorPositionProvider(screenBoundsProvider));
            }
            else if (LinuxDesktop.IsWaylandSession && LinuxDesktop.IsCurrentDesktop(LinuxDesktop.Gnome))
            {
                providers.Add(new GnomeShellCursorPositionProvider(screenBoundsProvider));
            }

            providers.Add(new X11CursorPositionProvider());
        }

        providers.Add(fallbackProvider);
        return new CompositeCursorPositionProvider(providers);
    }
}
