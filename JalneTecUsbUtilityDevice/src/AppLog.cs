using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace JalneTec.UsbUtility.Device;

/// <summary>
/// The single doorway to logging for this codebase.
///
/// Hardware libraries ship without a configured sink. Routing every logger
/// through <see cref="Factory"/> gives every host one override point.
/// </summary>
public static class AppLog
{
    /// <summary>
    /// Replace with the host's factory at startup. Defaults to
    /// <see cref="NullLoggerFactory"/> so an unconfigured application is quiet
    /// rather than broken.
    /// </summary>
    public static ILoggerFactory Factory { get; set; } = NullLoggerFactory.Instance;

    /// <summary>
    /// A logger typed after <typeparamref name="T"/> - use that type's own name.
    /// </summary>
    public static ILogger For<T>() => Factory.CreateLogger<T>();

    /// <summary>
    /// A logger under an explicit category.
    /// </summary>
    public static ILogger For(string category) => Factory.CreateLogger(category);
}
