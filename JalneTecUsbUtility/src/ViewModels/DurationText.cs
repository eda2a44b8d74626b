namespace JalneTec.UsbUtility.ViewModels;

/// <summary>
/// The window's plain-text times — the device uptime and the age of the last received message.
/// </summary>
public static class DurationText
{
    /// <summary>The device uptime.</summary>
    public static string Uptime(TimeSpan uptime)
    {
        // Whole days and hours past one day, for example 1.5 days gives "1 d 12 h"; below a day,
        // hours and minutes; below an hour, minutes and seconds.
        if (uptime.TotalDays >= 1)
            return $"{(int)uptime.TotalDays} d {uptime.Hours} h";
        return uptime.TotalHours >= 1
            ? $"{(int)uptime.TotalHours} h {uptime.Minutes} min"
            : $"{uptime.Minutes} min {uptime.Seconds} s";
    }

    /// <summary>"Last message" age.</summary>
    public static string Ago(TimeSpan age)
        => age.TotalSeconds < 1 ? $"{age.TotalMilliseconds:0} ms"
            : age.TotalSeconds < 120 ? $"{age.TotalSeconds:0.0} s"
            : age.TotalSeconds < 7200 ? $"{age.TotalMinutes:0} min" : $"{age.TotalHours:0} h";
}
