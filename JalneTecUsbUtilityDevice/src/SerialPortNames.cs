namespace JalneTec.UsbUtility.Device;

using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;

public interface ISerialPortNames {
    /// <summary>
    /// Returns the serial port name for the USB device with these ids and serial number.
    /// </summary>
    string Find(ushort vendorId, ushort productId, string serialNumber, int host);
}

/// <summary>
///   Looks up the serial port name the operating system gives one of a device's serial interfaces.
/// </summary>
/// <remarks>
///   Windows keeps the port name in the registry, Linux in sysfs, and on macOS the name is built from
///   the serial number.
/// </remarks>
#pragma warning disable CA1416 // Validate platform compatibility: Windows-only odds and ends, others get null
public sealed class SerialPortNames : ISerialPortNames
{
    /// <summary>The name without "/dev/" and without a "cu." or "tty." prefix: "usbmodem1101" for "/dev/cu.usbmodem1101".</summary>
    /// <remarks>Port names are compared by this, so that the same port is named alike wherever it comes from.</remarks>
    public static string ShortName(string name)
    {
        // For example, "/dev/tty.usbmodem1101" and "cu.usbmodem1101" both become "usbmodem1101".
        string bare = name.StartsWith("/dev/", StringComparison.Ordinal) ? name[5..] : name;
        foreach (string prefix in new[] { "cu.", "tty." })
        {
            // A name that is only the prefix, such as "tty.", is kept whole rather than reduced to
            // an empty string.
            if (bare.StartsWith(prefix, StringComparison.Ordinal) && bare.Length > prefix.Length)
            {
                return bare[prefix.Length..];
            }
        }

        return bare;
    }

    /// <summary>The interface numbers of the device's serial interfaces.</summary>
    public static IReadOnlyList<int> HostInterfaces { get; } = [0, 4];

    /// <summary>
    ///   The port name of <see cref="HostInterfaces"/><c>[host]</c>, or null when it cannot be found.
    /// </summary>
    public string? Find(ushort vendorId, ushort productId, string serialNumber, int host)
    {
        // An unknown host index or an empty serial number gives null without touching the system.
        if (host < 0 || host >= HostInterfaces.Count || string.IsNullOrEmpty(serialNumber))
        {
            return null;
        }

        int interfaceNumber = HostInterfaces[host];
        try
        {
            // On any other operating system the lookup falls through to null.
            if (OperatingSystem.IsWindows()) return FindOnWindows(vendorId, productId, serialNumber, interfaceNumber);
            if (OperatingSystem.IsMacOS()) return FindOnMac(serialNumber, interfaceNumber);
            if (OperatingSystem.IsLinux()) return FindOnLinux("/sys/bus/usb/devices", vendorId, productId, serialNumber, interfaceNumber);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Not being able to look the name up is not a reason to fail: there is simply no name.
        }

        return null;
    }

    /// <summary>
    ///   Reads the port name from the registry: the device's key gives the ParentIdPrefix its interfaces
    ///   are named with, and the interface's Device Parameters give the port name.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? FindOnWindows(ushort vendorId, ushort productId, string serialNumber, int interfaceNumber)
    {
        string device = $@"VID_{vendorId:X4}&PID_{productId:X4}";
        using var deviceKey = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Enum\USB\{device}\{serialNumber}");
        if (deviceKey?.GetValue("ParentIdPrefix") is not string prefix)
        {
            return null;
        }

        // An interface key is named after the device key plus "&MI_" and the interface number in
        // two hex digits. Its instance is the ParentIdPrefix plus the interface number in four hex
        // digits. For interface 4 that is "&MI_04" and "prefix&0004".
        string key = $@"SYSTEM\CurrentControlSet\Enum\USB\{device}&MI_{interfaceNumber:X2}\{prefix}&{interfaceNumber:X4}\Device Parameters";
        using var parameters = Registry.LocalMachine.OpenSubKey(key);
        return parameters?.GetValue("PortName") as string;
    }

    /// <summary>
    ///   The usbmodem port named after the serial number and the interface, if it exists.
    /// </summary>
    private static string? FindOnMac(string serialNumber, int interfaceNumber)
    {
        // The suffix is the interface number plus one. For serial "AB" on interface 4 the path is
        // "/dev/cu.usbmodemAB5".
        string path = $"/dev/cu.usbmodem{serialNumber}{interfaceNumber + 1}";
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    ///   The tty name the kernel gives the interface, read from <paramref name="sysfsDevices"/>.
    /// </summary>
    /// <remarks>
    ///   The device's directory is the one whose idVendor, idProduct and serial are the device's.
    /// </remarks>
    public static string? FindOnLinux(string sysfsDevices, ushort vendorId, ushort productId, string serialNumber, int interfaceNumber)
    {
        if (!Directory.Exists(sysfsDevices))
        {
            return null;
        }

        foreach (string directory in Directory.EnumerateDirectories(sysfsDevices))
        {
            // sysfs writes the ids as four lowercase hex digits, so they are compared that way. A
            // directory with a missing file never matches.
            if (Read(directory, "idVendor") != vendorId.ToString("x4", CultureInfo.InvariantCulture)
                || Read(directory, "idProduct") != productId.ToString("x4", CultureInfo.InvariantCulture)
                || Read(directory, "serial") != serialNumber)
            {
                continue;
            }

            // The interface directory is the device directory with ":1.N" appended, where 1 is the
            // configuration. For example, "1-2" becomes "1-2:1.4".
            string tty = Path.Combine($"{directory}:1.{interfaceNumber}", "tty");
            if (!Directory.Exists(tty))
            {
                continue;
            }

            // The name of the first entry under tty is the device node.
            string? name = Directory.EnumerateDirectories(tty).FirstOrDefault();
            if (name != null)
            {
                return "/dev/" + Path.GetFileName(name);
            }
        }

        return null;
    }

    private static string? Read(string directory, string file)
    {
        string path = Path.Combine(directory, file);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }
}
#pragma warning restore CA1416
