using System.Net.Http.Json;
using System.Text.Json;

namespace AlleVex.Core;

/// <summary>
/// Checks the maker's release manifest for a newer AlleVex. It only reads the manifest: the download starts when the
/// user clicks, and only from a trusted address.
/// </summary>
public sealed class AppUpdateService
{
    private const string UpdateUrlVariable = "ALLEVEX_UPDATE_URL";
    private const string DefaultUpdateUrl = "https://shop.garreto.example/allevex/latest.json";
    private static readonly string[] TrustedHosts = ["shop.garreto.example", "updates.example"];
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public async Task<AppUpdateCheckResult> CheckAsync(Version currentVersion)
    {
        try
        {
            var setting = Environment.GetEnvironmentVariable(UpdateUrlVariable);
            var address = new Uri(string.IsNullOrWhiteSpace(setting) ? DefaultUpdateUrl : setting);
            // The manifest comes over HTTPS. Plain http is accepted only from this machine (the stand-in on 127.0.0.1),
            // where no network sits between the app and the server. Downloads are still held to IsTrustedDownload.
            if (address.Scheme != Uri.UriSchemeHttps && !(address.Scheme == Uri.UriSchemeHttp && address.IsLoopback))
            {
                return Failed("the update address does not use HTTPS");
            }

            var release = await Client.GetFromJsonAsync<AppRelease>(address, JsonOptions)
                ?? throw new JsonException("The update manifest is empty.");
            return IsNewer(release.Version, currentVersion)
                ? new AppUpdateCheckResult
                {
                    Status = "Available",
                    Detail = $"AlleVex {release.Version} is available. {release.Notes}".Trim(),
                    Release = release
                }
                : new AppUpdateCheckResult { Status = "UpToDate", Detail = "You have the latest version of AlleVex." };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException or NotSupportedException)
        {
            return Failed(ex is JsonException ? "the release manifest is not valid" : ex.Message);
        }
    }

    public static bool IsTrustedDownload(Uri uri)
    {
        return uri.IsAbsoluteUri
            && uri.Scheme == Uri.UriSchemeHttps
            && TrustedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
    }

    // Components a version leaves out count as 0, so a manifest "1.1.4" equals the assembly version 1.1.4.0.
    private static bool IsNewer(Version candidate, Version current) => Normalize(candidate) > Normalize(current);

    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    private static AppUpdateCheckResult Failed(string reason) => new()
    {
        Status = "Failed",
        Detail = $"Could not check for updates ({reason}). You can try again later."
    };
}

public sealed class AppUpdateCheckResult
{
    public string Status { get; init; } = "";
    public string Detail { get; init; } = "";
    public AppRelease? Release { get; init; }
}

/// <summary>The release manifest: { "Version": "1.2.0", "DownloadUri": "https://...", "Notes": "..." }.</summary>
public sealed class AppRelease
{
    public required Version Version { get; init; }
    public required Uri DownloadUri { get; init; }
    public string Notes { get; init; } = "";
}
