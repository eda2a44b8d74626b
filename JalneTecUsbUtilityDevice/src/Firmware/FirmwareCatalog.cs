using System.Net.Http.Json;
using System.Text.Json;

namespace JalneTec.UsbUtility.Device.Firmware;

/// <summary>
/// The vendor's published firmware: a release list in the shape of a code host's releases API
/// (tag_name, body, prerelease, draft, published_at, assets with browser_download_url), read over
/// HTTP. JALNETEC_FIRMWARE_RELEASES overrides the list's address; asset addresses are taken
/// relative to it. Failures throw HttpRequestException, TaskCanceledException or JsonException.
/// </summary>
public sealed class FirmwareCatalog {
    private const string DefaultReleasesUrl = "https://firmware.jalnetec.example/releases.json";
    private const string ReleasesUrlVariable = "JALNETEC_FIRMWARE_RELEASES";

    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly HttpClient client;
    private readonly Uri releasesUrl;

    public FirmwareCatalog(HttpClient client) {
        this.client = client;
        string? url = Environment.GetEnvironmentVariable(ReleasesUrlVariable);
        releasesUrl = new Uri(string.IsNullOrWhiteSpace(url) ? DefaultReleasesUrl : url);
    }

    /// <summary>A client for the catalog: the product name as its user agent, and a time limit.</summary>
    public static HttpClient CreateClient(string product) {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(product);
        return client;
    }

    /// <summary>The published releases, drafts left out, newest version first.</summary>
    public async Task<IReadOnlyList<FirmwareRelease>> GetReleasesAsync(CancellationToken cancellationToken = default) {
        List<ReleaseJson> list = await client.GetFromJsonAsync<List<ReleaseJson>>(releasesUrl, Json, cancellationToken)
            .ConfigureAwait(false) ?? throw new JsonException("the release list is null");
        return list.Where(r => !r.Draft)
            .Select(r => new FirmwareRelease(r.TagName ?? "", FirmwareVersion.Parse(r.TagName), r.PublishedAt,
                r.Body ?? "", r.Prerelease,
                (r.Assets ?? []).Select(a => new FirmwareAsset(a.Name ?? "", new Uri(releasesUrl, a.BrowserDownloadUrl ?? "")))
                    .ToList()))
            // Tags that are not versions sort last; equal versions by their publish date.
            .OrderByDescending(r => r.Version).ThenByDescending(r => r.Published)
            .ToList();
    }

    /// <summary>The asset's file.</summary>
    public Task<byte[]> DownloadAsync(FirmwareAsset asset, CancellationToken cancellationToken = default)
        => client.GetByteArrayAsync(asset.Url, cancellationToken);

    /// <summary>The board whose boot loader shows a drive with this Board-ID, or null.</summary>
    public static string? BoardForBootDrive(string bootDriveBoardId) => bootDriveBoardId switch {
        "RP2350" => "pico2",
        "RPI-RP2" => "pico",
        _ => null,
    };

    /// <summary>The board's name for people: "Pico 2" for "pico2".</summary>
    public static string BoardName(string board) => board switch {
        "pico2" => "Pico 2",
        "pico" => "Pico",
        _ => board,
    };

    private sealed record ReleaseJson(string? TagName, string? Body, bool Prerelease, bool Draft,
        DateTimeOffset? PublishedAt, List<AssetJson>? Assets);

    private sealed record AssetJson(string? Name, string? BrowserDownloadUrl);
}
