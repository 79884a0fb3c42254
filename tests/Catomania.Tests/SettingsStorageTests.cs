/*
 * Checks SettingsStorage in two ways: a full save and load through the default location, and
 * loading defaults when the file cannot be used. The round trip removes XDG_CONFIG_HOME, so the
 * path comes from HOME.
 */
using Catomania.Models;
using Catomania.Services;

namespace Catomania.Tests;

public sealed class SettingsStorageTests
{
    [Fact]
    public void Settings_round_trip_through_the_config_folder_under_home_even_before_it_exists()
    {
        var home = Directory.CreateTempSubdirectory("catomania-home-").FullName;
        // The scope restores the assembly-wide XDG_CONFIG_HOME afterwards, which the other tests
        // rely on. The fresh home has no .config folder, so Save must create the whole chain.
        using var environment = new EnvironmentScope(("HOME", home), ("XDG_CONFIG_HOME", null));
        // Every value differs from the defaults asserted below, so loading the defaults cannot
        // pass this test.
        new SettingsStorage().Save(new AppSettings
        {
            ColorScheme = CatColorScheme.Gray,
            Speed = AnimalSpeed.Fast,
            Size = AnimalSize.Small,
            AlwaysOnTop = false,
            Paused = true,
            SleepAfterSeconds = 0,
        });

        var storage = new SettingsStorage();
        Assert.Equal(Path.Combine(home, ".config", "Catomania", "settings.json"), storage.FilePath);
        Assert.True(File.Exists(storage.FilePath));
        var loaded = storage.Load();
        Assert.Equal(
            (CatColorScheme.Gray, AnimalSpeed.Fast, AnimalSize.Small, false, true, 0),
            (loaded.ColorScheme, loaded.Speed, loaded.Size, loaded.AlwaysOnTop, loaded.Paused, loaded.SleepAfterSeconds));
    }

    /// <summary>
    /// The cases are truncated JSON, the literal null, and an unknown size value.
    /// </summary>
    [Theory]
    [InlineData("{ \"speed\": ")]
    [InlineData("null")]
    [InlineData("{ \"size\": \"huge\" }")]
    public void A_corrupt_settings_file_loads_the_defaults(string content)
    {
        // A folder passed to the constructor puts FilePath inside it, away from the shared test
        // folder.
        var storage = new SettingsStorage(Directory.CreateTempSubdirectory("catomania-settings-").FullName);
        File.WriteAllText(storage.FilePath, content);

        var loaded = storage.Load();

        Assert.Equal(
            (CatColorScheme.Ginger, AnimalSpeed.Normal, AnimalSize.Medium, true, false, 30),
            (loaded.ColorScheme, loaded.Speed, loaded.Size, loaded.AlwaysOnTop, loaded.Paused, loaded.SleepAfterSeconds));
    }
}
