/*
 * Finds USB devices that expose the monitor interface and opens transports on them through libusb.
 * Enumerate walks the shared UsbContext's device list and skips devices the optional filter
 * rejects. Each match becomes a Candidate that keeps a key made from bus, address, vendor and
 * product IDs. Candidate.Open looks that key up in a fresh list, then clones, opens and claims the
 * device. It gives the transport a callback that runs Find with the same key. Every list walk
 * holds the gate lock, so no two of them overlap.
 */
using System.Threading;
using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using JalneTec.UsbUtility.Device.Protocol;
using JalneTec.UsbUtility.Device.Transport;

namespace JalneTec.UsbUtility.Device.LibUsb;

/// <summary>The portable monitor backend, on libusb.</summary>
public sealed class LibUsbBackend : IMonitorBackend
{
    /// <summary>
    /// Owned by this backend and released only by Dispose.
    /// </summary>
    readonly UsbContext context = new();
    readonly Lock gate = new();
    readonly Func<ushort, ushort, bool>? usbIdFilter;

    /// <summary>Creates the backend.</summary>
    /// <param name="usbIdFilter">A vendor / product filter; devices it rejects are skipped.</param>
    public LibUsbBackend(Func<ushort, ushort, bool>? usbIdFilter = null)
    {
        this.usbIdFilter = usbIdFilter;
        // This sets a static property, so the timeout applies to every UsbDevice in the process,
        // not only this backend's.
        UsbDevice.ControlTransferTimeout = 1000;
    }

    /// <summary>Finds the connected devices that carry a monitor interface.</summary>
    public IReadOnlyList<IMonitorCandidate> Enumerate()
    {
        using var _ = gate.EnterScope();
        var candidates = new List<IMonitorCandidate>();
        using var list = context.List();
        foreach (var handle in list)
        {
            if (handle is not UsbDevice device)
            {
                continue;
            }

            // The filter is called with the vendor ID first and the product ID second; with no
            // filter, every device passes.
            if (usbIdFilter is not null && !usbIdFilter(device.VendorId, device.ProductId))
            {
                continue;
            }

            // Devices with no matching interface, or with descriptors that throw, are left out.
            if (MonitorInterface(device) is { } itf)
            {
                candidates.Add(new Candidate(this, KeyOf(device), device.VendorId, device.ProductId, itf));
            }
        }

        return candidates;
    }

    /// <summary>Releases the USB context.</summary>
    public void Dispose() => context.Dispose();

    /// <summary>The number of the monitor interface, the first one found.</summary>
    static int? MonitorInterface(UsbDevice device)
    {
        try
        {
            foreach (var config in device.Configs)
            {
                foreach (var iface in config.Interfaces)
                {
                    // Class, subclass and protocol must all match; the first match across all
                    // configurations wins.
                    if ((byte)iface.Class == MonitorRequest.InterfaceClass &&
                        iface.SubClass == MonitorRequest.InterfaceSubClass &&
                        iface.Protocol == MonitorRequest.InterfaceProtocol)
                    {
                        return iface.Number;
                    }
                }
            }
        }
        catch (Exception)
        {
            // A device whose descriptors cannot be read is simply not ours.
            return null;
        }

        return null;
    }

    /// <summary>The number of the vendor reset interface, if the device has one.</summary>
    static int? ResetInterface(UsbDevice device)
    {
        try
        {
            foreach (var config in device.Configs)
            {
                foreach (var iface in config.Interfaces)
                {
                    // Only subclass 0 tells this interface apart from the monitor interface, which
                    // shares its class and protocol.
                    if ((byte)iface.Class == MonitorRequest.InterfaceClass && iface.SubClass == 0 && iface.Protocol == MonitorRequest.InterfaceProtocol)
                    {
                        return iface.Number;
                    }
                }
            }
        }
        catch (Exception)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// For example, bus 1, address 5, vendor 0x1234 and product 0xABCD give "1-5-1234:ABCD".
    /// </summary>
    static string KeyOf(UsbDevice device) => $"{device.BusNumber}-{device.Address}-{device.VendorId:X4}:{device.ProductId:X4}";

    IMonitorTransport Open(string key, int itf)
    {
        using var _ = gate.EnterScope();
        using var list = context.List();
        foreach (var handle in list)
        {
            if (handle is not UsbDevice device || KeyOf(device) != key)
            {
                continue;
            }

            // The clone is opened and handed to the transport, while the list is disposed when the
            // method returns.
            var opened = (UsbDevice)device.Clone();
            try
            {
                opened.Open();
                if (!opened.ClaimInterface(itf))
                {
                    throw new MonitorException($"could not claim interface {itf}");
                }

                // The reset interface is looked up on the listed device and is null when the
                // device has none.
                var reset = ResetInterface(device);
                return new LibUsbTransport(opened, itf, reset, () => Find(key));
            }
            catch (UsbException exception)
            {
                opened.Dispose();
                throw LibUsbTransport.Translate(exception, "open");
            }
            catch
            {
                opened.Dispose();
                throw;
            }
        }

        // Reached when no listed device has the key, for example after it was unplugged.
        throw new DeviceDisconnectedException("the device is gone");
    }

    /// <summary>Finds the device again by its key.</summary>
    UsbDevice? Find(string key)
    {
        using var _ = gate.EnterScope();
        using var list = context.List();
        foreach (var handle in list)
        {
            if (handle is UsbDevice device && KeyOf(device) == key)
            {
                // The caller owns the returned clone; null means the device is no longer listed.
                return (UsbDevice)device.Clone();
            }
        }

        return null;
    }

    sealed record Candidate(
        LibUsbBackend Backend,
        string Key,
        ushort VendorId,
        ushort ProductId,
        int Interface
    ) : IMonitorCandidate
    {
        /// <summary>
        /// Each call looks the device up again, so a candidate kept from an earlier Enumerate fails
        /// if the device has gone.
        /// </summary>
        public IMonitorTransport Open() => Backend.Open(Key, Interface);
    }
}
