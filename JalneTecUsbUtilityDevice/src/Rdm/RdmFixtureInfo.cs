using System.Collections.Generic;
using Haukcode.Rdm;
using Haukcode.Rdm.Packets.Product;

namespace JalneTec.UsbUtility.Device.Rdm
{
    /// <summary>
    /// A read-only snapshot of everything a console typically needs to present for
    /// an RDM (Remote Device Management) fixture, gathered from its standard
    /// device-information, identification, DMX-setup, personality and sensor
    /// parameter responses.
    /// <para>
    /// Use <see cref="Supports"/> to test whether the fixture handles a parameter.
    /// </para>
    /// </summary>
    /// <param name="Id">The device's unique identifier (manufacturer + device id).</param>
    /// <param name="ModelId">The manufacturer's model id.</param>
    /// <param name="Category">The fixture category.</param>
    /// <param name="SoftwareVersionId">The firmware revision, when the device reports a numeric revision.</param>
    /// <param name="Footprint">The number of DMX channels this fixture occupies (0 if non-DMX).</param>
    /// <param name="Personality">The current personality.</param>
    /// <param name="PersonalityCount">How many personalities the fixture supports.</param>
    /// <param name="StartAddress">The current DMX start address (non-DMX devices may report zero).</param>
    /// <param name="SensorCount">How many sensors the fixture declares.</param>
    /// <param name="Manufacturer">The manufacturer name.</param>
    /// <param name="Model">The model description.</param>
    /// <param name="Label">The user-assigned device label.</param>
    /// <param name="Software">The firmware revision string.</param>
    /// <param name="Supported">
    /// The set of parameters the fixture reports as supported via
    /// <see cref="RdmParameters.SupportedParameters"/>. <see langword="null"/> when
    /// that list is not available; use <see cref="Supports"/> to test a parameter.
    /// </param>
    public sealed record RdmFixtureInfo(
        UId Id,
        ushort ModelId,
        ProductCategories Category,
        uint SoftwareVersionId,
        ushort Footprint,
        byte Personality,
        byte PersonalityCount,
        ushort StartAddress,
        byte SensorCount,
        string Manufacturer,
        string Model,
        string Label,
        string Software,
        IReadOnlySet<RdmParameters> Supported)
    {
        /// <summary>True when the fixture maps to at least one DMX channel.</summary>
        public bool HasDmxAddress => Footprint > 0 && StartAddress >= 1 && StartAddress <= 512;

        /// <summary>The last occupied DMX channel (1-based), computed from the start address and footprint.</summary>
        public int LastChannel => StartAddress + Footprint - 1;

        /// <summary>
        /// When the supported-parameters list is not available, every parameter is
        /// assumed to be supported. Required parameters are always treated as
        /// supported; any other parameter must appear in the list.
        /// </summary>
        public bool Supports(RdmParameters parameter) =>
            Supported == null || IsRequired(parameter) || Supported.Contains(parameter);

        /// <summary>
        /// Treated as supported whatever the list says, so a fixture whose supported-parameters
        /// list omits one of these still passes Supports. Adding a parameter here makes Supports
        /// return true for it on every fixture.
        /// </summary>
        private static bool IsRequired(RdmParameters parameter) => parameter is
        RdmParameters.SupportedParameters or
        RdmParameters.DeviceInfo or
        RdmParameters.SoftwareVersionLabel or
        RdmParameters.DmxStartAddress or
        RdmParameters.IdentifyDevice;
    }
}
