/*
 * Tests UpdateService and LogFile together with the main view model. Each test runs
 * VelopackApp.Build().Run() before making the service. A copy with no locator reports that the
 * installer did not set it up. A test locator marks the copy as installed at 1.0.0, and it then
 * finds a newer package in a local feed folder named by an environment variable. The log test
 * reads the newest log file and checks only the lines after this process's last start line.
 */
using System.Security.Cryptography;
using System.Text.Json;
using JalneTec.UsbUtility.Services;
using LibUsbDotNet.Simulation;
using Velopack;
using Velopack.Locators;

namespace JalneTec.UsbUtility.Tests;

/// <summary>App updates and the log file, as the start joins them to the main window.</summary>
[Collection("Simulated bus")]
public sealed class UpdatesAndLogTests : IDisposable
{
    private readonly MainWindowTests window = new();
    private readonly string folder = Directory.CreateTempSubdirectory("jalnetec-updates-").FullName;

    public void Dispose()
    {
        window.Dispose();
        // Clears the update source so later tests don't see this test's feed.
        Environment.SetEnvironmentVariable("JALNETEC_UPDATE_SOURCE", null);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task ACopyTheInstallerDidNotSetUpSaysSo()
    {
        VelopackApp.Build().Run();
        var main = window.Start(updates: new UpdateService());
        await main.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.StartsWith("This copy was not set up by the installer", main.UpdateStatusText);
        Assert.False(main.HasUpdate);
    }

    [Fact]
    public async Task AnInstalledCopyDownloadsANewerVersionAndOffersTheRestart()
    {
        // A feed folder with version 1.0.1, and this copy installed as 1.0.0.
        string feed = Directory.CreateDirectory(Path.Combine(folder, "feed")).FullName;
        // The feed entry's hashes and size are computed from these bytes, so the download matches
        // its entry.
        byte[] package = "the next version"u8.ToArray();
        File.WriteAllBytes(Path.Combine(feed, "JalneTecUsbUtility-1.0.1-full.nupkg"), package);
        // The feed index for Linux, listing one full package of version 1.0.1.
        File.WriteAllText(Path.Combine(feed, "releases.linux.json"), JsonSerializer.Serialize(new
        {
            Assets = new[]
            {
                new
                {
                    PackageId = "JalneTecUsbUtility", Version = "1.0.1", Type = "Full", FileName = "JalneTecUsbUtility-1.0.1-full.nupkg",
                    SHA1 = Convert.ToHexString(SHA1.HashData(package)), SHA256 = Convert.ToHexString(SHA256.HashData(package)),
                    Size = package.Length,
                },
            },
        }));
        Environment.SetEnvironmentVariable("JALNETEC_UPDATE_SOURCE", feed);
        // The locator reports this copy as 1.0.0, with its packages folder under the temporary
        // folder; the download is expected to land there.
        VelopackApp.Build().SetLocator(new TestVelopackLocator("JalneTecUsbUtility", "1.0.0", Path.Combine(folder, "packages"), null)).Run();
        var main = window.Start(updates: new UpdateService());
        Assert.Equal("Version 1.0.0", main.VersionText);
        // Starting the window checks for updates without a command; UpdateText changes once 1.0.1
        // is downloaded.
        MainWindowTests.Until(() => main.UpdateText, text => text == "Restart to update to 1.0.1");
        await main.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("Version 1.0.1 is downloaded. Restart to update to it.", main.UpdateStatusText);
        Assert.True(File.Exists(Path.Combine(folder, "packages", "JalneTecUsbUtility-1.0.1-full.nupkg")));
    }

    [Fact]
    public void TheLogFileRecordsTheStartAndTheInterfacesComingAndGoing()
    {
        VelopackApp.Build().Run();
        LogFile.Start();
        var main = window.Start(noAccess: 2, interfaces: 2);
        // The second interface refuses to open; the scan reports that before the first one's arrival.
        MainWindowTests.Until(() => main.Devices.Count, n => n == 1);
        // Unplugging slot 1 removes the only listed device, which logs its removal.
        SimulatedBus.Unplug(1);
        MainWindowTests.Until(() => main.Devices.Count, n => n == 0);
        // The log is stopped before reading; the last non-empty line is expected to end with
        // 'Exiting'.
        main.Dispose();
        LogFile.Stop();

        // Log names sort as text, so the greatest name is taken as the newest file.
        string log = Directory.GetFiles(LogFile.Folder, "utility-*.log").Max()!;
        // Opened with ReadWrite sharing so the read works even while the log file is still held
        // open for writing.
        using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var lines = reader.ReadToEnd().Split('\n');
        // Slices from the last line naming this process id, so earlier runs written to the same
        // file are ignored.
        var ours = lines[Array.FindLastIndex(lines, l => l.Contains($"process {Environment.ProcessId}"))..];
        Assert.Contains(ours, l => l.Contains("Device arrived"));
        Assert.Contains(ours, l => l.Contains("Could not open device 1209:7A10"));
        Assert.Contains(ours, l => l.Contains("Device removed"));
        Assert.EndsWith("Exiting", ours.Last(l => l.Length > 0).TrimEnd());
    }
}
