using Haukcode.Rdm;
using Haukcode.Rdm.Packets.Product;

namespace JalneTec.UsbUtility.Device.Rdm;

public sealed partial class RdmFixtureClient
{
    /// <summary>
    /// Reads DEVICE_INFO. Not wrapped like TryGetAsync: a NACK, a timeout or an invalid reply
    /// reaches the caller.
    /// </summary>
    private Task<DeviceInfo.GetReply> GetDeviceInfoAsync(UId id, CancellationToken cancellationToken)
        => controller.GetAsync<DeviceInfo.GetReply>(new DeviceInfo.Get(), id, cancellationToken);
}
