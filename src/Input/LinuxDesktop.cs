/*
 * Inspects freedesktop session environment variables to detect Wayland sessions and the running
 * desktop. The pure IsWayland and IsDesktop overloads take the raw values, so they can be tested
 * without touching the environment.
 */
namespace Catomania.Input;

using System;
using System.Linq;

public static class LinuxDesktop
{
    public const string Kde = "KDE";
    public const string Gnome = "GNOME";

    public static bool IsWaylandSession =>
        IsWayland(
            System.Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"),
            System.Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    public static bool IsCurrentDesktop(string desktop) => IsDesktop(
        System.Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"),
        desktop);

    /// <summary>
    /// Either signal is enough: session type "wayland" (any case) or any non-empty WAYLAND_DISPLAY.
    /// </summary>
    public static bool IsWayland(string? sessionType, string? waylandDisplay) =>
        string.Equals(sessionType, "wayland", StringComparison.OrdinalIgnoreCase) ||
        !string.IsNullOrEmpty(waylandDisplay);

    /// <summary>
    /// The desktop variable is a colon-separated list. For example, "KDE:GNOME" matches both "kde"
    /// and "GNOME". A null value becomes an empty list and never matches.
    /// </summary>
    public static bool IsDesktop(string? currentDesktops, string desktop)
    {
        var desktops = (currentDesktops ?? string.Empty)
            .Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return desktops.Contains(desktop, StringComparer.OrdinalIgnoreCase);
    }
}
