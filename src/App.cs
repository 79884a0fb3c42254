/*
 * Starts the desktop app and connects the animal window, the tray menu and stored settings.
 * Settings are loaded once, and the same object is handed to the window and kept here. The window
 * also acts as the command target for tray-menu clicks. Tray check marks mirror that settings
 * object. They are resynced after every settings change and whenever the menu opens. Settings are
 * saved on each change and again on exit, and SIGTERM is turned into an orderly shutdown on the UI
 * thread.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Catomania.Models;
using Catomania.Services;
using Catomania.Views;
using System;
using System.Linq;

namespace Catomania;

public sealed class App : Application
{
    /// <summary>
    /// SyncTrayMenu compares these strings against a menu item's CommandParameter, so an item whose
    /// parameter equals one of them takes its check state from Paused or AlwaysOnTop.
    /// </summary>
    public const string PauseSetting = "Paused";
    public const string AlwaysOnTopSetting = "AlwaysOnTop";

    private readonly SettingsStorage _settingsStorage = new();
    private AppSettings? _settings;
    private IAnimalCommands? _commands;
    private PosixSignalRegistration? _terminationRegistration;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public void AttachTrayIcon(AppSettings settings, IAnimalCommands commands)
    {
        // The fields must be set before SyncTrayMenu, which returns early while _settings is null.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));

        SyncTrayMenu();

        // Icons are shown only after the check marks are synced, so the first display already
        // matches the settings; the `?? []` covers an app with no tray icons.
        foreach (var trayIcon in TrayIcon.GetIcons(this) ?? [])
        {
            trayIcon.IsVisible = true;
        }
    }

    public void SyncTrayMenu()
    {
        if (_settings is null)
        {
            return;
        }

        foreach (var item in GetTrayMenuItems())
        {
            // The type of CommandParameter picks the setting. An item carrying an AnimalSpeed is
            // checked only when it equals the current speed, so each group behaves like radio
            // buttons. Items with any other parameter keep their current state.
            item.IsChecked = item.CommandParameter switch
            {
                AnimalSpeed speed => speed == _settings.Speed,
                CatColorScheme fur => fur == _settings.ColorScheme,
                AnimalSize size => size == _settings.Size,
                PauseSetting => _settings.Paused,
                AlwaysOnTopSetting => _settings.AlwaysOnTop,
                _ => item.IsChecked
            };
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Dispatcher.UIThread.UnhandledException += OnUnhandledException;
            // Closing windows does not end the process; shutdown comes only from the window's
            // Closed handler or the SIGTERM handler.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.Exit += OnExit;

            _settings = _settingsStorage.Load();
            var animalWindow = new AnimalWindow(_settings);
            animalWindow.Closed += (_, _) => desktop.Shutdown();
            // Both SettingsChanged handlers run on every change: the first persists the settings,
            // and the later one refreshes the tray check marks.
            animalWindow.SettingsChanged += (_, _) => _settingsStorage.Save(_settings);
            AttachTrayIcon(_settings, animalWindow);
            animalWindow.SettingsChanged += (_, _) => SyncTrayMenu();

            desktop.MainWindow = animalWindow;
            animalWindow.Show();

            // Setting Cancel suppresses the default termination, so the Exit event still runs and
            // saves settings. The signal callback is not on the UI thread, so Shutdown is posted
            // there.
            _terminationRegistration = PosixSignalRegistration.Create(
                PosixSignal.SIGTERM,
                context =>
                {
                    context.Cancel = true;
                    Dispatcher.UIThread.Post(() => desktop.Shutdown());
                });
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Yields each top-level item and then the items of its submenu, one level deep; deeper nesting
    /// is not visited.
    /// </summary>
    private IEnumerable<NativeMenuItem> GetTrayMenuItems()
    {
        foreach (var trayIcon in TrayIcon.GetIcons(this) ?? [])
        {
            var menu = trayIcon.Menu;
            if (menu is null)
            {
                continue;
            }

            foreach (var item in menu.Items.OfType<NativeMenuItem>())
            {
                yield return item;

                var submenu = item.Menu;
                if (submenu is null)
                {
                    continue;
                }

                foreach (var subItem in submenu.Items.OfType<NativeMenuItem>())
                {
                    yield return subItem;
                }
            }
        }
    }

    private void OnTrayMenuOpening(object? sender, EventArgs e)
    {
        SyncTrayMenu();
    }

    /// <summary>
    /// Each click handler forwards to _commands and does nothing until AttachTrayIcon has run.
    /// </summary>
    private void OnPauseClick(object? sender, EventArgs e)
    {
        _commands?.TogglePause();
    }

    private void OnSpeedClick(object? sender, EventArgs e)
    {
        if (sender is NativeMenuItem { CommandParameter: AnimalSpeed speed })
        {
            _commands?.SetSpeed(speed);
        }
    }

    private void OnColorSchemeClick(object? sender, EventArgs e)
    {
        if (sender is NativeMenuItem { CommandParameter: CatColorScheme fur })
        {
            _commands?.SetFur(fur);
        }
    }

    private void OnSizeClick(object? sender, EventArgs e)
    {
        if (sender is NativeMenuItem { CommandParameter: AnimalSize size })
        {
            _commands?.SetSize(size);
        }
    }

    private void OnTopmostClick(object? sender, EventArgs e)
    {
        _commands?.ToggleAlwaysOnTop();
    }

    private void OnRecenterClick(object? sender, EventArgs e)
    {
        _commands?.Recenter();
    }

    private async void OnCheckUpdatesClick(object? sender, EventArgs e)
    {
        if (_commands is not null)
        {
            await _commands.CheckForUpdatesAsync();
        }
    }

    private void OnQuitClick(object? sender, EventArgs e)
    {
        _commands?.Quit();
    }

    /// <summary>
    /// Disposing the registration stops further SIGTERM callbacks; the final save is skipped if
    /// settings were never loaded.
    /// </summary>
    private void OnExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        _terminationRegistration?.Dispose();
        if (_settings is not null)
        {
            _settingsStorage.Save(_settings);
        }
    }

    /// <summary>
    /// The exception is logged to stderr and marked handled, so the dispatcher keeps running
    /// instead of terminating the app.
    /// </summary>
    private void OnUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Console.Error.WriteLine($"Catomania: {e.Exception}");
        e.Handled = true;
    }
}
