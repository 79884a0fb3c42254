using System;
using System.IO;
using System.Text.Json;
using Catomania.Models;

namespace Catomania.Services;

/// <summary>
/// Reads and writes <see cref="AppSettings" /> as JSON. Every failure degrades to
/// defaults or a logged warning: settings are never worth crashing the pet over.
/// </summary>
public sealed class SettingsStorage
{
    /// <summary>File name used inside the Catomania configuration folder.</summary>
    public const string FileName = "settings.json";

    /// <summary>Folder name used for the default location.</summary>
    public const string DirectoryName = "Catomania";

    private readonly string _directoryPath;

    /// <summary>
    /// Creates storage targeting <paramref name="directoryPath" /> or, when it is null,
    /// the default per-user location.
    /// </summary>
    public SettingsStorage(string? directoryPath = null)
    {
        // A null argument selects the per-user default folder; an empty string is kept as given
        // and makes paths relative to the working directory.
        _directoryPath = directoryPath ?? GetDefaultDirectoryPath();
    }

    /// <summary>Full path of the settings file this instance reads and writes.</summary>
    public string FilePath => Path.Combine(_directoryPath, FileName);

    /// <summary>
    /// Per-user configuration folder: <c>%APPDATA%\Catomania</c> on Windows,
    /// <c>~/.config/Catomania</c> on Linux, <c>~/Library/Application Support/Catomania</c>
    /// on macOS.
    /// </summary>
    public static string GetDefaultDirectoryPath() =>
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.DoNotVerify),
            DirectoryName);

    /// <summary>Loads stored settings, falling back to defaults when missing or corrupt.</summary>
    public AppSettings Load()
    {
        try
        {
            // A missing file is the normal first-run case, so it returns defaults without logging
            // a warning.
            if (!File.Exists(FilePath))
            {
                return new AppSettings();
            }

            using var stream = File.OpenRead(FilePath);
            // The JSON literal null deserializes to null, and this falls back to defaults rather
            // than returning it.
            return JsonSerializer.Deserialize(stream, CatomaniaJsonContext.Default.AppSettings)
                ?? new AppSettings();
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or JsonException)
        {
            Console.Error.WriteLine($"Catomania: cannot read {FilePath}: {exception.Message}");
            return new AppSettings();
        }
    }

    /// <summary>
    /// Persists <paramref name="settings" /> atomically by writing to a temporary file
    /// and moving it over the target.
    /// </summary>
    public void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(_directoryPath);

            // The temporary file sits beside the target so the final move stays inside one folder
            // and never leaves a half-written settings file.
            var temporaryPath = FilePath + ".tmp";
            // The stream must be closed before the move, or the move can fail on a file that is
            // still open.
            using (var stream = File.Create(temporaryPath))
            {
                JsonSerializer.Serialize(stream, settings, CatomaniaJsonContext.Default.AppSettings);
            }

            // overwrite: true replaces an existing file; without it every save after the first
            // would throw IOException.
            File.Move(temporaryPath, FilePath, overwrite: true);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"Catomania: cannot save {FilePath}: {exception.Message}");
        }
    }
}
