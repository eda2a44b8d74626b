/*
 * Immutable records describe an RDM fixture's personalities, sensors and status messages. The
 * sensor record turns its reading and its valid range into display text through RdmText.Quantity,
 * scaled by the sensor's prefix and unit.
 */
using System;

namespace JalneTec.UsbUtility.Device.Rdm
{
    public sealed record RdmPersonality(byte Number, ushort Footprint, string Description);

    public sealed record RdmSensor(
        byte Number,
        string Description,
        Haukcode.Rdm.Packets.Sensors.SensorDefinition.SensorTypes Type,
        Haukcode.Rdm.Packets.Sensors.SensorDefinition.SensorUnit Unit,
        Haukcode.Rdm.Packets.Sensors.SensorDefinition.SensorPrefix Prefix,
        short RangeMin,
        short RangeMax,
        short? Value)
    {
        /// <summary>The current value with its unit, or "–" when unavailable.</summary>
        public string ValueText =>
            Value.HasValue ? RdmText.Quantity(Value.Value, Prefix, Unit, includeUnit: true) : "–";

        /// <summary>The valid range with its unit, e.g. "0 to 65500 V" or "up to 100 °C".</summary>
        public string RangeText
        {
            get
            {
                // A RangeMin of short.MinValue counts as no lower bound, and a RangeMax of
                // short.MaxValue as no upper bound.
                var unbounded = RangeMin == short.MinValue;
                var open = RangeMax == short.MaxValue;
                // With both ends open there is no range to show, so the result is an empty string.
                if (unbounded && open) return string.Empty;
                if (unbounded) return "up to " + RdmText.Quantity(RangeMax, Prefix, Unit, true);
                if (open) return "from " + RdmText.Quantity(RangeMin, Prefix, Unit, true);
                // Only the upper value passes includeUnit true, so a range such as 0 to 100 names
                // its unit once, at the end.
                return RdmText.Quantity(RangeMin, Prefix, Unit, false) + " to " + RdmText.Quantity(RangeMax, Prefix, Unit, true);
            }
        }
    }

    public sealed record RdmStatus(Haukcode.Rdm.Packets.Status.StatusTypes Type, ushort Id, string Text);
}
