/*
 * Reads the cursor position from an X server by opening one display connection lazily and querying
 * the pointer against the default root window. Initialization, queries and closing all lock the
 * same object, so one provider can be shared across threads. A failed open sets a flag that stops
 * later attempts. The display is closed by Dispose, or by the finalizer if Dispose is never
 * called.
 */
namespace Catomania.Input;

using System;
using System.Runtime.InteropServices;
using System.Threading;
using Catomania.Simulation;

public sealed class X11CursorPositionProvider : ICursorPositionProvider, IDisposable
{
    private readonly Lock _syncRoot = new();
    private IntPtr _display;
    private IntPtr _rootWindow;
    /// <summary>
    /// Once true, EnsureInitialized gives up without trying to open a display again.
    /// </summary>
    private bool _unavailable;
    private bool _disposed;

    public string Name => "X11";

    /// <summary>
    /// Checking availability may open the X display as a side effect.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            if (!IsSupportedPlatform())
            {
                return false;
            }

            return EnsureInitialized();
        }
    }

    public bool TryGetPosition(out ScreenPoint position)
    {
        position = ScreenPoint.Zero;

        if (!EnsureInitialized())
        {
            return false;
        }

        using var scope = _syncRoot.EnterScope();

        // Re-checked under the lock because CloseDisplay may have closed the display after
        // EnsureInitialized returned.
        if (_display == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            var queried = NativeMethods.XQueryPointer(
                _display,
                _rootWindow,
                out _,
                out _,
                out var rootX,
                out var rootY,
                out _,
                out _,
                out _);

            if (queried == 0)
            {
                return false;
            }

            position = new ScreenPoint(rootX, rootY);
            return true;
        }
        catch (DllNotFoundException)
        {
            _unavailable = true;
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            _unavailable = true;
            return false;
        }
    }

    public void Dispose()
    {
        CloseDisplay();
        GC.SuppressFinalize(this);
    }

    ~X11CursorPositionProvider()
    {
        CloseDisplay();
    }

    private static bool IsSupportedPlatform() =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ||
        RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD);

    /// <summary>
    /// Uses double-checked locking: a lock-free fast path when the display is already open, then a
    /// re-check under the lock before opening, so concurrent callers open at most one connection.
    /// </summary>
    private bool EnsureInitialized()
    {
        if (_display != IntPtr.Zero)
        {
            return true;
        }

        if (_unavailable || _disposed)
        {
            return false;
        }

        using var scope = _syncRoot.EnterScope();

        if (_display != IntPtr.Zero)
        {
            return true;
        }

        // An unsupported platform is recorded as unavailable, so later calls stop at the unlocked
        // check above.
        if (_unavailable || _disposed || !IsSupportedPlatform())
        {
            _unavailable = true;
            return false;
        }

        try
        {
            _display = NativeMethods.XOpenDisplay(IntPtr.Zero);

            if (_display == IntPtr.Zero)
            {
                _unavailable = true;
                return false;
            }

            _rootWindow = NativeMethods.XDefaultRootWindow(_display);
            return true;
        }
        catch (DllNotFoundException)
        {
            _display = IntPtr.Zero;
            _unavailable = true;
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            _display = IntPtr.Zero;
            _unavailable = true;
            return false;
        }
    }

    /// <summary>
    /// Runs at most once: _disposed is set under the lock before closing, so later calls from
    /// Dispose or the finalizer return early.
    /// </summary>
    private void CloseDisplay()
    {
        using var scope = _syncRoot.EnterScope();

        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_display != IntPtr.Zero)
        {
            NativeMethods.XCloseDisplay(_display);
            _display = IntPtr.Zero;
        }
    }
}
