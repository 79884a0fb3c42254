/*
 * Hosts a desktop pet in its own window. It builds the animal view, the simulator and the chase
 * service from one AppSettings object, and serves the chase service as its host: it reports sprite
 * size, center and work areas, and receives render states. Menu clicks, double-clicks and the
 * mouse wheel all change settings through CommitSettings, which reapplies the window and animal,
 * resyncs menu checks and raises SettingsChanged. Left-dragging moves the window directly, and the
 * simulator is teleported to the dropped center when the drag ends. A dispatcher timer runs silent
 * update checks once the window opens, and closing or disposing tears everything down once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Catomania.Animals;
using Catomania.Controls;
using Catomania.Input;
using Catomania.Models;
using Catomania.Services;
using Catomania.Simulation;

namespace Catomania.Views;

public sealed partial class AnimalWindow : Window, IAnimalHost, IAnimalCommands, IDisposable
{
    /// <summary>
    /// Delay before the first tick only; the tick handler switches the timer to
    /// UpdateCheckInterval, so later checks run every six hours.
    /// </summary>
    public static readonly TimeSpan FirstUpdateCheckDelay = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);

    private readonly AppSettings _settings;
    private readonly AnimalView _animalView;
    private readonly ContextMenu _contextMenu;
    private readonly MenuItem _pauseMenuItem;
    private readonly MenuItem _topmostMenuItem;
    /// <summary>
    /// Fed from this window's pointer events and handed to the composite chain, so the chain has an
    /// answer whenever a pointer event has just been reported.
    /// </summary>
    private readonly FallbackCursorPositionProvider _fallbackCursorPositionProvider = new();
    private readonly CompositeCursorPositionProvider _cursorPositionProvider;
    private readonly AnimalSimulator _simulator;
    private readonly AnimalChaseService _chaseService;
    private readonly DispatcherTimer _updateCheckTimer;

    private bool _isDragging;
    private bool _isCheckingUpdates;
    private bool _disposed;
    /// <summary>
    /// Window and pointer positions captured at press; each move applies the pointer's offset from
    /// this anchor to the window anchor.
    /// </summary>
    private PixelPoint _dragWindowPosition;
    private PixelPoint _dragPointerPosition;

    public AnimalWindow() : this(new AppSettings())
    {
    }

    public AnimalWindow(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        InitializeComponent();

        _animalView = this.GetControl<AnimalView>("AnimalView");
        _contextMenu = this.GetControl<ContextMenu>("AnimalContextMenu");
        _pauseMenuItem = this.GetControl<MenuItem>("PauseMenuItem");
        _topmostMenuItem = this.GetControl<MenuItem>("TopmostMenuItem");
        // The scaling and screen-bounds callbacks are read at call time, so they follow later DPI
        // or monitor changes.
        _cursorPositionProvider = CursorPositionProviderFactory.CreateDefault(
            _fallbackCursorPositionProvider,
            () => Scaling,
            GetScreenBounds);

        // The animal must exist before the simulator, because the simulator's options come from
        // it.
        _animalView.Animal = Animal.Create(_settings);

        _simulator = new AnimalSimulator(_animalView.Animal.CreateSimulatorOptions());

        _chaseService = new AnimalChaseService(
            this,
            _cursorPositionProvider,
            _simulator,
            _settings);
        // Created here but started only in OnOpened.
        _updateCheckTimer = new DispatcherTimer { Interval = FirstUpdateCheckDelay };
        _updateCheckTimer.Tick += OnUpdateCheckTimerTick;

        // Must follow construction of the chase service, because ApplySettings forwards to it.
        ApplySettings();
        SyncMenu();

        // Rechecks items each time the menu opens, so it reflects settings changed through
        // IAnimalCommands while it was closed.
        _contextMenu.Opening += (_, _) => SyncMenu();

        Opened += OnOpened;
        Closed += OnClosed;
    }

    public event EventHandler? SettingsChanged;

    public void TogglePause()
    {
        _settings.Paused = !_settings.Paused;
        CommitSettings();
    }

    public void SetSpeed(AnimalSpeed speed)
    {
        _settings.Speed = speed;
        CommitSettings();
    }

    public void SetFur(CatColorScheme colorScheme)
    {
        _settings.ColorScheme = colorScheme;
        CommitSettings();
    }

    public void SetSize(AnimalSize size)
    {
        _settings.Size = size;
        CommitSettings();
    }

    public void ToggleAlwaysOnTop()
    {
        _settings.AlwaysOnTop = !_settings.AlwaysOnTop;
        CommitSettings();
    }

    public void Recenter()
    {
        _chaseService.Recenter();
    }

    public Task CheckForUpdatesAsync()
    {
        return CheckForUpdatesAsync(silent: false);
    }

    public void Quit()
    {
        // Under a classic desktop lifetime the whole application shuts down; otherwise only this
        // window closes.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.Shutdown();
            return;
        }

        Close();
    }

    /// <summary>
    /// Falls back to 1 when RenderScaling is not positive, so size and center conversions never
    /// multiply by zero or a negative value.
    /// </summary>
    public double Scaling => RenderScaling > 0 ? RenderScaling : 1;

    double IAnimalHost.Scaling => Scaling;

    bool IAnimalHost.IsDragging => _isDragging;

    /// <summary>
    /// Physical-pixel size of the sprite: a 64 by 64 logical client at scaling 1.5 gives 96 by 96.
    /// </summary>
    ScreenPoint IAnimalHost.SpriteSize
    {
        get
        {
            var logicalSize = GetSpriteLogicalSize();
            return new ScreenPoint(logicalSize.Width * Scaling, logicalSize.Height * Scaling);
        }
    }

    ScreenPoint IAnimalHost.GetCenter() => GetCenter();

    void IAnimalHost.SetCenter(ScreenPoint center) => SetCenter(center);

    /// <summary>
    /// One working area per screen; with no Screens the list is empty.
    /// </summary>
    IReadOnlyList<SimulationRect> IAnimalHost.GetWorkAreas()
    {
        var areas = new List<SimulationRect>();
        foreach (var screen in Screens?.All ?? [])
        {
            var bounds = screen.WorkingArea;
            areas.Add(new SimulationRect(bounds.X, bounds.Y, bounds.Width, bounds.Height));
        }

        return areas;
    }

    void IAnimalHost.ApplyRenderState(AnimalRenderState state)
    {
        _animalView.Update(state);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        // Only left-button presses drag or toggle pause.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Reported before the drag starts, so GetPointerScreenPosition below has this event's
        // point in the fallback provider.
        ReportCursorPosition(e);

        // A double-click toggles pause and starts no drag.
        if (e.ClickCount == 2)
        {
            _settings.Paused = !_settings.Paused;
            CommitSettings();
            return;
        }

        _isDragging = true;
        _dragWindowPosition = Position;
        _dragPointerPosition = GetPointerScreenPosition();
        // Capture keeps move and release events arriving while the pointer is outside the window.
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        ReportCursorPosition(e);

        if (!_isDragging)
        {
            return;
        }

        // Window anchored at (100,200) and pressed at (130,220), with the pointer now at
        // (150,260), moves to (120,240).
        var currentPointerPosition = GetPointerScreenPosition();
        Position = new PixelPoint(
            _dragWindowPosition.X + (currentPointerPosition.X - _dragPointerPosition.X),
            _dragWindowPosition.Y + (currentPointerPosition.Y - _dragPointerPosition.Y));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (!_isDragging)
        {
            return;
        }

        // Releasing capture may also raise capture loss; EndDrag's guard makes the second call do
        // nothing.
        e.Pointer.Capture(null);
        EndDrag();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        EndDrag();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);

        if (e.Delta.Y == 0)
        {
            return;
        }

        // Steps one value along the enum's value order, up for positive delta and down for
        // negative, clamped at both ends; a step past either end yields the current size and
        // returns without a commit.
        var sizes = Enum.GetValues<AnimalSize>();
        var currentIndex = Array.IndexOf(sizes, _settings.Size);
        var nextIndex = Math.Clamp(currentIndex + (e.Delta.Y > 0 ? 1 : -1), 0, sizes.Length - 1);
        var nextSize = sizes[nextIndex];

        if (nextSize == _settings.Size)
        {
            return;
        }

        _settings.Size = nextSize;
        CommitSettings();
    }

    private void EndDrag()
    {
        if (!_isDragging)
        {
            return;
        }

        _isDragging = false;
        // Moves the simulator to where the window was dropped, so the chase continues from there.
        _simulator.Teleport(GetCenter());
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // The window is placed at the simulator's position before the chase starts, so the first
        // frame matches the simulation.
        _chaseService.Recenter();
        SetCenter(_simulator.Position);
        _chaseService.Start();
        _updateCheckTimer.Start();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        DisposeResources();
    }

    private void DisposeResources()
    {
        // Closed and Dispose both lead here; the flag stops a second teardown.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _updateCheckTimer.Stop();
        _chaseService.Dispose();
        _cursorPositionProvider.Dispose();
    }

    private void OnPauseClick(object? sender, RoutedEventArgs e)
    {
        TogglePause();
    }

    private void OnSpeedClick(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: AnimalSpeed speed })
        {
            SetSpeed(speed);
        }
    }

    private void OnColorSchemeClick(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: CatColorScheme colorScheme })
        {
            SetFur(colorScheme);
        }
    }

    private void OnSizeClick(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: AnimalSize size })
        {
            SetSize(size);
        }
    }

    private void OnTopmostClick(object? sender, RoutedEventArgs e)
    {
        ToggleAlwaysOnTop();
    }

    private void OnRecenterClick(object? sender, RoutedEventArgs e)
    {
        Recenter();
    }

    private async void OnCheckUpdatesClick(object? sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync();
    }

    private async void OnUpdateCheckTimerTick(object? sender, EventArgs e)
    {
        // Switched on the first tick, so only the first check uses the one-minute delay.
        _updateCheckTimer.Interval = UpdateCheckInterval;
        await CheckForUpdatesAsync(silent: true);
    }

    private async Task CheckForUpdatesAsync(bool silent)
    {
        // A check already running makes any overlapping call, whether from the timer or the menu,
        // return at once; the flag is cleared in finally even when the check throws.
        if (_isCheckingUpdates)
        {
            return;
        }

        _isCheckingUpdates = true;

        try
        {
            var updateService = new AppUpdateService();
            // Silent checks are skipped when the app is not installed, while a manual check still
            // runs and reports its result.
            if (silent && !updateService.IsInstalled)
            {
                return;
            }

            var result = await updateService.CheckAndUpdateAsync(restartAfterUpdate: true);
            // Silent checks show no window: errors go to standard error and every other result is
            // dropped.
            if (silent)
            {
                if (result.Kind == UpdateReportKind.Error)
                {
                    Console.Error.WriteLine($"Catomania: {result.Message}");
                }

                return;
            }

            // An Updating result shows no dialog; every other result shows its message.
            if (result.Kind != UpdateReportKind.Updating)
            {
                ShowUpdateReport(result.Message);
            }
        }
        catch (Exception exception)
        {
            if (silent)
            {
                Console.Error.WriteLine($"Catomania: failed to check updates: {exception.Message}");
                return;
            }

            ShowUpdateReport($"Failed to check updates: {exception.Message}");
        }
        finally
        {
            _isCheckingUpdates = false;
        }
    }

    private void ShowUpdateReport(string message)
    {
        var window = new Window
        {
            Title = "Catomania Updates",
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false
        };

        window.Content = new TextBlock
        {
            Text = message,
            Margin = new Thickness(16),
            MaxWidth = 360,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        // The dialog task is discarded, so the caller continues without waiting for the dialog to
        // close.
        _ = window.ShowDialog(this);
    }

    private void OnQuitClick(object? sender, RoutedEventArgs e)
    {
        Quit();
    }

    private void ApplySettings()
    {
        // The window is square, with its side taken from the size setting.
        var logicalSize = _settings.Size.ToLogicalSize();
        Width = logicalSize;
        Height = logicalSize;
        Topmost = _settings.AlwaysOnTop;

        // A fresh animal per apply, so fur and size changes reach the view.
        _animalView.Animal = Animal.Create(_settings);

        _chaseService.ApplySettings();
    }

    /// <summary>
    /// Order: window and animal first, then menu checks, then listeners, who therefore see the
    /// applied state.
    /// </summary>
    private void CommitSettings()
    {
        ApplySettings();
        SyncMenu();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SyncMenu()
    {
        _pauseMenuItem.IsChecked = _settings.Paused;
        _topmostMenuItem.IsChecked = _settings.AlwaysOnTop;

        // Items tagged with a speed, color scheme or size are checked when they match the setting;
        // any other item keeps its state.
        foreach (var item in GetMenuItems())
        {
            item.IsChecked = item.Tag switch
            {
                AnimalSpeed speed => speed == _settings.Speed,
                CatColorScheme colorScheme => colorScheme == _settings.ColorScheme,
                AnimalSize size => size == _settings.Size,
                _ => item.IsChecked
            };
        }
    }

    /// <summary>
    /// Walks only the top-level menu items and their direct children.
    /// </summary>
    private IEnumerable<MenuItem> GetMenuItems()
    {
        foreach (var item in _contextMenu.Items.OfType<MenuItem>())
        {
            yield return item;
            foreach (var child in item.Items.OfType<MenuItem>())
            {
                yield return child;
            }
        }
    }

    private SimulationRect GetScreenBounds()
    {
        // Union of full screen bounds, not working areas; with no screens the result stays Empty.
        var bounds = SimulationRect.Empty;

        foreach (var screen in Screens?.All ?? [])
        {
            var screenBounds = screen.Bounds;
            bounds = SimulationRect.Union(
                bounds,
                new SimulationRect(screenBounds.X, screenBounds.Y, screenBounds.Width, screenBounds.Height));
        }

        return bounds;
    }

    private Size GetSpriteLogicalSize()
    {
        var clientSize = ClientSize;
        // Client size is used once it is non-zero; before that, Width and Height apply, or the
        // settings size where they are NaN.
        if (clientSize is { Width: > 0, Height: > 0 })
        {
            return clientSize;
        }

        return new Size(
            double.IsNaN(Width) ? _settings.Size.ToLogicalSize() : Width,
            double.IsNaN(Height) ? _settings.Size.ToLogicalSize() : Height);
    }

    /// <summary>
    /// Window position plus half the physical sprite size: position (100,100) with a 96-pixel
    /// sprite gives center (148,148).
    /// </summary>
    private ScreenPoint GetCenter()
    {
        var spriteSize = ((IAnimalHost)this).SpriteSize;
        return new ScreenPoint(
            Position.X + spriteSize.X / 2,
            Position.Y + spriteSize.Y / 2);
    }

    private void SetCenter(ScreenPoint center)
    {
        var spriteSize = ((IAnimalHost)this).SpriteSize;
        // Rounded to the nearest whole pixel, since window positions are integers.
        Position = new PixelPoint(
            (int)Math.Round(center.X - spriteSize.X / 2),
            (int)Math.Round(center.Y - spriteSize.Y / 2));
    }

    // Read from the cursor providers, not from PointToScreen: while the window moves, Avalonia's
    // Position can lag behind the point the system reports relative to the window. The chain
    // always answers here, because ReportCursorPosition has just fed its window fallback with
    // this event's PointToScreen point.
    private PixelPoint GetPointerScreenPosition()
    {
        // The success flag is ignored, because the fallback has always just been fed.
        _cursorPositionProvider.TryGetPosition(out var position);
        return new PixelPoint((int)Math.Round(position.X), (int)Math.Round(position.Y));
    }

    private void ReportCursorPosition(PointerEventArgs e)
    {
        // Converts the event's window-relative point to screen coordinates for the fallback
        // provider.
        var screenPoint = this.PointToScreen(e.GetPosition(this));
        _fallbackCursorPositionProvider.Report(new ScreenPoint(screenPoint.X, screenPoint.Y));
    }

    public void Dispose()
    {
        DisposeResources();
        GC.SuppressFinalize(this);
    }
}
