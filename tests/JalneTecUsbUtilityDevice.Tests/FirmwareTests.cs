/*
 * Tests the firmware catalog against a real local HTTP server, then version comparison and
 * release-notes conversion. The catalog test finds a free port by briefly opening a TcpListener on
 * port 0, serves the release folder with HttpListener, and points the catalog at it through an
 * environment variable that finally restores. ServeAsync answers each request from the folder
 * until the listener closes. A helper walks up from the build output to find that folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using JalneTec.UsbUtility.Device.Firmware;

namespace JalneTec.UsbUtility.Device.Tests;

public class FirmwareTests {
    [Fact]
    public async Task CatalogListsTheReleaseServersReleasesAndDownloadsTheirUf2() {
        string folder = StandInFolder();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 lets the system choose a free port; the probe stops so HttpListener can bind that
        // port.
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = ServeAsync(server, folder);
        // Saved so finally can restore the variable for the rest of the process.
        string? before = Environment.GetEnvironmentVariable("JALNETEC_FIRMWARE_RELEASES");
        Environment.SetEnvironmentVariable("JALNETEC_FIRMWARE_RELEASES", $"http://127.0.0.1:{port}/releases.json");
        try {
            using var client = FirmwareCatalog.CreateClient("JalneTecTests");
            var catalog = new FirmwareCatalog(client);

            var releases = await catalog.GetReleasesAsync();
            // The draft is left out, and the list is newest version first.
            Assert.Equal(["v1.5.0-beta.1", "v1.4.0", "v1.3.0"], releases.Select(r => r.Tag));
            Assert.Equal([true, false, false], releases.Select(r => r.Prerelease));
            Assert.All(releases, r => Assert.NotNull(r.Published));
            Assert.All(releases, r => Assert.NotNull(r.AssetFor("pico")));
            // An empty board name matches no asset.
            Assert.Null(releases[1].AssetFor(""));
            FirmwareAsset asset = releases[1].AssetFor("pico2")!;
            Assert.Equal("jalnetec-usb-1.4.0-pico2.uf2", asset.Name);

            byte[] uf2 = await catalog.DownloadAsync(asset);
            Assert.True(Uf2.IsUf2(uf2));
            // A UF2 block has a 32-byte header, so offset 32 is where the first block's data, here
            // the version text, begins.
            Assert.StartsWith("JALNETEC-FW version=1.4.0 board=pico2\n", Encoding.ASCII.GetString(uf2, 32, 64));

            server.Close();
            // Once the server is closed, a new catalog on the same client gets a failed
            // connection, which surfaces as HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => new FirmwareCatalog(client).GetReleasesAsync());
        }
        finally {
            Environment.SetEnvironmentVariable("JALNETEC_FIRMWARE_RELEASES", before);
            server.Close();
        }
    }

    [Fact]
    public void VersionsAreComparedAndDevelopmentBuildsTold() {
        // Plain and pre-release versions count as releases. Dev suffixes, build metadata, git
        // describe output, dirty builds, two-part versions and non-versions count as development.
        foreach (string release in new[] { "1.4.0", "v1.4.0", "1.5.0-beta.1", "1.5.0-rc2" })
            Assert.False(FirmwareVersion.IsDevelopment(release), release);
        foreach (string build in new[] { "1.4.0-dev", "1.4.0+3f2a9c1", "v1.4.0-3-gabc1234", "1.4.0-dirty", "1.4", "unknown", "" })
            Assert.True(FirmwareVersion.IsDevelopment(build), build);

        // (candidate, installed, newer)
        foreach (var (candidate, installed, newer) in new[] {
            ("v1.4.0", "1.3.0", true), ("v1.4.0", "1.4.0", false), ("1.3.0", "v1.4.0", false),
            ("1.10.0", "1.9.0", true), ("2.0.0", "1.99.99", true), ("1.4.1", "1.4.0", true),
            ("1.5.0", "1.5.0-beta.1", true), ("1.5.0-beta.1", "1.5.0", false), ("1.5.0-beta.1", "1.4.0", true),
            ("1.5.0-beta.10", "1.5.0-beta.2", true), ("1.5.0-rc.1", "1.5.0-beta.2", true),
            ("1.5.0-beta", "1.5.0-beta.1", false), ("1.4.0", "unknown", false) })
            Assert.True(newer == FirmwareVersion.IsNewer(FirmwareVersion.Parse(candidate), installed), $"{candidate} vs {installed}");
        // A candidate that is not a version is not newer.
        Assert.False(FirmwareVersion.IsNewer(FirmwareVersion.Parse("release-candidate"), "1.0.0"));
    }

    [Fact]
    public void ReleaseNotesBecomePlainText() {
        // The conversion strips heading marks, emphasis, links and images down to their text, and
        // removes code backticks. It turns -, * and + bullets into • and keeps their indent,
        // collapses runs of blank lines to one and trims both ends. Underscores and asterisks
        // inside words, and numbered items, are left as they are.
        const string markdown = "\r\n# JalneTec USB 1.4.0 #\r\n\r\n## What's new\n\n" +
            "- **Split mode**: two universes, see [the manual](https://jalnetec.example/manual)\n" +
            "* __Faster__ *RDM* _discovery_ ![chart](chart.png)\n" +
            "  + nested with `GET_STATUS` and ``a`b``\n\n\n\n" +
            "A board_id stays, and 2*3*4 too.\n1. Numbered items stay\n\n";
        Assert.Equal("JalneTec USB 1.4.0\n\nWhat's new\n\n" +
            "• Split mode: two universes, see the manual\n" +
            "• Faster RDM discovery chart\n" +
            "  • nested with GET_STATUS and a`b\n\n" +
            "A board_id stays, and 2*3*4 too.\n1. Numbered items stay", ReleaseNotes.ToPlainText(markdown));
    }

    private static async Task ServeAsync(HttpListener server, string folder) {
        try {
            while (true) {
                HttpListenerContext context = await server.GetContextAsync();
                // Only the URL path is used, so the host does not matter; TrimStart keeps
                // Path.Combine from treating the path as rooted.
                string path = Path.Combine(folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(path)) await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
                else context.Response.StatusCode = 404;
                // Closing the response sends it, with 404 and no body when the file is missing.
                context.Response.Close();
            }
        }
        catch (Exception) when (!server.IsListening) {
        }
    }

    private static string StandInFolder() {
        // Walks from the output folder up to the filesystem root, and the first ancestor holding
        // the folder wins.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent) {
            string folder = Path.Combine(dir.FullName, "stubs", "firmware-releases");
            if (Directory.Exists(folder)) return folder;
        }
        throw new DirectoryNotFoundException("stubs/firmware-releases");
    }
}
