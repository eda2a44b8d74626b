namespace JalneTec.UsbUtility.Device;

public interface ISerialPortNames {
    /// <summary>
    /// Returns the serial port name for the USB device with these ids and serial number.
    /// </summary>
    string Find(ushort vendorId, ushort productId, string serialNumber, int host);
}

public enum TestPattern {
    All = 0,
    Red = 1,
    Green = 2,
    Blue = 3,
    Sine = 4,
    Off = 5,
}

public enum UdevRuleResult {
    Installed = 0,
    Cancelled = 1,
    Failed = 2,
}
