/*
 * The constructor writes the stored settings first, then builds App, attaches a classic desktop
 * lifetime and completes framework initialisation, which must leave an AnimalWindow as MainWindow.
 * The view, the context-menu items and the tray-menu items are all read from that window and App,
 * and the menus are flattened one level so tests can find items by header. The static Click
 * helpers raise a click the way the UI or a native menu exporter would. Dispose closes the window.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Catomania.Controls;
using Catomania.Models;
using Catomania.Services;
using Catomania.Views;

namespace Catomania.Tests;

/// <summary>Starts the pet the way Program does, through App and a desktop lifetime.</summary>
internal sealed class PetApp : IDisposable
{
    private PetApp(AppSettings stored)
    {
        // Written before App exists, so the settings are already on disk when startup reads them.
        new SettingsStorage().Save(stored);
        App = new App();
        App.Initialize();
        Lifetime = new ClassicDesktopStyleApplicationLifetime();
        App.ApplicationLifetime = Lifetime;
        App.OnFrameworkInitializationCompleted();
        // IsType fails the test unless MainWindow is an AnimalWindow, and returns it already cast.
        Window = Assert.IsType<AnimalWindow>(Lifetime.MainWindow);
    }

    public App App { get; }

    public ClassicDesktopStyleApplicationLifetime Lifetime { get; }

    public AnimalWindow Window { get; }

    public AnimalView View => Window.GetControl<AnimalView>("AnimalView");

    /// <summary>
    /// Yields each top-level item followed by its direct MenuItem children; deeper submenus are not
    /// included.
    /// </summary>
    public IEnumerable<MenuItem> ContextMenuItems => Window.GetControl<ContextMenu>("AnimalContextMenu").Items
        .OfType<MenuItem>()
        .SelectMany(item => item.Items.OfType<MenuItem>().Prepend(item));

    public IEnumerable<NativeMenuItem> TrayMenuItems => TrayIcon.GetIcons(App)!
        .SelectMany(icon => icon.Menu!.Items.OfType<NativeMenuItem>())
        .SelectMany(item => (item.Menu?.Items.OfType<NativeMenuItem>() ?? []).Prepend(item));

    public static PetApp Start(AppSettings? stored = null) => new(stored ?? new AppSettings());

    public static AppSettings Saved() => new SettingsStorage().Load();

    /// <summary>
    /// Single throws when no item or several items match; an item whose header is not a string
    /// never matches.
    /// </summary>
    public MenuItem ContextItem(string header) => ContextMenuItems.Single(item => (string?)item.Header == header);

    public static void Click(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>
    /// Goes through the bridge interface because NativeMenuItem has no public way to raise Clicked.
    /// </summary>
    public static void Click(NativeMenuItem item) => ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();

    public void Dispose() => Window.Close();
}
