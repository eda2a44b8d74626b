using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using JalneTec.UsbUtility.Device.Transport;

namespace JalneTec.UsbUtility.Device.LibUsb;

/// <summary>The monitor interface of one device opened through libusb.</summary>
internal sealed class LibUsbTransport : IMonitorTransport
{
    /// <summary>Request type of a vendor request to an interface, device to host.</summary>
    const byte VendorInterfaceIn = 0xC1;

    /// <summary>Request type of a vendor request to an interface, host to device.</summary>
    const byte VendorInterfaceOut = 0x41;

    /// <summary>The reset interface's request to restart into the boot loader.</summary>
    const byte RebootRequest = 0x01;

    readonly UsbDevice device;
    readonly int itf;
    readonly int? reset;
    readonly Func<UsbDevice?> find;

    /// <param name="device">The opened device, with <paramref name="itf"/> claimed; the transport owns it.</param>
    /// <param name="itf">The number of the monitor interface.</param>
    /// <param name="reset">The number of the vendor reset interface, if the device has one.</param>
    /// <param name="find">Looks the device up again, or gives null when it is no longer there.</param>
    public LibUsbTransport(UsbDevice device, int itf, int? reset, Func<UsbDevice?> find)
    {
        this.device = device;
        this.itf = itf;
        this.reset = reset;
        this.find = find;
    }

    public int ControlIn(byte request, ushort value, Span<byte> buffer)
    {
        var data = new byte[buffer.Length];
        int count = Transfer(new UsbSetupPacket(VendorInterfaceIn, request, value, itf, data.Length), data, request);
        data.AsSpan(0, count).CopyTo(buffer);
        return count;
    }

    public void ControlOut(byte request, ushort value, ReadOnlySpan<byte> data)
    {
        var bytes = data.ToArray();
        Transfer(new UsbSetupPacket(VendorInterfaceOut, request, value, itf, bytes.Length), bytes, request);
    }

    public bool RebootToBootloader()
    {
        if (reset is not int number)
        {
            return false;
        }

        Transfer(new UsbSetupPacket(VendorInterfaceOut, RebootRequest, 0, number, 0), [], RebootRequest);
        return true;
    }

    /// <summary>Releases the interface and closes the device.</summary>
    public void Dispose()
    {
        device.ReleaseInterface(itf);
        device.Dispose();
    }

    /// <summary>The library's exception for a libusb error.</summary>
    public static MonitorException Translate(UsbException exception, string what) => exception.ErrorCode switch
    {
        Error.NoDevice => new DeviceDisconnectedException($"{what}: the device is gone", exception),
        Error.Access => new DevicePermissionException($"{what}: no permission to use the device", exception),
        Error.Pipe => new MonitorRequestRefusedException($"{what}: the device refused the request", exception),
        _ => new MonitorException($"{what}: {exception.Message}", exception),
    };

    int Transfer(UsbSetupPacket setup, byte[] buffer, byte request)
    {
        try
        {
            return device.ControlTransfer(setup, buffer, 0, buffer.Length);
        }
        catch (UsbException exception) when (exception.ErrorCode == Error.Io && IsGone())
        {
            // An unplugged device often fails its transfer with an I/O error rather than "no device".
            throw new DeviceDisconnectedException($"request 0x{request:X2}: the device is gone", exception);
        }
        catch (UsbException exception)
        {
            throw Translate(exception, $"request 0x{request:X2}");
        }
    }

    bool IsGone()
    {
        using var again = find();
        return again is null;
    }
}
