using Haukcode.Rdm;
using Haukcode.Rdm.Packets;
using Haukcode.Rdm.Packets.DMX;
using Haukcode.Rdm.Packets.Control;
using Haukcode.Rdm.Packets.Parameters;
using Haukcode.Rdm.Packets.Power;
using Haukcode.Rdm.Packets.Product;
using Haukcode.Rdm.Packets.Sensors;
using Haukcode.Rdm.Packets.Status;

namespace JalneTec.UsbUtility.Device.Rdm;

/// <summary>
/// Reads and configures RDM fixtures through an RDM controller.
/// </summary>
public sealed partial class RdmFixtureClient
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(300);
    private readonly RdmController controller;
    /// <summary>
    /// Initializes a new RDM fixture client.
    /// </summary>
    /// <param name="controller">The RDM controller to use.</param>
    public RdmFixtureClient(RdmController controller)
    {
        this.controller = controller;
    }

    /// <summary>
    /// Discovers all RDM-capable fixtures on the DMX universe.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Fixtures found during discovery.</returns>
    public async Task<IReadOnlyList<UId>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        // Discovery results are sorted by manufacturer and then device ID, so repeated discoveries
        // list fixtures in a stable order.
        var fixtures = await controller.DiscoverAsync(true, cancellationToken).ConfigureAwait(false);
        return fixtures.OrderBy(id => id.ManufacturerId).ThenBy(id => id.DeviceId).ToList();
    }

    /// <summary>
    /// Sends the RDM UN-MUTE broadcast.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task UnMuteAllAsync(CancellationToken cancellationToken = default)
    {
        return controller.UnMuteAllAsync(cancellationToken);
    }

    /// <summary>
    /// Reads the common product information for one fixture.
    /// </summary>
    /// <param name="id">The RDM fixture UID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<RdmFixtureInfo> ReadInfoAsync(UId id, CancellationToken cancellationToken = default)
    {
        // Device info is read without TryGetAsync, so a fixture that does not answer fails the
        // whole call. Every other field below may end up null.
        var deviceInfo = await GetDeviceInfoAsync(id, cancellationToken).ConfigureAwait(false);
        // A failed query leaves the supported set null rather than empty, so callers can tell an
        // unknown parameter set from an empty one.
        var supported = await TryGetAsync<SupportedParameters.GetReply>(new SupportedParameters.Get(), id, cancellationToken).ConfigureAwait(false);
        var fixture = new RdmFixtureInfo(
            id,
            deviceInfo.DeviceModelId,
            deviceInfo.ProductCategory,
            deviceInfo.SoftwareVersionId,
            deviceInfo.DmxFootprint,
            deviceInfo.DmxPersonality,
            deviceInfo.DmxPersonalityCount,
            deviceInfo.DmxStartAddress,
            deviceInfo.SensorCount,
            null,
            null,
            null,
            null,
            supported is null ? null : new HashSet<RdmParameters>(supported.ParameterIds));

        // Each optional label is requested only when the fixture lists the parameter. Supports is
        // called on a record whose supported set may be null when the supported-parameters query
        // failed.
        if (fixture.Supports(RdmParameters.ManufacturerLabel))
            fixture = fixture with { Manufacturer = (await TryGetAsync<ManufacturerLabel.GetReply>(new ManufacturerLabel.Get(), id, cancellationToken).ConfigureAwait(false))?.Label };
        if (fixture.Supports(RdmParameters.DeviceModelDescription))
            fixture = fixture with { Model = (await TryGetAsync<DeviceModelDescription.GetReply>(new DeviceModelDescription.Get(), id, cancellationToken).ConfigureAwait(false))?.Description };
        if (fixture.Supports(RdmParameters.DeviceLabel))
            fixture = fixture with { Label = (await TryGetAsync<DeviceLabel.GetReply>(new DeviceLabel.Get(), id, cancellationToken).ConfigureAwait(false))?.Label };
        // Only this label is requested without checking Supports first; a fixture that rejects it
        // leaves Software null through TryGetAsync.
        fixture = fixture with { Software = (await TryGetAsync<SoftwareVersionLabel.GetReply>(new SoftwareVersionLabel.Get(), id, cancellationToken).ConfigureAwait(false))?.VersionLabel };
        return fixture;
    }

    /// <summary>
    /// Reads the personalities, sensors, device and lamp hours, status, and identify state for one fixture.
    /// </summary>
    /// <param name="fixture">The fixture info returned by <see cref="ReadInfoAsync"/>.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<RdmFixtureDetails> ReadDetailsAsync(RdmFixtureInfo fixture, CancellationToken cancellationToken = default)
    {
        var id = fixture.Id;
        var personalities = new List<RdmPersonality>();
        // Personality indices are 1-based, so the loop runs from 1 through PersonalityCount. A
        // personality whose description cannot be read is still listed, with 0 slots and an empty
        // description, so list positions keep matching index numbers.
        if (fixture.PersonalityCount > 0 && fixture.Supports(RdmParameters.DmxPersonalityDescription))
            for (var i = 1; i <= fixture.PersonalityCount; i++)
            {
                var reply = await TryGetAsync<DmxPersonalityDescription.GetReply>(new DmxPersonalityDescription.Get { PersonalityIndex = (byte)i }, id, cancellationToken).ConfigureAwait(false);
                personalities.Add(new RdmPersonality((byte)i, reply?.DmxSlotsRequired ?? 0, reply?.Description ?? ""));
            }

        var sensors = new List<RdmSensor>();
        // Sensor numbers are 0-based, unlike personalities. A sensor with no readable definition
        // is skipped, so the list can have gaps and is shorter than SensorCount.
        if (fixture.Supports(RdmParameters.SensorDefinition))
            for (var i = 0; i < fixture.SensorCount; i++)
            {
                var definition = await TryGetAsync<SensorDefinition.GetReply>(new SensorDefinition.Get { SensorNumber = (byte)i }, id, cancellationToken).ConfigureAwait(false);
                if (definition is null)
                    continue;
                var value = fixture.Supports(RdmParameters.SensorValue)
                    ? await TryGetAsync<SensorValue.GetReply>(new SensorValue.Get { SensorNumber = (byte)i }, id, cancellationToken).ConfigureAwait(false)
                    : null;
                sensors.Add(new RdmSensor(
                    (byte)i,
                    string.IsNullOrWhiteSpace(definition.Description) ? $"Sensor {i + 1}" : definition.Description,
                    definition.Type,
                    definition.Unit,
                    definition.Prefix,
                    definition.RangeMinValue,
                    definition.RangeMaxValue,
                    value?.PresentValue));
            }

        var deviceHours = fixture.Supports(RdmParameters.DeviceHours)
            ? (await TryGetAsync<DeviceHours.GetReply>(new DeviceHours.Get(), id, cancellationToken).ConfigureAwait(false))?.DeviceHours
            : null;
        var lampHours = fixture.Supports(RdmParameters.LampHours)
            ? (await TryGetAsync<LampHours.GetReply>(new LampHours.Get(), id, cancellationToken).ConfigureAwait(false))?.LampHours
            : null;
        // Null means the status read was skipped or failed; an empty list means the fixture
        // reported no messages.
        var status = fixture.Supports(RdmParameters.StatusMessages)
            ? await ReadStatusAsync(fixture, cancellationToken).ConfigureAwait(false)
            : null;
        // Identify state is always requested, with no Supports check, and stays null when the
        // fixture gives no usable reply.
        var identify = await TryGetAsync<IdentifyDevice.GetReply>(new IdentifyDevice.Get(), id, cancellationToken).ConfigureAwait(false);
        return new RdmFixtureDetails(personalities, sensors, deviceHours, lampHours, status, identify?.IdentifyEnabled);
    }

    /// <summary>
    /// Reads current sensor values for the supplied sensors.
    /// </summary>
    /// <param name="id">The RDM fixture UID.</param>
    /// <param name="sensors">The sensor descriptors to refresh.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<IReadOnlyList<RdmSensor>> ReadSensorValuesAsync(UId id, IReadOnlyList<RdmSensor> sensors, CancellationToken cancellationToken = default)
    {
        // Refreshes values only; a sensor whose read fails gets a null Value rather than being
        // dropped, so the output has the same length and order as the input.
        var updated = new List<RdmSensor>(sensors.Count);
        foreach (var sensor in sensors)
        {
            var value = await TryGetAsync<SensorValue.GetReply>(new SensorValue.Get { SensorNumber = sensor.Number }, id, cancellationToken).ConfigureAwait(false);
            updated.Add(sensor with { Value = value?.PresentValue });
        }

        return updated;
    }

    /// <summary>
    /// Sets the DMX start address and allows the fixture time to apply the change.
    /// </summary>
    /// <param name="id">The RDM fixture UID.</param>
    /// <param name="address">The requested DMX address.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task SetStartAddressAsync(UId id, ushort address, CancellationToken cancellationToken = default)
        => SetThenPauseAsync(new DmxStartAddress.Set { DmxAddress = address }, id, cancellationToken);

    /// <summary>
    /// Sets the fixture label and allows the fixture time to apply the change.
    /// </summary>
    /// <param name="id">The RDM fixture UID.</param>
    /// <param name="label">The requested device label.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task SetLabelAsync(UId id, string label, CancellationToken cancellationToken = default)
        => SetThenPauseAsync(new DeviceLabel.Set { Label = label }, id, cancellationToken);

    /// <summary>
    /// Sets the DMX personality and allows the fixture time to apply the change.
    /// </summary>
    /// <param name="id">The RDM fixture UID.</param>
    /// <param name="number">The requested personality number.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task SetPersonalityAsync(UId id, byte number, CancellationToken cancellationToken = default)
        => SetThenPauseAsync(new DmxPersonality.Set { PersonalityIndex = number }, id, cancellationToken);

    /// <summary>
    /// Enables or disables the fixture's identify function.
    /// </summary>
    /// <param name="id">The RDM fixture UID.</param>
    /// <param name="on">True to identify on; false to identify off.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task SetIdentifyAsync(UId id, bool on, CancellationToken cancellationToken = default)
        => controller.SetAsync(new IdentifyDevice.Set { IdentifyEnabled = on }, id, cancellationToken);

    private async Task<IReadOnlyList<RdmStatus>?> ReadStatusAsync(RdmFixtureInfo fixture, CancellationToken cancellationToken)
    {
        // Only advisory-level status is requested here.
        var messages = await TryGetAsync<StatusMessage.GetReply>(new StatusMessage.Get { StatusType = StatusTypes.StStatusAdvisory }, fixture.Id, cancellationToken).ConfigureAwait(false);
        if (messages is null)
            return null;
        // Compared with true because Supported is null when the supported-parameters query failed,
        // which is then treated as no description support.
        var describes = fixture.Supported?.Contains(RdmParameters.StatusIdDescription) == true;
        var status = new List<RdmStatus>();
        // A reply with a null message list is handled as empty.
        foreach (var message in messages.StatusMessages ?? [])
        {
            // Descriptions are fetched one message at a time, so each message costs an extra
            // request.
            string? text = describes
                ? (await TryGetAsync<StatusIdDescription.GetReply>(new StatusIdDescription.Get { StatusId = message.StatusMessageId }, fixture.Id, cancellationToken).ConfigureAwait(false))?.Description
                : null;
            status.Add(new RdmStatus(message.StatusType, message.StatusMessageId, RdmText.StatusText(
                message.StatusMessageId, message.DataValue1, message.DataValue2, text)));
        }

        return status;
    }

    /// <summary>
    /// Sends a SET and then waits RetryDelay before returning, so the fixture has time to apply the
    /// change before the next request reaches it. Cancellation during the wait throws even though
    /// the SET was already sent.
    /// </summary>
    private async Task SetThenPauseAsync(RdmRequestPacket request, UId id, CancellationToken cancellationToken)
    {
        await controller.SetAsync(request, id, cancellationToken).ConfigureAwait(false);
        await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns a NACK, a timeout or an invalid reply into null, so one unsupported or silent
    /// parameter never aborts a whole read. Cancellation and every other exception still propagate
    /// to the caller.
    /// </summary>
    private async Task<T?> TryGetAsync<T>(RdmRequestPacket request, UId id, CancellationToken cancellationToken)
        where T : RdmPacket
    {
        try
        {
            return await controller.GetAsync<T>(request, id, cancellationToken).ConfigureAwait(false);
        }
        catch (RdmNackException)
        {
            return null;
        }
        catch (TimeoutException)
        {
            return null;
        }
        catch (InvalidPacketException)
        {
            return null;
        }
    }
}
