/*
 * Declares the native calls that read the global cursor position on Windows (user32), macOS
 * (CoreGraphics) and X11 (libX11). A DllImport library is loaded only when one of its functions is
 * first called, so declaring all three does not fail on the other platforms. An event from
 * CGEventCreate must be freed with CGEventRelease, and a display from XOpenDisplay must be closed
 * with XCloseDisplay.
 */
using System;
using System.Runtime.InteropServices;

namespace Catomania.Input;

/// <summary>Native cursor APIs used by the platform cursor providers.</summary>
internal static class NativeMethods
{
    private const string User32 = "user32.dll";
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string X11 = "libX11.so.6";

    /// <summary>
    /// Matches the Win32 POINT layout: two 32-bit signed ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// CoreGraphics coordinates are 64-bit doubles on 64-bit systems, so this struct uses double
    /// fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CGPoint
    {
        public double X;
        public double Y;
    }

    /// <summary>
    /// Win32 BOOL is a 4-byte int, so it is marshalled as UnmanagedType.Bool.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetCursorPos(out POINT point);

    [DllImport(CoreGraphics)]
    internal static extern IntPtr CGEventCreate(IntPtr source);

    [DllImport(CoreGraphics)]
    internal static extern CGPoint CGEventGetLocation(IntPtr eventRef);

    [DllImport(CoreGraphics)]
    internal static extern void CGEventRelease(IntPtr eventRef);

    [DllImport(X11)]
    internal static extern IntPtr XOpenDisplay(IntPtr displayName);

    [DllImport(X11)]
    internal static extern IntPtr XDefaultRootWindow(IntPtr display);

    /// <summary>
    /// The pointer's root-window coordinates are returned in rootX and rootY.
    /// </summary>
    [DllImport(X11)]
    internal static extern int XQueryPointer(
        IntPtr display,
        IntPtr window,
        out IntPtr root,
        out IntPtr child,
        out int rootX,
        out int rootY,
        out int winX,
        out int winY,
        out uint mask);

    [DllImport(X11)]
    internal static extern int XCloseDisplay(IntPtr display);
}
