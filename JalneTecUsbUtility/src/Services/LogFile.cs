using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;
using JalneTec.UsbUtility.Device;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;

namespace JalneTec.UsbUtility.Services;

/// <summary>
/// The app-process log: one rolling file in the log folder ("Open log folder" shows it). It opens
/// at startup and closes on exit, recording the start (the version, the machine) and any unhandled
/// exception in between; the app's <c>ILogger</c>s are routed here through
/// <see cref="AppLog.Factory"/>.
/// </summary>
/// <remarks>File only, no console: the window app has no attached console.</remarks>
public static class LogFile
{
    /// <summary>The log folder, in the temp folder.</summary>
    public static string Folder { get; } =
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "QuariZo");

    private static Serilog.Core.Logger? logger;

    /// <summary>Opens the file, routes the logs to it, and records the start.</summary>
    public static void Start()
    {
        try
        {
            System.IO.Directory.CreateDirectory(Folder);
            // shared: true lets another instance of the app write to the same file; with
            // rollOnFileSizeLimit a day's file rolls at 5 MiB (5,242,880 bytes), and only the
            // newest 7 files are kept.
            logger = new Serilog.LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(System.IO.Path.Combine(Folder, "utility-.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} [{SourceContext}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 5_242_880,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 7)
                .Enrich.FromLogContext()
                .CreateLogger();
            // Set only once the logger exists; on failure AppLog.Factory is left unchanged and the
            // handlers below are never hooked.
            AppLog.Factory = new SerilogLoggerFactory(logger);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Running without a log file is better than stopping over diagnostics.
            return;
        }
        // Hooked only after logging works, so the handlers always have a file to write to.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AppLog.For("App").LogCritical(args.ExceptionObject as Exception, "Unhandled exception; the app ends: {Error}", args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) =>
            AppLog.For("App").LogError(args.Exception, "Unobserved task exception");
        string version = new UpdateService().CurrentVersion;
        AppLog.For("App").LogInformation(
            "DMX Core USB Interface Utility {Version} starting on {Os} ({Arch}), .NET {Runtime}, process {Pid}",
            version, RuntimeInformation.OSDescription, RuntimeInformation.OSArchitecture,
            Environment.Version, Environment.ProcessId);
    }

    /// <summary>Records the end and closes the file — the last logs of the app.</summary>
    public static void Stop(string reason = "Exiting")
    {
        AppLog.For("App").LogInformation("{Reason}", reason);
        // Swapped out before disposing, so a log written during or after disposal goes nowhere
        // rather than to a disposed logger.
        AppLog.Factory = NullLoggerFactory.Instance;
        logger?.Dispose();
        logger = null;
    }

    /// <summary>"Open log folder": the folder in the file manager.</summary>
    public static void OpenFolder()
    {
        try
        {
            // Created first because the opener may fail on a missing folder, as when Start could
            // not create it.
            System.IO.Directory.CreateDirectory(Folder);
            // The folder is passed as one argument with no shell, so spaces in the temp path need
            // no quoting; Windows falls through to explorer.exe.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                OperatingSystem.IsMacOS() ? "open" :
                OperatingSystem.IsLinux() ? "xdg-open" : "explorer.exe")
            {
                ArgumentList = { Folder },
                UseShellExecute = false,
            })?.Dispose();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            AppLog.For("App").LogWarning(exception, "Could not open the log folder {Folder}", Folder);
        }
    }
}
