/*
 * Groups a fixture's personalities, sensors, hour counters, status entries and identify flag into
 * one immutable record; the counters and flag may be null.
 */
using System.Collections.Generic;

namespace JalneTec.UsbUtility.Device.Rdm;

public sealed record RdmFixtureDetails(
    IReadOnlyList<RdmPersonality> Personalities,
    IReadOnlyList<RdmSensor> Sensors,
    uint? DeviceHours,
    uint? LampHours,
    IReadOnlyList<RdmStatus> Status,
    bool? Identifying);
