/*
 * Tests the update check against fake feeds. FeedHandler answers in-process, turning a null feed
 * into a 404, and Feed builds the release JSON. The switch test instead runs Program.Main against
 * a real local listener and against a port with nothing on it. xUnit creates a new instance for
 * each test, so the constructor runs the Velopack setup every time.
 */
using System.Net;
using System.Net.Sockets;
using Catomania.Models;
using Catomania.Services;
using Velopack;

namespace Catomania.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// Never contacted: the handler answers requests for paths under /feed.
    /// </summary>
    private const string Url = "http://127.0.0.1/feed";

    public UpdateTests()
    {
        // As Program.Main does before any update check.
        VelopackApp.Build().Run();
    }

    /// <summary>
    /// Each row gives the platform feed, the shared feed and the expected kind. The last row's
    /// truncated JSON must give Error.
    /// </summary>
    public static TheoryData<string?, string?, UpdateReportKind> Feeds => new()
    {
        { null, null, UpdateReportKind.NoReleases },
        { null, Feed(("0.0.1", "Full"), ("99.0.0", "Delta")), UpdateReportKind.UpToDate },
        // The platform's own feed is read first, and wins over releases.json.
        { Feed(("99.0.0", "Full")), Feed(("0.0.1", "Full")), UpdateReportKind.NotInstalled },
        { null, "{ \"Assets\": [", UpdateReportKind.Error },
    };

    [Theory]
    [MemberData(nameof(Feeds))]
    public async Task The_check_reports_what_the_feeds_publish(string? platformFeed, string? sharedFeed, UpdateReportKind expected)
    {
        // Any path other than the two feed files gets null, and therefore a 404.
        var handler = new FeedHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/feed/releases.linux.json" => platformFeed,
            "/feed/releases.json" => sharedFeed,
            _ => null,
        });

        var report = await new AppUpdateService(Url, httpMessageHandler: handler).CheckAndUpdateAsync();

        Assert.Equal(expected, report.Kind);
    }

    [Fact]
    public async Task A_network_failure_is_reported_as_an_error()
    {
        // Every request throws, and the exception text must reach report.Message.
        var handler = new FeedHandler(_ => throw new HttpRequestException("no route"));

        var report = await new AppUpdateService(Url, httpMessageHandler: handler).CheckAndUpdateAsync();

        Assert.Equal(UpdateReportKind.Error, report.Kind);
        Assert.Contains("no route", report.Message);
    }

    [Fact]
    public void The_update_check_switch_exits_with_one_only_on_an_error()
    {
        // The listener answers everything with 404, and the first call exits 0. The second call
        // gets a new free port with nothing listening, so the connection fails and it exits 1.
        using var server = new HttpListener();
        var port = FreePort();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });

        Assert.Equal(0, Program.Main(["--update-check", "--update-url", $"http://127.0.0.1:{port}/"]));
        Assert.Equal(1, Program.Main(["--update-check", "--update-url", $"http://127.0.0.1:{FreePort()}/"]));
    }

    /// <summary>
    /// Feed(("1.0.0", "Full")) yields one asset with Version "1.0.0", Type "Full" and FileName
    /// "Catomania-1.0.0.nupkg". With $$ raw strings, single braces stay literal and {{ }}
    /// interpolates.
    /// </summary>
    private static string Feed(params (string Version, string Type)[] assets) =>
        $$"""{ "Assets": [{{string.Join(",", assets.Select(asset =>
            $$"""{ "PackageId": "Catomania", "Version": "{{asset.Version}}", "Type": "{{asset.Type}}", "FileName": "Catomania-{{asset.Version}}.nupkg", "SHA1": "", "Size": 1 }"""))}}] }""";

    /// <summary>
    /// Port 0 lets the OS choose. The listener is disposed on return, so the port is free but not
    /// reserved.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private sealed class FeedHandler(Func<HttpRequestMessage, string?> feed) : HttpMessageHandler
    {
        /// <summary>
        /// A non-null string becomes a 200 with that body; null gives an empty 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(feed(request) is { } json
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
