namespace JalneTec.UsbUtility.Device.Rdm;

using JalneTec.UsbUtility.Device.Protocol;
using Haukcode.Rdm;

/// <summary>
///   An RDM transport that goes through the device's monitor interface.
/// </summary>
public sealed class MonitorRdmTransport(MonitorDevice device, int port = 0) : IRdmTransport
{
    /// <summary>The ESTA manufacturer id used for the controller's UID.</summary>
    public const ushort JalneTecEstaId = 1860;

    /// <summary>
    ///   A controller over a device that has RDM on the monitor interface.
    /// </summary>
    public static RdmController CreateController(MonitorDevice device, int port = 0)
    {
        // Without the Rdm capability, requests on the monitor interface would not be understood.
        if (!device.Info.Capabilities.HasFlag(Protocol.MonitorCapabilities.Rdm))
        {
            throw new NotSupportedException("this firmware has no RDM through the monitor interface (it needs monitor protocol 3)");
        }

        return new RdmController(new MonitorRdmTransport(device, port), ControllerId(device.Info.SerialNumber));
    }

    /// <summary>The controller's own UID: the ESTA id, then the device's serial number read as hex.</summary>
    public static UId ControllerId(string serialNumber) => new(
        JalneTecEstaId,
        uint.TryParse(serialNumber, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out uint serial) ? serial : 0);

    private const int MaxDiscoveryReply = 128;

    /// <inheritdoc/>
    public async Task<RdmTransportResult> SendAsync(ReadOnlyMemory<byte> packet, bool discoveryUniqueBranch, CancellationToken cancellationToken)
    {
        RdmResult result;
        try
        {
            // The packet is copied, because TransactRdmAsync takes an array.
            result = await device.TransactRdmAsync(packet.ToArray(), discoveryUniqueBranch, port, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (MonitorRequestRefusedException)
        {
            return RdmTransportResult.NotSent("the device refused it: RDM is off in its settings, or the packet is not valid RDM");
        }

        return result.Outcome switch
        {
            RdmOutcome.Reply => RdmTransportResult.Reply(result.Data),
            RdmOutcome.NoReply => RdmTransportResult.NoReply,
            RdmOutcome.Sent => RdmTransportResult.Sent,

            // More than discovery replies can fill is noise on the line rather than an answer.
            RdmOutcome.Heard when result.Data.Length > MaxDiscoveryReply => RdmTransportResult.NotSent(
                "the port heard noise instead of discovery replies. Is anything connected, and is the line terminated?"),
            RdmOutcome.Heard when result.Data.Length > 0 => RdmTransportResult.Heard(result.Data),
            RdmOutcome.Heard => RdmTransportResult.NoReply,
            RdmOutcome.NotSent => RdmTransportResult.NotSent("the port could not send it"),
            _ => RdmTransportResult.NotSent($"unknown outcome {(byte)result.Outcome} from the device"),
        };
    }
}
