namespace JalneTec.UsbUtility.Device;

/// <summary>
/// This is the base for every device error, so catching it also catches the more specific kinds
/// below.
/// </summary>
public class MonitorException : Exception
{
    public MonitorException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
///   The device is no longer there. After the first <see cref="MonitorDevice.Disconnected"/>, the same
///   instance never comes back: the device has to be opened again as a new instance.
/// </summary>
public sealed class DeviceDisconnectedException : MonitorException
{
    public DeviceDisconnectedException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
///   The device answered, and refused the request.
/// </summary>
public sealed class MonitorRequestRefusedException : MonitorException
{
    public MonitorRequestRefusedException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>The device cannot be opened for this process: the USB access is not there.</summary>
public sealed class DevicePermissionException : MonitorException
{
    public DevicePermissionException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>The device's answer is not in the expected format.</summary>
public sealed class MonitorFormatException : MonitorException
{
    public MonitorFormatException(string message) : base(message) { }
}
