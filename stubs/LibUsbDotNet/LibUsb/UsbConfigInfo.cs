// Stand-in for LibUsbDotNet (not served here): configuration and interface descriptors.
using System.Collections.ObjectModel;

namespace LibUsbDotNet.Info;

public sealed class UsbConfigInfo(IList<UsbInterfaceInfo> interfaces)
{
    public ReadOnlyCollection<UsbInterfaceInfo> Interfaces { get; } = new(interfaces);
}

public sealed record UsbInterfaceInfo(byte Number, ClassCode Class, byte SubClass, byte Protocol);
