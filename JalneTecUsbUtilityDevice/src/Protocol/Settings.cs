namespace JalneTec.UsbUtility.Device.Protocol;

/// <summary>
/// Well-known setting keys.
/// </summary>
public static class SettingKey
{
    /// <summary>The unit of the output timeout setting: 100 ms per raw count.</summary>
    public static readonly TimeSpan OutputTimeoutUnit = TimeSpan.FromMilliseconds(100);

    /// <summary>Port direction.</summary>
    public const byte PortDirection = 0x01;

    /// <summary>Output timeout, in units of 100 ms.</summary>
    public const byte OutputTimeout = 0x02;

    /// <summary>Stop the port when it is closed.</summary>
    public const byte StopOnPortClose = 0x03;

    /// <summary>Output rate.</summary>
    public const byte OutputRate = 0x04;

    /// <summary>Full frame.</summary>
    public const byte FullFrame = 0x05;

    /// <summary>RDM enable.</summary>
    public const byte RdmEnable = 0x06;

    /// <summary>Spacing between RDM commands.</summary>
    public const byte RdmSpacing = 0x07;

    /// <summary>What the output does when its data is lost.</summary>
    public const byte OutputLossAction = 0x08;

    /// <summary>Break time.</summary>
    public const byte BreakUs = 0x09;

    /// <summary>Mark-after-break time.</summary>
    public const byte MabUs = 0x0A;

    /// <summary>One serial port per DMX port.</summary>
    public const byte SerialPortPerDmxPort = 0x0B;

    /// <summary>Input rate.</summary>
    public const byte InputRate = 0x0C;
}

/// <summary>One setting entry: the key, an <see cref="Index"/>, and the raw value bytes.</summary>
/// <param name="Key">The setting key, for example <see cref="SettingKey.OutputTimeout"/>.</param>
/// <param name="Index">The entry's index.</param>
/// <param name="Value">The raw value bytes. Empty when the entry is missing.</param>
public sealed record SettingEntry(byte Key, byte Index, byte[] Value)
{
    /// <summary>An entry with no value, as used to read a setting.</summary>
    public static SettingEntry Read(byte key, byte index = 0) => new(key, index, []);

    /// <summary>A single-byte setting.</summary>
    public static SettingEntry Byte(byte key, byte index, byte value) => new(key, index, [value]);

    /// <summary>A two-byte setting, stored little-endian.</summary>
    public static SettingEntry UInt16(byte key, byte index, ushort value) =>
        new(key, index, [(byte)value, (byte)(value >> 8)]);

    /// <summary>True when the entry has no value.</summary>
    public bool IsMissing => Value.Length == 0;

    /// <summary>This entry with <paramref name="value"/> in the same width it is stored in; the width
    /// comes from the entry being changed, not from the caller.</summary>
    public SettingEntry WithValue(int value) => Value.Length switch
    {
        1 => Byte(Key, Index, checked((byte)value)),
        2 => UInt16(Key, Index, checked((ushort)value)),
        var length => throw new InvalidOperationException(
            $"setting 0x{Key:X2} has a {length}-byte value, not a number"),
    };

    /// <summary>The value as a little-endian integer from its first one or two bytes; 0 when
    /// missing.</summary>
    public int IntValue => Value.Length switch
    {
        0 => 0,
        1 => Value[0],
        _ => Value[0] | (Value[1] << 8),
    };
}

/// <summary>The minimum, maximum and default of one setting.</summary>
public sealed record SettingInfo(byte Key, int Min, int Max, int Default)
{
    /// <summary>The bounds for <paramref name="key"/>, or null for a key that is not listed.</summary>
    public static SettingInfo? For(byte key) =>
        All.FirstOrDefault(s => s.Key == key);

    /// <summary>
    /// The known setting keys with their bounds and defaults.
    /// </summary>
    public static IReadOnlyList<SettingInfo> All { get; } =
    [
        new(SettingKey.OutputTimeout, 0, 65535, 0),
        new(SettingKey.StopOnPortClose, 0, 1, 1),
        new(SettingKey.OutputRate, 0, 40, 40),
        new(SettingKey.FullFrame, 0, 1, 0),
        new(SettingKey.RdmEnable, 0, 1, 1),
        new(SettingKey.RdmSpacing, 0, 1000, 0),
        new(SettingKey.OutputLossAction, 0, 2, 0),
        new(SettingKey.BreakUs, 92, 1355, 177),
        new(SettingKey.MabUs, 12, 1355, 16),
        new(SettingKey.SerialPortPerDmxPort, 0, 1, 0),
        new(SettingKey.InputRate, 0, 100, 40),
    ];
}
