using System.Reflection;
using Velopack;

namespace JalneTec.UsbUtility.Services;

/// <summary>What an update check found.</summary>
public enum UpdateOutcome
{
    UpToDate,
    Ready,
    NotInstalled,
    Failed,
}

/// <summary>The result of one update check: the outcome, the version found, and the error.</summary>
public sealed record UpdateCheck(UpdateOutcome Outcome, string? Version = null, string? Error = null);

/// <summary>The app's own updates.</summary>
public interface IUpdates
{
    /// <summary>The version running now.</summary>
    string CurrentVersion { get; }

    /// <summary>Looks for a newer version and downloads it.</summary>
    Task<UpdateCheck> CheckAndDownloadAsync();

    /// <summary>Applies the downloaded update and restarts the app.</summary>
    void ApplyAndRestart();
}

/// <summary>Updates through Velopack, from <see cref="Source"/> or the JALNETEC_UPDATE_SOURCE setting.</summary>
public sealed class UpdateService : IUpdates
{
    /// <summary>Where the published versions are.</summary>
    public const string Source = "https://updates.jalnetec.example/utility";

    private readonly UpdateManager manager =
        new(Environment.GetEnvironmentVariable("JALNETEC_UPDATE_SOURCE") is { Length: > 0 } source ? source : Source);

    private VelopackAsset? downloaded;

    /// <inheritdoc />
    public string CurrentVersion => manager.CurrentVersion?.ToString()
        ?? typeof(UpdateService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? "dev";

    /// <inheritdoc />
    public async Task<UpdateCheck> CheckAndDownloadAsync()
    {
        if (!manager.IsInstalled)
            return new UpdateCheck(UpdateOutcome.NotInstalled);
        try
        {
            UpdateInfo? update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null)
                return new UpdateCheck(UpdateOutcome.UpToDate);
            await manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
            downloaded = update.TargetFullRelease;
            return new UpdateCheck(UpdateOutcome.Ready, downloaded.Version.ToString());
        }
        catch (Exception ex)
        {
            return new UpdateCheck(UpdateOutcome.Failed, Error: ex.Message);
        }
    }

    /// <inheritdoc />
    public void ApplyAndRestart()
    {
        if (downloaded is null)
            return;
        // ApplyUpdatesAndRestart ends the process at once, without the window's Closed, so the log
        // records the end here.
        LogFile.Stop("Restarting to update to " + downloaded.Version);
        manager.ApplyUpdatesAndRestart(downloaded);
    }
}
