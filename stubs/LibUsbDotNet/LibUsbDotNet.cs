// Stand-in for LibUsbDotNet (not served here): the error, class code and setup packet types.
namespace LibUsbDotNet;

/// <summary>libusb's error codes.</summary>
public enum Error
{
    Success = 0,
    Io = -1,
    InvalidParam = -2,
    Access = -3,
    NoDevice = -4,
    NotFound = -5,
    Busy = -6,
    Timeout = -7,
    Overflow = -8,
    Pipe = -9,
    Interrupted = -10,
    NoMem = -11,
    NotSupported = -12,
    Other = -99,
}

/// <summary>USB class codes.</summary>
public enum ClassCode : byte
{
    PerInterface = 0,
    Comm = 0x02,
    Data = 0x0A,
    VendorSpec = 0xFF,
}

/// <summary>A libusb call that failed.</summary>
public class UsbException : Exception
{
    public UsbException(Error errorCode, string message) : base($"{message} ({errorCode})") => ErrorCode = errorCode;

    public Error ErrorCode { get; }
}

/// <summary>The setup stage of a control transfer.</summary>
public readonly struct UsbSetupPacket(byte requestType, byte request, int value, int index, int length)
{
    public byte RequestType { get; } = requestType;
    public byte Request { get; } = request;
    public int Value { get; } = value;
    public int Index { get; } = index;
    public int Length { get; } = length;
}
