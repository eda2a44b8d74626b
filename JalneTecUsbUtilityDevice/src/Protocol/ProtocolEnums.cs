/*
 * Enums with a fixed byte or ushort underlying type, so each name maps to a set number and size.
 * MonitorCapabilities is a bit set whose values combine; for example, Identify | Health is 33.
 */
using System.Runtime.CompilerServices;

namespace JalneTec.UsbUtility.Device.Protocol;

public enum FrameKind : byte {
    Output = 0,
    Received = 1,
}

public enum HealthSeverity : byte {
    Info = 0,
    Warning = 1,
    Error = 2,
}

/// <summary>
/// Each capability owns one bit, so a new one needs the next unused power of two.
/// </summary>
[Flags]
public enum MonitorCapabilities : ushort {
    None = 0,
    Identify = 1,
    Settings = 2,
    Rdm = 4,
    LedTest = 8,
    TestSend = 16,
    Health = 32,
}

public enum OutputLossAction : byte {
    Stop = 0,
    Zero = 1,
    Full = 2,
}

public enum PortDirection : byte {
    Auto = 0,
    Input = 1,
    Output = 2,
}

public enum PortMode : byte {
    Idle = 0,
    Output = 1,
    Input = 2,
}

public enum RdmRequestKind : byte {
    Request = 0,
    Broadcast = 1,
    Discovery = 2,
}

public enum RdmOutcome : byte {
    Reply = 0,
    NoReply = 1,
    Sent = 2,
    Heard = 3,
    NotSent = 4,
}

public enum RdmResultState : byte {
    Idle = 0,
    Pending = 1,
    Finished = 2,
}
