/*
 * Exercises AppUpdateService against a local feed. A class fixture serves the repository's
 * update-feed folder with a Python static file server. Each test points the update setting at that
 * server through an environment variable, which Dispose clears. The tests check the Available,
 * UpToDate and Failed results and which download addresses are accepted.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using AlleVex.Core;

namespace AlleVex.Tests;

/// <summary>
/// Serves stubs/update-feed on 127.0.0.1 with Python's http.server, as the README says, and points ALLEVEX_UPDATE_URL
/// at it. The stand-in is plain http: AppUpdateService accepts http only from the loopback address, and the setting
/// changes the manifest address only, never which downloads IsTrustedDownload accepts.
/// </summary>
public sealed class UpdateFeedServer : IDisposable
{
    private readonly Process _server;

    public UpdateFeedServer()
    {
        // Walks up from the test binaries until a folder holds AlleVex.sln.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "AlleVex.sln"))) root = Path.GetDirectoryName(root)!;
        // Port 0 lets the OS choose a free port. -u keeps Python's stdout unbuffered, so the
        // banner line can be read as soon as the server starts.
        _server = Process.Start(new ProcessStartInfo("python3", ["-u", "-m", "http.server", "0", "--bind", "127.0.0.1", "--directory", Path.Combine(root, "stubs", "update-feed")])
        {
            RedirectStandardOutput = true
        })!;
        // "Serving HTTP on 127.0.0.1 port 41234 (http://127.0.0.1:41234/) ..."
        var port = _server.StandardOutput.ReadLine()!.Split(' ')[5];
        // The sixth space-separated word of the banner is the port, for example 41234 in the
        // sample above.
        Address = $"http://127.0.0.1:{port}/latest.json";
    }

    public string Address { get; }

    public void Dispose()
    {
        // Ends the server so its port is released once the class's tests have run.
        _server.Kill();
        _server.Dispose();
    }
}

public class AppUpdateServiceTests : IClassFixture<UpdateFeedServer>, IDisposable
{
    private const string Setting = "ALLEVEX_UPDATE_URL";

    /// <summary>
    /// xUnit builds a new instance per test, so every test starts with the setting on the fixture's
    /// feed; Dispose removes it afterwards.
    /// </summary>
    public AppUpdateServiceTests(UpdateFeedServer feed) => Environment.SetEnvironmentVariable(Setting, feed.Address);

    public void Dispose() => Environment.SetEnvironmentVariable(Setting, null);

    [Fact]
    public async Task A_newer_manifest_version_is_offered_with_its_download_address()
    {
        // 1.1.4 is below the feed's 1.2.0, so an update is offered.
        var result = await new AppUpdateService().CheckAsync(new Version(1, 1, 4));

        Assert.Equal("Available", result.Status);
        Assert.Contains("1.2.0", result.Detail);
        Assert.Equal(new Uri("https://shop.garreto.example/allevex/AlleVex-1.2.0-Setup.exe"), result.Release?.DownloadUri);
    }

    /// <summary>
    /// One case compares a four-part installed version with the manifest's three-part one; the
    /// other is newer than the feed.
    /// </summary>
    [Theory]
    [InlineData("1.2.0.0")]
    [InlineData("1.3.0")]
    public async Task The_same_or_an_older_manifest_version_is_up_to_date(string installed)
    {
        var result = await new AppUpdateService().CheckAsync(Version.Parse(installed));

        Assert.Equal("UpToDate", result.Status);
        Assert.Null(result.Release);
    }

    [Theory]
    [InlineData("http://127.0.0.1:{0}/latest.json")]
    [InlineData("http://shop.garreto.example/allevex/latest.json")]
    public async Task An_unreachable_or_plain_http_address_gives_a_failure_status(string address)
    {
        // Binding port 0 and stopping again yields a port with no listener, so the first address
        // is refused. The second address has no {0}, so it stays plain http to a non-loopback
        // host.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable(Setting, string.Format(address, closedPort));

        var result = await new AppUpdateService().CheckAsync(new Version(1, 1, 4));

        Assert.Equal("Failed", result.Status);
        Assert.StartsWith("Could not check for updates", result.Detail);
        Assert.Null(result.Release);
    }

    [Theory]
    [InlineData("https://shop.garreto.example/allevex/AlleVex-1.2.0-Setup.exe", true)]
    [InlineData("http://shop.garreto.example/allevex/AlleVex-1.2.0-Setup.exe", false)]
    [InlineData("https://shop.garreto.example.attacker.test/AlleVex-Setup.exe", false)]
    [InlineData("https://127.0.0.1/AlleVex-Setup.exe", false)]
    public void Downloads_are_trusted_only_over_https_from_the_maker_hosts(string address, bool trusted)
    {
        // The third case shows the host must match exactly, not merely start with the maker's
        // name. The fourth shows that loopback, allowed for the manifest over http, is not a
        // download host even over https.
        Assert.Equal(trusted, AppUpdateService.IsTrustedDownload(new Uri(address)));
    }
}
