// Stand-in for Haukcode.Rdm (not served here): the E1.20 request and reply packets the project uses, with their parameter data.
using System.Buffers.Binary;
using System.Text;

namespace Haukcode.Rdm.Packets
{
    /// <summary>One RDM message: command class, PID and its parameter data.</summary>
    public abstract class RdmPacket(byte command, RdmParameters parameter)
    {
        internal const byte GetCommand = 0x20, SetCommand = 0x30;

        internal byte Command { get; } = command;

        internal RdmParameters Parameter { get; } = parameter;

        internal virtual void WriteData(List<byte> data) { }

        internal virtual void ReadData(ReadOnlySpan<byte> data) { }
    }

    /// <summary>A GET or SET sent by the controller.</summary>
    public abstract class RdmRequestPacket(byte command, RdmParameters parameter) : RdmPacket(command, parameter);

    /// <summary>A reply whose only content is one ASCII text (labels, descriptions).</summary>
    public abstract class RdmTextReply(RdmParameters parameter) : RdmPacket(GetCommand + 1, parameter)
    {
        internal string Text { get; private set; } = "";

        internal override void ReadData(ReadOnlySpan<byte> data) => Text = Wire.Text(data);
    }

    internal static class Wire
    {
        public static ushort U16(ReadOnlySpan<byte> d, int at) => BinaryPrimitives.ReadUInt16BigEndian(d[at..]);

        public static short S16(ReadOnlySpan<byte> d, int at) => BinaryPrimitives.ReadInt16BigEndian(d[at..]);

        public static uint U32(ReadOnlySpan<byte> d, int at) => BinaryPrimitives.ReadUInt32BigEndian(d[at..]);

        /// <summary>ASCII up to 32 characters; a responder may pad with NULs.</summary>
        public static string Text(ReadOnlySpan<byte> d) => Encoding.ASCII.GetString(d).TrimEnd('\0');

        public static void Add16(List<byte> d, ushort value) => d.AddRange([(byte)(value >> 8), (byte)value]);

        public static void AddText(List<byte> d, string text) => d.AddRange(Encoding.ASCII.GetBytes(text.Length > 32 ? text[..32] : text));
    }
}

namespace Haukcode.Rdm.Packets.Parameters
{
    public static class SupportedParameters
    {
        public sealed class Get() : RdmRequestPacket(GetCommand, RdmParameters.SupportedParameters);

        public sealed class GetReply() : RdmPacket(GetCommand + 1, RdmParameters.SupportedParameters)
        {
            public IReadOnlyList<RdmParameters> ParameterIds { get; private set; } = [];

            internal override void ReadData(ReadOnlySpan<byte> data)
            {
                var ids = new RdmParameters[data.Length / 2];
                for (var i = 0; i < ids.Length; i++) ids[i] = (RdmParameters)Wire.U16(data, i * 2);
                ParameterIds = ids;
            }
        }
    }
}

namespace Haukcode.Rdm.Packets.Product
{
    /// <summary>E1.20 table A-5.</summary>
    public enum ProductCategories : ushort
    {
        NotDeclared = 0x0000,
        Fixture = 0x0100, FixtureFixed = 0x0101, FixtureMovingYoke = 0x0102, FixtureMovingMirror = 0x0103, FixtureOther = 0x01FF,
        FixtureAccessory = 0x0200, FixtureAccessoryColor = 0x0201, FixtureAccessoryYoke = 0x0202, FixtureAccessoryMirror = 0x0203,
        FixtureAccessoryEffect = 0x0204, FixtureAccessoryBeam = 0x0205, FixtureAccessoryOther = 0x02FF,
        Projector = 0x0300, ProjectorFixed = 0x0301, ProjectorMovingYoke = 0x0302, ProjectorMovingMirror = 0x0303, ProjectorOther = 0x03FF,
        Atmospheric = 0x0400, AtmosphericEffect = 0x0401, AtmosphericPyro = 0x0402, AtmosphericOther = 0x04FF,
        Dimmer = 0x0500, DimmerAcIncandescent = 0x0501, DimmerAcFluorescent = 0x0502, DimmerAcColdCathode = 0x0503, DimmerAcNonDim = 0x0504,
        DimmerAcElv = 0x0505, DimmerAcOther = 0x0506, DimmerDcLevel = 0x0507, DimmerDcPwm = 0x0508, DimmerCsLed = 0x0509, DimmerOther = 0x05FF,
        Power = 0x0600, PowerControl = 0x0601, PowerSource = 0x0602, PowerOther = 0x06FF,
        Scenic = 0x0700, ScenicDrive = 0x0701, ScenicOther = 0x07FF,
        Data = 0x0800, DataDistribution = 0x0801, DataConversion = 0x0802, DataOther = 0x08FF,
        Av = 0x0900, AvAudio = 0x0901, AvVideo = 0x0902, AvOther = 0x09FF,
        Monitor = 0x0A00, MonitorAcLinePower = 0x0A01, MonitorDcPower = 0x0A02, MonitorEnvironmental = 0x0A03, MonitorOther = 0x0AFF,
        Control = 0x7000, ControlController = 0x7001, ControlBackupDevice = 0x7002, ControlOther = 0x70FF,
        Test = 0x7100, TestEquipment = 0x7101, TestOther = 0x71FF,
        Other = 0x7FFF,
    }

    public static class DeviceInfo
    {
        public sealed class Get() : RdmRequestPacket(GetCommand, RdmParameters.DeviceInfo);

        public sealed class GetReply() : RdmPacket(GetCommand + 1, RdmParameters.DeviceInfo)
        {
            public ushort DeviceModelId { get; private set; }

            public ProductCategories ProductCategory { get; private set; }

            public uint SoftwareVersionId { get; private set; }

            public ushort DmxFootprint { get; private set; }

            public byte DmxPersonality { get; private set; }

            public byte DmxPersonalityCount { get; private set; }

            public ushort DmxStartAddress { get; private set; }

            public byte SensorCount { get; private set; }

            // Protocol version (2), then the fields above; the sub-device count (2) before the sensor count.
            internal override void ReadData(ReadOnlySpan<byte> data)
            {
                if (data.Length < 19) throw new ArgumentOutOfRangeException(nameof(data), "DEVICE_INFO is 19 bytes");
                DeviceModelId = Wire.U16(data, 2);
                ProductCategory = (ProductCategories)Wire.U16(data, 4);
                SoftwareVersionId = Wire.U32(data, 6);
                DmxFootprint = Wire.U16(data, 10);
                DmxPersonality = data[12];
                DmxPersonalityCount = data[13];
                DmxStartAddress = Wire.U16(data, 14);
                SensorCount = data[18];
            }
        }
    }

    public static class ManufacturerLabel
    {
        public sealed class Get() : RdmRequestPacket(GetCommand, RdmParameters.ManufacturerLabel);

        public sealed class GetReply() : RdmTextReply(RdmParameters.ManufacturerLabel)
        {
            public string Label => Text;
        }
    }

    public static class DeviceModelDescription
    {
        public sealed class Get() : RdmRequestPacket(GetCommand, RdmParameters.DeviceModelDescription);

        public sealed class GetReply() : RdmTextReply(RdmParameters.DeviceModelDescription)
        {
            public string Description => Text;
        }
    }

    public static class DeviceLabel
    {
        public sealed class Get() : RdmRequestPacket(GetCommand, RdmParameters.DeviceLabel);

        public sealed class GetReply() : RdmTextReply(RdmParameters.DeviceLabel)
        {
            public string Label => Text;
        }

        public sealed class Set() : RdmRequestPacket(SetCommand, RdmParameters.DeviceLabel)
        {
            public string Label { get; set; } = "";

            internal override void WriteData(List<byte> data) => Wire.AddText(data, Label);
        }
    }

    public static class SoftwareVersionLabel
    {
        public sealed class Get() : RdmRequestPacket(GetCommand, RdmParameters.SoftwareVersionLabel);

        public sealed class GetReply() : RdmTextReply(RdmParameters.SoftwareVersionLabel)
        {
            public string VersionLabel => Text;
        }
    }
}

namespace Haukcode.Rdm.Packets.DMX
{
    public static class DmxPersonality
    {
        public sealed class Set() : RdmRequestPacket(SetCommand, RdmParameters.DmxPersonality)
        {
            public byte PersonalityIndex { get; set; }

            internal override void WriteData(List<byte> data) => data.Add(PersonalityIndex);
        }
    }

    public static class DmxPersonalityDescription
    {
        public sealed class Get() : RdmRequestPacket(GetCommand, RdmParameters.DmxPersonalityDescription)
        {
            public byte PersonalityIndex { get; set; }

            internal override void WriteData(List<byte> data) => data.Add(PersonalityIndex);
        }

        public sealed class GetReply() : RdmPacket(GetCommand + 1, RdmParameters.DmxPersonalityDescription)
        {
            public byte PersonalityIndex { get; private set; }

            public ushort DmxSlotsRequired { get; private set; }

            public string Description { get; private set; } = "";

            internal override void ReadData(ReadOnlySpan<byte> data)
            {
                PersonalityIndex = data[0];
                DmxSlotsRequired = Wire.U16(data, 1);
                Description = Wire.Text(data[3..]);
            }
        }
    }

    public static class DmxStartAddress
    {
        public sealed class Set() : RdmRequestPacket(SetCommand, RdmParameters.DmxStartAddress)
        {
            public ushort DmxAddress { get; set; }

            internal override void WriteData(List<byte> data) => Wire.Add16(data, DmxAddress);
        }
    }
}

namespace Haukcode.Rdm.Packets.Sensors
{
    public static class SensorDefinition
    {
        /// <summary>E1.20 table A-12.</summary>
        public enum SensorTypes : byte
        {
            Temperature, Voltage, Current, Frequency, Resistance, Power, Mass, Length, Area, Volume, Density, Velocity, Acceleration,
            Force, Energy, Pressure, Time, Angle, PositionX, PositionY, PositionZ, AngularVelocity, LuminousIntensity, LuminousFlux,
            Illuminance, ChrominanceRed, ChrominanceGreen, ChrominanceBlue, Contacts, Memory, Items, Humidity, Counter16Bit,
            Other = 0x7F,
        }

        /// <summary>E1.20 table A-13.</summary>
        public enum SensorUnit : byte
        {
            UnitNone, UnitCentigrade, UnitVoltsDirectCurrent, UnitVoltsAlternatingCurrentPeak, UnitVoltsAlternatingCurrentRootMeanSquare,
            UnitAmpsDirectCurrent, UnitAmpsAlternatingCurrentPeak, UnitAmpsAlternatingCurrentRootMeanSquare, UnitHertz, UnitOhm, UnitWatt,
            UnitKiloGram, UnitMeter, UnitMeterSquared, UnitMeterCubed, UnitKilogramsPerMeterCubed, UnitMetersPerSecond,
            UnitMetersPerSecondSquared, UnitNewton, UnitJoule, UnitPascal, UnitSecond, UnitDegree, UnitSteradian, UnitCandela, UnitLumen,
            UnitLux, UnitIre, UnitByte, UnitDb, UnitdBV, UnitdBW, UnitdBm, UnitPercent, UnitMolesPerMeterCubed, UnitRPM, UnitBytesPerSecond,
        }

        /// <summary>E1.20 table A-14.</summary>
        public enum SensorPrefix : byte
        {
            PrefixNone, PrefixDeci, PrefixCenti, PrefixMilli, PrefixMicro, PrefixNano, PrefixPico, PrefixFemto, PrefixAtto, PrefixZepto, PrefixYocto,
            PrefixDeca = 0x11, PrefixHecto, PrefixKilo, PrefixMega, PrefixGiga, PrefixTera, PrefixPeta, PrefixExa, PrefixZetta, PrefixYotta,
        }

        public sealed class Get() : RdmRequestPacket(GetCommand, RdmParameters.SensorDefinition)
        {
            public byte SensorNumber { get; set; }

            internal override void WriteData(List<byte> data) => data.Add(SensorNumber);
        }

        public sealed class GetReply() : RdmPacket(GetCommand + 1, RdmParameters.SensorDefinition)
        {
            public byte SensorNumber { get; private set; }

            public SensorTypes Type { get; private set; }

            public SensorUnit Unit { get; private set; }

            public SensorPrefix Prefix { get; private set; }

            public short RangeMinValue { get; private set; }

            public short RangeMaxValue { get; private set; }

            public string Description { get; private set; } = "";

            // Normal min/max (4 bytes) and the recorded-value support byte sit between the range and the description.
            internal override void ReadData(ReadOnlySpan<byte> data)
            {
                SensorNumber = data[0];
                Type = (SensorTypes)data[1];
                Unit = (SensorUnit)data[2];
                Prefix = (SensorPrefix)data[3];
                RangeMinValue = Wire.S16(data, 4);
                RangeMaxValue = Wire.S16(data, 6);
                Description = Wire.Text(data[13..]);
            }
        }
    }

    public static class SensorValue
    {
        public sealed class Get() : RdmRequestPacket(GetCommand, RdmParameters.SensorValue)
        {
            public byte SensorNumber { get; set; }

            internal override void WriteData(List<byte> data) => data.Add(SensorNumber);
        }

        public sealed class GetReply() : RdmPacket(GetCommand + 1, RdmParameters.SensorValue)
        {
            public byte SensorNumber { get; private set; }

            public short PresentValue { get; private set; }

            internal override void ReadData(ReadOnlySpan<byte> data)
            {
                if (data.Length < 9) throw new ArgumentOutOfRangeException(nameof(data), "SENSOR_VALUE is 9 bytes");
                SensorNumber = data[0];
                PresentValue = Wire.S16(data, 1);
            }
        }
    }
}

namespace Haukcode.Rdm.Packets.Power
{
    public static class DeviceHours
    {
        public sealed class Get() : RdmRequestPacket(GetCommand, RdmParameters.DeviceHours);

        public sealed class GetReply() : RdmPacket(GetCommand + 1, RdmParameters.DeviceHours)
        {
            public uint DeviceHours { get; private set; }

            internal override void ReadData(ReadOnlySpan<byte> data) => DeviceHours = Wire.U32(data, 0);
        }
    }

    public static class LampHours
    {
        public sealed class Get() : RdmRequestPacket(GetCommand, RdmParameters.LampHours);

        public sealed class GetReply() : RdmPacket(GetCommand + 1, RdmParameters.LampHours)
        {
            public uint LampHours { get; private set; }

            internal override void ReadData(ReadOnlySpan<byte> data) => LampHours = Wire.U32(data, 0);
        }
    }
}

namespace Haukcode.Rdm.Packets.Status
{
    /// <summary>E1.20 table A-4.</summary>
    public enum StatusTypes : byte
    {
        StStatusNone = 0x00, StStatusGetLastMessage = 0x01, StStatusAdvisory = 0x02, StStatusWarning = 0x03, StStatusError = 0x04,
        StStatusAdvisoryCleared = 0x12, StStatusWarningCleared = 0x13, StStatusErrorCleared = 0x14,
    }

    public static class StatusMessage
    {
        /// <summary>One queued status message.</summary>
        public sealed record Message(ushort SubDeviceId, StatusTypes StatusType, ushort StatusMessageId, short DataValue1, short DataValue2);

        public sealed class Get() : RdmRequestPacket(GetCommand, RdmParameters.StatusMessages)
        {
            public StatusTypes StatusType { get; set; }

            internal override void WriteData(List<byte> data) => data.Add((byte)StatusType);
        }

        public sealed class GetReply() : RdmPacket(GetCommand + 1, RdmParameters.StatusMessages)
        {
            public IReadOnlyList<Message> StatusMessages { get; private set; } = [];

            // Nine bytes a message.
            internal override void ReadData(ReadOnlySpan<byte> data)
            {
                var messages = new List<Message>();
                for (var at = 0; at + 9 <= data.Length; at += 9)
                    messages.Add(new(Wire.U16(data, at), (StatusTypes)data[at + 2], Wire.U16(data, at + 3), Wire.S16(data, at + 5), Wire.S16(data, at + 7)));
                StatusMessages = messages;
            }
        }
    }

    public static class StatusIdDescription
    {
        public sealed class Get() : RdmRequestPacket(GetCommand, RdmParameters.StatusIdDescription)
        {
            public ushort StatusId { get; set; }

            internal override void WriteData(List<byte> data) => Wire.Add16(data, StatusId);
        }

        public sealed class GetReply() : RdmTextReply(RdmParameters.StatusIdDescription)
        {
            public string Description => Text;
        }
    }
}

namespace Haukcode.Rdm.Packets.Control
{
    public static class IdentifyDevice
    {
        public sealed class Get() : RdmRequestPacket(GetCommand, RdmParameters.IdentifyDevice);

        public sealed class GetReply() : RdmPacket(GetCommand + 1, RdmParameters.IdentifyDevice)
        {
            public bool IdentifyEnabled { get; private set; }

            internal override void ReadData(ReadOnlySpan<byte> data) => IdentifyEnabled = data[0] != 0;
        }

        public sealed class Set() : RdmRequestPacket(SetCommand, RdmParameters.IdentifyDevice)
        {
            public bool IdentifyEnabled { get; set; }

            internal override void WriteData(List<byte> data) => data.Add(IdentifyEnabled ? (byte)1 : (byte)0);
        }
    }
}

namespace Haukcode.Rdm.Packets.Management
{
    /// <summary>E1.20 table A-17.</summary>
    public enum NackReason : ushort
    {
        UnknownPid = 0x0000, FormatError = 0x0001, HardwareFault = 0x0002, ProxyReject = 0x0003, WriteProtect = 0x0004,
        UnsupportedCommandClass = 0x0005, DataOutOfRange = 0x0006, BufferFull = 0x0007, PacketSizeUnsupported = 0x0008,
        SubDeviceOutOfRange = 0x0009, ProxyBufferFull = 0x000A,
    }
}
