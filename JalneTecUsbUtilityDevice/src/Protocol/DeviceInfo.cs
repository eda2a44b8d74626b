namespace JalneTec.UsbUtility.Device.Protocol;

/// <summary>
/// The protocol's DEVICE_INFO descriptor. Every decision keyed on it - what a port can do,
/// whether it can monitor, the name in the status bar - lives here rather than being repeated
/// at each use site, so they all agree.
/// </summary>
public sealed record DeviceInfo(
    byte ProtocolVersion,
    int PortCount,
    ushort FirmwareNumber,
    ushort DeviceId,
    MonitorCapabilities Capabilities,
    string FirmwareVersion,
    string Board,
    string Product,
    string SerialNumber,
    int HostCount = 1)
{
    /// <summary>Device id of the USB interface.</summary>
    public const ushort DeviceIdJalneTecUsb = 1;

    /// <summary>Device id of the Pico 2 interface.</summary>
    public const ushort DeviceIdJalneTecPico2 = 2;

    /// <summary>Whether the port can receive: port 0 always, port 1 only on a split device.</summary>
    public bool PortCanReceive(int port) => port == 0 || (port == 1 && IsSplit);

    /// <summary>Whether the device reports more than one host.</summary>
    public bool IsSplit => HostCount > 1;

    /// <summary>
    /// Whether the named port has an RDM network to discover on, and whether to show its RDM page.
    /// From protocol version 5 the device reports it per port in PORT_STATUS; earlier versions
    /// only have RDM on port 0. <paramref name="status"/> is null before the first PORT_STATUS
    /// arrives, in which case port 0 is assumed.
    /// </summary>
    public bool PortCanRdm(int port, PortStatus? status)
        => Capabilities.HasFlag(MonitorCapabilities.Rdm)
           && (ProtocolVersion >= 5 ? status?.Rdm ?? port == 0 : port == 0);

    /// <summary>The product name without its connection suffix, for page titles and the panel header.</summary>
    public string DisplayName
    {
        // Cuts at the first ' (' only, so 'Interface (USB)' becomes 'Interface'.
        get
        {
            var index = Product.IndexOf(" (", StringComparison.Ordinal);
            // When ' (' is at index 0, cutting would leave an empty name, so the full product
            // string is kept.
            return index <= 0 ? Product : Product[..index];
        }
    }
}
