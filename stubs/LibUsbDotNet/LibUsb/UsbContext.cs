// Stand-in for LibUsbDotNet (not served here): the context, its device list and the devices, on the simulated bus.
using System.Collections;
using System.Collections.ObjectModel;
using LibUsbDotNet.Info;
using LibUsbDotNet.Simulation;

namespace LibUsbDotNet.LibUsb;

/// <summary>A libusb session; creating one starts the simulated bus from its environment settings.</summary>
public sealed class UsbContext : IDisposable
{
    bool disposed;

    public UsbContext() => SimulatedBus.Start();

    /// <summary>The devices on the bus now.</summary>
    public UsbDeviceCollection List()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return new UsbDeviceCollection(SimulatedBus.List());
    }

    public void Dispose() => disposed = true;
}

/// <summary>A device list; disposing it disposes its devices.</summary>
public sealed class UsbDeviceCollection(IReadOnlyList<IUsbDevice> devices) : IEnumerable<IUsbDevice>, IDisposable
{
    public IEnumerator<IUsbDevice> GetEnumerator() => devices.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
        foreach (var device in devices) device.Dispose();
    }
}

public interface IUsbDevice : IDisposable
{
    IUsbDevice Clone();
}

/// <summary>One device as listed: a handle on one presence of a simulated interface on the bus.</summary>
public class UsbDevice : IUsbDevice
{
    readonly SimulatedInterface sim;
    readonly int session;
    bool open;

    internal UsbDevice(SimulatedInterface sim, int session, byte address, ReadOnlyCollection<UsbConfigInfo> configs)
    {
        this.sim = sim;
        this.session = session;
        Address = address;
        Configs = configs;
    }

    /// <summary>The timeout of control transfers in milliseconds, for every device.</summary>
    public static int ControlTransferTimeout { get; set; } = 1000;

    public ushort VendorId => SimulatedInterface.VendorId;
    public ushort ProductId => SimulatedInterface.ProductId;
    public byte BusNumber => 1;
    public byte Address { get; }
    public ReadOnlyCollection<UsbConfigInfo> Configs { get; }

    public IUsbDevice Clone() => new UsbDevice(sim, session, Address, Configs);

    public void Open()
    {
        lock (SimulatedBus.Gate)
        {
            Check();
            if (SimulatedBus.Options.NoAccess == sim.Number)
                throw new UsbException(Error.Access, "access denied (insufficient permissions)");
            open = true;
        }
    }

    public bool ClaimInterface(int number)
    {
        lock (SimulatedBus.Gate)
            return open && sim.Alive(session) && Configs.Any(c => c.Interfaces.Any(i => i.Number == number));
    }

    public bool ReleaseInterface(int number) => open;

    public int ControlTransfer(UsbSetupPacket setup, byte[] buffer, int offset, int length)
    {
        lock (SimulatedBus.Gate)
        {
            if (!open) throw new InvalidOperationException("the device is not open");
            Check();
            // Only vendor requests to an interface are answered: type vendor (0x40), recipient interface (1).
            if ((setup.RequestType & 0x7F) != 0x41) throw SimulatedBus.Stall();
            if ((setup.RequestType & 0x80) == 0)
            {
                sim.Out(setup.Index, setup.Request, setup.Value, buffer.AsSpan(offset, length).ToArray());
                return length;
            }

            byte[] reply = sim.In(setup.Index, setup.Request, setup.Value);
            int count = Math.Min(reply.Length, length);
            reply.AsSpan(0, count).CopyTo(buffer.AsSpan(offset));
            return count;
        }
    }

    public void Dispose() => open = false;

    void Check()
    {
        SimulatedBus.Update();
        if (!sim.Alive(session)) throw new UsbException(Error.NoDevice, "no such device (it may have been disconnected)");
    }
}
