/*
 * Checks a release feed for the newest full release and, when the running build is installed and
 * older, downloads and applies it through Velopack's UpdateManager. The update URL is fixed at
 * construction and shared by the manager and the feed reader. It defaults to a base URL plus a
 * platform segment. CheckAndUpdateAsync drives the flow: it reads the current version, fetches the
 * latest feed version, compares them, checks the install, then downloads and applies. Each
 * outcome, including caught failures, comes back as an UpdateReport.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Catomania.Models;
using Velopack;
using Velopack.Locators;

namespace Catomania.Services;

public sealed class AppUpdateService
{
    public const string BaseUpdateUrl = "https://updates.example";

    private readonly UpdateManager _updateManager;
    /// <summary>
    /// Optional handler for feed requests. When one is given, GetLatestVersionAsync passes false
    /// for disposeHandler, so the handler outlives each HttpClient and can be reused.
    /// </summary>
    private readonly HttpMessageHandler? _httpMessageHandler;

    public AppUpdateService(
        string? updateUrl = null,
        IVelopackLocator? locator = null,
        HttpMessageHandler? httpMessageHandler = null)
    {
        UpdateUrl = updateUrl ?? GetDefaultUpdateUrl();
        _updateManager = new UpdateManager(UpdateUrl, null, locator);
        _httpMessageHandler = httpMessageHandler;
    }

    public string UpdateUrl { get; }

    public bool IsInstalled => _updateManager.IsInstalled;

    public static string GetDefaultUpdateUrl() => $"{BaseUpdateUrl}/{GetPlatform()}";

    /// <summary>
    /// Any OS other than Windows or macOS falls back to "linux", so the URL segment and feed name
    /// always have a value.
    /// </summary>
    public static string GetPlatform()
    {
        if (OperatingSystem.IsWindows())
        {
            return "win";
        }

        if (OperatingSystem.IsMacOS())
        {
            return "osx";
        }

        return "linux";
    }

    /// <summary>
    /// A build that is not installed reports its assembly version. An installed one reports the
    /// manager's version, or an empty string when none is known.
    /// </summary>
    public string GetCurrentVersion()
    {
        if (!IsInstalled)
        {
            return GetAssemblyVersion();
        }

        return _updateManager.CurrentVersion?.ToString() ?? string.Empty;
    }

    public static string GetAssemblyVersion()
    {
        var informationalVersion = typeof(AppUpdateService).Assembly
                                       .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                                       .InformationalVersion
                                   ?? string.Empty;
        // Strips build metadata after '+'. For example, "1.2.3+abc" becomes "1.2.3", which can
        // then be parsed for the comparison in CheckAndUpdateAsync.
        var split = informationalVersion.IndexOf('+', StringComparison.Ordinal);
        return split >= 0 ? informationalVersion[..split] : informationalVersion;
    }

    public async Task<SemanticVersion?> GetLatestVersionAsync(CancellationToken cancellationToken = default)
    {
        using var httpClient = _httpMessageHandler is null
            ? new HttpClient()
            : new HttpClient(_httpMessageHandler, false);

        // The platform-specific feed is tried first, and the generic feed is the fallback.
        var feedFileNames = new[]
        {
            $"releases.{GetPlatform()}.json",
            "releases.json"
        };

        foreach (var feedFileName in feedFileNames)
        {
            // Network errors and cancellation are not caught here; they propagate to
            // CheckAndUpdateAsync.
            using var response = await httpClient.GetAsync($"{UpdateUrl.TrimEnd('/')}/{feedFileName}", cancellationToken).ConfigureAwait(false);
            // A non-success status moves on to the next feed. If both feeds fail, the method
            // returns null, which callers report as no releases.
            if (!response.IsSuccessStatusCode)
            {
                continue;
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var feed = VelopackAssetFeed.FromJson(json);
            // Only full packages count, and the highest version wins. A feed with no full assets
            // yields null.
            return feed.Assets
                       .Where(asset => asset.Type == VelopackAssetType.Full)
                       .Select(asset => asset.Version)
                       .OrderByDescending(version => version)
                       .FirstOrDefault();
        }

        return null;
    }

    public async Task<UpdateReport> CheckAndUpdateAsync(
        bool restartAfterUpdate = false,
        CancellationToken cancellationToken = default)
    {
        var current = GetCurrentVersion();

        SemanticVersion? latest;
        try
        {
            latest = await GetLatestVersionAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException)
        {
            return new UpdateReport(UpdateReportKind.Error, $"Failed to check updates at {UpdateUrl}: {ex.Message}");
        }

        if (latest is null)
        {
            return new UpdateReport(UpdateReportKind.NoReleases,
                $"No releases are published at {UpdateUrl} yet. Current version: {current}.");
        }

        // A current version that does not parse, such as an empty string, is reported as up to
        // date, so no update is attempted.
        if (!SemanticVersion.TryParse(current, out var currentVersion)
            || currentVersion >= latest)
        {
            return new UpdateReport(UpdateReportKind.UpToDate, $"Catomania {current} is up to date.");
        }

        if (!IsInstalled)
        {
            return new UpdateReport(UpdateReportKind.NotInstalled,
                $"Version {latest} is available, but this build is not installed by Velopack and cannot update itself. Current version: {current}.");
        }

        try
        {
            // Cancellation is checked by hand here because CheckForUpdatesAsync is called without
            // a token.
            cancellationToken.ThrowIfCancellationRequested();
            var update = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null)
            {
                return new UpdateReport(UpdateReportKind.UpToDate, $"Catomania {current} is up to date.");
            }

            await _updateManager.DownloadUpdatesAsync(update, cancelToken: cancellationToken).ConfigureAwait(false);
            if (restartAfterUpdate)
            {
                _updateManager.ApplyUpdatesAndRestart(update);
            }
            else
            {
                _updateManager.ApplyUpdatesAndExit(update);
            }

            return new UpdateReport(UpdateReportKind.Updating, $"Updating Catomania to {update.TargetFullRelease.Version}.");
        }
        catch (Exception ex)
        {
            return new UpdateReport(UpdateReportKind.Error, $"Failed to apply update {latest}: {ex.Message}");
        }
    }
}
