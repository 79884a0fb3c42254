/*
 * Headless Avalonia tests drive the pet through the PetApp helper. They start it with given
 * settings, click context-menu and tray items, and send mouse input. They then check window size
 * and Topmost, the pixels actually drawn, the menu ticks and the settings saved to storage. One
 * test instead runs the built app as its own process on an Xvfb server and moves the real pointer
 * with xdotool. SettingOf maps a menu value to the matching AppSettings property, and
 * AssertTicksMatch uses it to check every item in both menus against those settings.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Catomania.Animals;
using Catomania.Controls;
using Catomania.Models;
using Catomania.Services;

namespace Catomania.Tests;

public sealed class AppTests
{
    [AvaloniaFact]
    public void Start_opens_the_pet_window_with_the_stored_settings_and_draws_the_cat()
    {
        using var pet = PetApp.Start(new AppSettings
        {
            ColorScheme = CatColorScheme.Black,
            Size = AnimalSize.Large,
            AlwaysOnTop = false,
        });

        // ToLogicalSize maps the stored size to the window width.
        Assert.Equal(AnimalSize.Large.ToLogicalSize(), pet.Window.Width);
        Assert.False(pet.Window.Topmost);
        var black = new Cat(CatColorScheme.Black).BodyColor;
        Assert.Equal(black, pet.View.Animal.BodyColor);
        // Counts only fully opaque pixels exactly in the black fur colour, so the cat must really
        // have been rendered in that fur, beyond the colour property being set.
        Assert.True(CountPixels(pet.Window.CaptureRenderedFrame()!, black) > 1000);
        Assert.All(TrayIcon.GetIcons(pet.App)!, icon => Assert.True(icon.IsVisible));
        // The stored settings must already show as ticks in both menus at start-up.
        AssertTicksMatch(pet, PetApp.Saved());
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public void Each_menu_item_changes_its_setting_resyncs_both_menus_and_is_saved(bool fromTray)
    {
        using var pet = PetApp.Start();
        // Both menus are projected into the same (value, header, click) shape. The tray item's
        // value is its CommandParameter and the context item's value is its Tag, so one loop tests
        // either menu.
        var items = fromTray
            ? pet.TrayMenuItems.Select(item => (Value: item.CommandParameter, Header: item.Header, Click: (Action)(() => PetApp.Click(item))))
            : pet.ContextMenuItems.Select(item => (Value: item.Tag, Header: (string?)item.Header, Click: (Action)(() => PetApp.Click(item))));

        // Only items whose value is an enum are clicked here: the speed, fur and size radio items.
        // ToList takes a snapshot before any click.
        foreach (var item in items.Where(item => item.Value is Enum).ToList())
        {
            item.Click();
            var saved = PetApp.Saved();
            // Each click must reach storage at once and move the ticks in both menus.
            Assert.Equal(item.Value, SettingOf(saved, item.Value!));
            AssertTicksMatch(pet, saved);
        }

        // The last item of each group is the one that stays chosen.
        Assert.Equal(AnimalSize.Large.ToLogicalSize(), pet.Window.Width);
        Assert.Equal(new Cat(CatColorScheme.Cream).BodyColor, pet.View.Animal.BodyColor);

        // After one click of each toggle, the saved settings hold Paused true and AlwaysOnTop
        // false, and the window is no longer topmost.
        items.Single(item => item.Header == "Pause").Click();
        items.Single(item => item.Header == "Always on Top").Click();
        var toggled = PetApp.Saved();
        Assert.True(toggled.Paused);
        Assert.False(toggled.AlwaysOnTop);
        Assert.False(pet.Window.Topmost);
        AssertTicksMatch(pet, toggled);
    }

    [AvaloniaFact]
    public void Quit_ends_the_app_and_saves_the_settings()
    {
        // No using here, because Quit itself closes the app.
        var pet = PetApp.Start();
        var exited = false;
        pet.Lifetime.Exit += (_, _) => exited = true;
        // The settings file is deleted first, so its presence afterwards proves that Quit wrote
        // it.
        File.Delete(new SettingsStorage().FilePath);

        PetApp.Click(pet.ContextItem("Quit Catomania"));

        Assert.True(exited);
        Assert.False(pet.Window.IsVisible);
        Assert.True(File.Exists(new SettingsStorage().FilePath));
    }

    [AvaloniaFact]
    public void Dragging_moves_the_window_a_double_click_toggles_pause_and_the_wheel_resizes()
    {
        using var pet = PetApp.Start();
        var window = pet.Window;

        // Two press–release pairs at one point form a double click, which pauses the cat.
        window.MouseDown(new Point(50, 50), MouseButton.Left);
        window.MouseUp(new Point(50, 50), MouseButton.Left);
        window.MouseDown(new Point(50, 50), MouseButton.Left);
        window.MouseUp(new Point(50, 50), MouseButton.Left);
        Assert.True(PetApp.Saved().Paused);

        var start = window.Position;
        window.MouseDown(new Point(40, 40), MouseButton.Left);
        window.MouseMove(new Point(80, 65));
        window.MouseUp(new Point(80, 65), MouseButton.Left);
        // The 40 × 25 logical drag moves Position by 40 × 25 pixels, so this headless window maps
        // one logical point to one pixel.
        Assert.Equal(new PixelPoint(start.X + 40, start.Y + 25), window.Position);

        // One notch up reaches Large, and a further notch stays clamped at Large. Two notches down
        // then reach Small, and the width follows each change.
        window.MouseWheel(new Point(50, 50), new Vector(0, 1));
        Assert.Equal(AnimalSize.Large, PetApp.Saved().Size);
        Assert.Equal(AnimalSize.Large.ToLogicalSize(), window.Width);
        window.MouseWheel(new Point(50, 50), new Vector(0, 1));
        Assert.Equal(AnimalSize.Large, PetApp.Saved().Size);
        window.MouseWheel(new Point(50, 50), new Vector(0, -1));
        window.MouseWheel(new Point(50, 50), new Vector(0, -1));
        Assert.Equal(AnimalSize.Small, PetApp.Saved().Size);
        Assert.Equal(AnimalSize.Small.ToLogicalSize(), window.Width);
    }

    /// <summary>
    /// On X11 the pet's Position lags behind the pointer events of a moving window, so the drag
    /// is checked on a real X server, with the pet started as its own process.
    /// </summary>
    [Fact]
    public void Dragging_on_X11_keeps_the_cat_under_the_pointer()
    {
        // Starts Xvfb at 1280x1024 and returns its display name through the out parameter.
        using var xvfb = TestAppBuilder.StartXvfb("1280x1024", out var display);
        var configHome = Directory.CreateTempSubdirectory("catomania-x11-").FullName;
        // The settings are saved as paused in a private config directory, so the chase does not
        // move the window while the test drags it.
        new SettingsStorage(Path.Combine(configHome, SettingsStorage.DirectoryName)).Save(new AppSettings { Paused = true });
        var start = new ProcessStartInfo("dotnet", typeof(App).Assembly.Location) { Environment = { ["DISPLAY"] = display, ["XDG_CONFIG_HOME"] = configHome } };
        // The session-type, Wayland and D-Bus variables are removed, so the child process sees
        // only the Xvfb display.
        foreach (var name in new[] { "WAYLAND_DISPLAY", "XDG_SESSION_TYPE", "DBUS_SESSION_BUS_ADDRESS" })
        {
            start.Environment.Remove(name);
        }

        using var pet = Process.Start(start)!;
        try
        {
            // Runs xdotool against the Xvfb display and returns its standard output.
            string Xdotool(string arguments)
            {
                using var process = Process.Start(new ProcessStartInfo("xdotool", arguments)
                {
                    RedirectStandardOutput = true,
                    Environment = { ["DISPLAY"] = display },
                })!;
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }

            // search --sync waits until the pet process has a visible window, and the first id
            // listed is used.
            var window = Xdotool($"search --sync --onlyvisible --pid {pet.Id}").Split('\n')[0];
            PixelPoint Center()
            {
                // getwindowgeometry --shell prints KEY=VALUE lines. The centre is X + WIDTH / 2;
                // for example, X 100 and WIDTH 128 give 164.
                var geometry = Xdotool($"getwindowgeometry --shell {window}").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Split('=')).ToDictionary(pair => pair[0], pair => int.Parse(pair[1]));
                return new PixelPoint(geometry["X"] + geometry["WIDTH"] / 2, geometry["Y"] + geometry["HEIGHT"] / 2);
            }

            // The window follows the pointer asynchronously, so this polls every 50 ms for up to 5
            // s until both axes are within 3 px.
            void AssertCenterReaches(PixelPoint expected)
            {
                var deadline = DateTime.UtcNow.AddSeconds(5);
                while (Center() is var center && (Math.Abs(center.X - expected.X) > 3 || Math.Abs(center.Y - expected.Y) > 3))
                {
                    Assert.True(DateTime.UtcNow < deadline, $"the centre is at {center}, not at {expected}");
                    Thread.Sleep(50);
                }
            }

            var pressed = Center();
            // The pauses around mousedown let the app see the press at the centre before any move.
            Xdotool($"mousemove {pressed.X} {pressed.Y} sleep 0.3 mousedown 1 sleep 0.3");
            // Five steps of (60, 40) add up to (300, 200), and the centre must catch up after each
            // step.
            for (var step = 1; step <= 5; step++)
            {
                var pointer = new PixelPoint(pressed.X + 60 * step, pressed.Y + 40 * step);
                Xdotool($"mousemove {pointer.X} {pointer.Y}");
                AssertCenterReaches(pointer);
            }

            Xdotool("mouseup 1 sleep 0.5");
            // After release the window must stay where the drag left it.
            AssertCenterReaches(new PixelPoint(pressed.X + 300, pressed.Y + 200));
        }
        finally
        {
            // The finally block kills both processes even when an assertion fails.
            pet.Kill();
            xvfb.Kill();
        }
    }

    /// <summary>
    /// Non-enum values map to null, so such items never count as the chosen setting.
    /// </summary>
    private static object? SettingOf(AppSettings settings, object value) => value switch
    {
        AnimalSpeed => settings.Speed,
        CatColorScheme => settings.ColorScheme,
        AnimalSize => settings.Size,
        _ => null,
    };

    /// <summary>Every radio item is ticked exactly when it names the setting; so are the two checkboxes.</summary>
    private static void AssertTicksMatch(PetApp pet, AppSettings settings)
    {
        foreach (var (value, header, isChecked) in pet.ContextMenuItems.Select(item => (item.Tag, (string?)item.Header, item.IsChecked))
                     .Concat(pet.TrayMenuItems.Select(item => (item.CommandParameter, item.Header, item.IsChecked))))
        {
            // The two checkboxes mirror their booleans. Any other item is expected ticked only if
            // its value is an enum equal to the current setting, so items with no enum value must
            // stay unticked.
            var expected = header switch
            {
                "Pause" => settings.Paused,
                "Always on Top" => settings.AlwaysOnTop,
                _ => value is Enum && Equals(value, SettingOf(settings, value)),
            };
            Assert.True(expected == isChecked, $"{header} is {(isChecked ? "" : "not ")}ticked");
        }
    }

    private static int CountPixels(WriteableBitmap bitmap, Color color)
    {
        using var buffer = bitmap.Lock();
        // In Rgba8888, red is the first byte. Any other format is read with blue first and red
        // third.
        var (first, third) = buffer.Format == PixelFormat.Rgba8888 ? (color.R, color.B) : (color.B, color.R);
        var pixels = new byte[buffer.RowBytes * buffer.Size.Height];
        Marshal.Copy(buffer.Address, pixels, 0, pixels.Length);
        var count = 0;
        for (var index = 0; index < pixels.Length; index += 4)
        {
            // Alpha must be 255, so anti-aliased edge pixels do not count.
            if (pixels[index] == first && pixels[index + 1] == color.G && pixels[index + 2] == third && pixels[index + 3] == 255)
            {
                count++;
            }
        }

        return count;
    }
}
