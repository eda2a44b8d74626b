/*
 * Holds one RDM fixture's reported information and, once it has been read, its details, and turns
 * both into display text and commands for the fixture. Every device operation goes through the
 * owning RdmViewModel's RunAsync, which hands over a client and reports success. Results are
 * applied to Info or Details only when it succeeds. Writes send the value and then re-read the
 * fixture's information, after which the edit fields are reset from what the fixture now reports.
 * The loadingIdentify flag lets code change IsIdentifying without its change handler sending an
 * identify request back to the fixture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneTec.UsbUtility.Device.Rdm;

namespace JalneTec.UsbUtility.ViewModels;

/// <summary>
/// One RDM fixture: what it reports about itself, and the things you can do to it. Writing to
/// a fixture is a set followed by a read back, so the list always shows the truth rather than
/// what was asked for.
/// </summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed partial class RdmFixtureViewModel : ObservableObject
{
    /// <summary>
    /// Every device call for this fixture is made through this owner's RunAsync.
    /// </summary>
    private readonly RdmViewModel owner;

    /// <summary>
    /// While true, a change to IsIdentifying is only reflecting known state, so
    /// OnIsIdentifyingChanged sends nothing; each use sets it, assigns, then clears it.
    /// </summary>
    private bool loadingIdentify;

    public RdmFixtureViewModel(RdmViewModel owner, RdmFixtureInfo info)
    {
        this.owner = owner;
        Info = info;
        // Must follow the assignment of Info, because ResetEdits fills the edit fields from it.
        ResetEdits();

        RefreshCommand         = new AsyncRelayCommand(RefreshAsync);
        SetLabelCommand        = new AsyncRelayCommand(SetLabelAsync);
        SetAddressCommand      = new AsyncRelayCommand(SetAddressAsync);
        SetPersonalityCommand  = new AsyncRelayCommand(SetPersonalityAsync);
        RefreshSensorsCommand  = new AsyncRelayCommand(RefreshSensorsAsync);
    }

    public Haukcode.Rdm.UId Id => Info.Id;

    [ObservableProperty] private bool isSelected;
    /// <summary>
    /// Replacing Info raises change notifications for every derived text and Can flag that reads
    /// it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(AddressText),
        nameof(IdentityText), nameof(CanSetLabel), nameof(CanSetAddress), nameof(CanSetPersonality))]
    public partial RdmFixtureInfo Info { get; private set; }

    /// <summary>
    /// Stays null until a refresh succeeds; HasDetails and IsReading are both derived from that.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasDetails), nameof(IsReading), nameof(Sensors),
        nameof(HasSensors), nameof(HoursText), nameof(HasHours), nameof(StatusRows), nameof(HasStatus),
        nameof(StatusText), nameof(PersonalityChoices), nameof(CanSetPersonality))]
    public partial RdmFixtureDetails? Details { get; private set; }

    public bool HasDetails => Details is not null;
    public bool IsReading => Details is null;

    /// <summary>
    /// Falls back from label to model to category text, so an empty label with model "X" shows "X".
    /// </summary>
    public string Title =>
        !string.IsNullOrEmpty(Info.Label)        ? Info.Label! :
        !string.IsNullOrEmpty(Info.Model)        ? Info.Model! :
        RdmText.Category(Info.Category);

    public string Subtitle => $"{Id} · {AddressText}";

    /// <summary>
    /// A footprint of 1 at start 10 gives "DMX 10"; a footprint of 4 gives a range ending at
    /// LastChannel, followed by "(4 channels)".
    /// </summary>
    public string AddressText =>
        Info.HasDmxAddress
            ? Info.Footprint == 1 ? $"DMX {Info.StartAddress}" : $"DMX {Info.StartAddress}–{Info.LastChannel} ({Info.Footprint} channels)"
            : "no DMX address";

    /// <summary>
    /// Blank parts are dropped before joining, so a missing manufacturer leaves no empty separator.
    /// </summary>
    public string IdentityText => string.Join(" · ", new[]
    {
        Info.Manufacturer,
        Info.Model,
        RdmText.Category(Info.Category),
        string.IsNullOrEmpty(Info.Software) ? null : "software " + Info.Software,
    }.Where(s => !string.IsNullOrWhiteSpace(s)));

    public bool CanSetLabel        => Info.Supports(global::Haukcode.Rdm.RdmParameters.DeviceLabel);
    /// <summary>
    /// Only a positive footprint makes the address editable.
    /// </summary>
    public bool CanSetAddress      => Info.Footprint > 0;
    /// <summary>
    /// There is no choice to offer unless the fixture has at least two personalities.
    /// </summary>
    public bool CanSetPersonality  => Info.PersonalityCount > 1;

    // ---- The values to write, editable rather than read-only -------------------------------

    [ObservableProperty]
    private string editLabel = "";

    /// <summary>
    /// Kept as a double for a numeric control; SetAddressAsync rounds and clamps it before sending.
    /// </summary>
    [ObservableProperty]
    private double editAddress;

    [ObservableProperty]
    private int editPersonalityIndex;

    /// <summary>Each personality and the room it uses, so choosing one means something.</summary>
    public IReadOnlyList<string> PersonalityChoices
    {
        get
        {
            var described = Details?.Personalities ?? Array.Empty<RdmPersonality>();
            // List position i is personality i+1, matching SetPersonalityAsync. With a count of 3
            // and only personality 2 described as "Basic" with footprint 6, the result is "1", "2:
            // Basic (6 ch)", "3"; before details arrive, every entry is a bare number.
            return Enumerable.Range(1, Info.PersonalityCount).Select(number =>
            {
                var descriptive = described.FirstOrDefault(p => p.Number == number);
                return descriptive is not null
                    ? $"{number}: {(descriptive.Description.Length > 0 ? descriptive.Description : "mode " + number)} ({descriptive.Footprint} ch)"
                    : $"{number}";
            }).ToList();
        }
    }

    public IAsyncRelayCommand SetLabelCommand        { get; }
    public IAsyncRelayCommand SetAddressCommand      { get; }
    public IAsyncRelayCommand SetPersonalityCommand  { get; }
    public IAsyncRelayCommand RefreshCommand         { get; }
    public IAsyncRelayCommand RefreshSensorsCommand  { get; }

    [ObservableProperty] private bool isIdentifying;

    /// <summary>
    /// Fire-and-forget; if the request fails, SendIdentifyAsync flips the value back.
    /// </summary>
    partial void OnIsIdentifyingChanged(bool value)
    {
        if (!loadingIdentify) _ = SendIdentifyAsync(value);
    }

    public IReadOnlyList<RdmSensor> Sensors => Details?.Sensors ?? Array.Empty<RdmSensor>();
    public bool HasSensors => Sensors.Count > 0;

    public string HoursText
    {
        get
        {
            // Each hours figure appears only if reported, with culture group separators, so 12345
            // device hours reads "Device hours 12,345" in an English culture; when neither is
            // reported the result is empty, which is what HasHours tests.
            var parts = new[]
            {
                Details?.DeviceHours is { } hours ? "Device hours " + hours.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : null,
                Details?.LampHours is { } lamp        ? "Lamp hours "   + lamp.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : null,
            };
            return string.Join(" · ", parts.Where(s => s is not null));
        }
    }

    public bool HasHours => HoursText.Length > 0;

    public IReadOnlyList<string> StatusRows =>
        (Details?.Status ?? Array.Empty<RdmStatus>())
            .Select(s => RdmText.StatusType(s.Type) + ": " + s.Text)
            .ToList();

    /// <summary>
    /// Whether the fixture reports any status, as opposed to the status being unknown yet:
    /// a fixture that reports nothing still has the question answered, and says so.
    /// </summary>
    public bool HasStatus => Details?.Status is not null;

    /// <summary>
    /// Empty both while status is unknown and when messages exist; the sentence appears only for a
    /// read, empty list.
    /// </summary>
    public string StatusText => Details?.Status is { Count: 0 } ? "No status messages." : "";

    // ---- Commands ---------------------------------------------------------------------------

    /// <summary>
    /// Reads the fixture again: its information first, then its details.
    /// </summary>
    public async Task RefreshAsync()
    {
        RdmFixtureInfo?    read    = null;
        RdmFixtureDetails? details = null;

        // Info is read first because ReadDetailsAsync takes the fresh info. Both results sit in
        // locals and are applied only when RunAsync reports success.
        var ok = await owner.RunAsync("Reading " + Title + "…", async client =>
        {
            read    = await client.ReadInfoAsync(Id);
            details = await client.ReadDetailsAsync(read);
        });

        if (ok)
        {
            Info    = read!;
            Details = details!;
            ResetEdits();
            // Applied under the guard so that a refresh does not echo an identify command; an
            // unknown identify state shows as off.
            loadingIdentify = true;
            IsIdentifying = details!.Identifying ?? false;
            loadingIdentify = false;
        }
    }

    /// <summary>Stops the light flashing.</summary>
    public async Task StopIdentifyAsync()
    {
        // The guard stops the change handler from sending; the off request is sent directly, with
        // no message.
        loadingIdentify = true;
        IsIdentifying = false;
        loadingIdentify = false;
        await owner.RunAsync("", client => client.SetIdentifyAsync(Id, false));
    }

    private async Task SetLabelAsync()
    {
        // Trimmed, then cut to 32 characters, so a 40-character entry sends only its first 32.
        var label = EditLabel.Trim();
        if (label.Length > 32) label = label[..32];

        await SetThenReadAsync("Setting the label of " + Title + "…",
            client => client.SetLabelAsync(Id, label), "Label set.");
    }

    private async Task SetAddressAsync()
    {
        // Rounded, then clamped to 1–512: 0.4 becomes 1 and 512.6 becomes 512, while 100.5 becomes
        // 100 because Math.Round rounds halves to even.
        var value = (ushort)Math.Clamp((int)Math.Round(EditAddress), 1, 512);
        await SetThenReadAsync("Setting the DMX address of " + Title + "…",
            client => client.SetStartAddressAsync(Id, value), $"DMX address set to {value}.");
    }

    private async Task SetPersonalityAsync()
    {
        // The control is zero-based; the protocol numbers personalities from one.
        var number = (byte)(EditPersonalityIndex + 1);
        await SetThenReadAsync("Setting the personality of " + Title + "…",
            client => client.SetPersonalityAsync(Id, number), $"Personality {number} set.");
    }

    /// <summary>
    /// Sends the value and re-reads the info inside a single RunAsync call, passing done as the
    /// success message. On success, Info is replaced and the edits are reset to what the fixture
    /// now reports. Details are not re-read.
    /// </summary>
    private async Task SetThenReadAsync(string doing, Func<RdmFixtureClient, Task> set, string done)
    {
        RdmFixtureInfo? read = null;

        var ok = await owner.RunAsync(doing, async client =>
        {
            await set(client);
            read = await client.ReadInfoAsync(Id);
        }, done);

        if (ok)
        {
            Info = read!;
            ResetEdits();
        }
    }

    private async Task RefreshSensorsAsync()
    {
        // The snapshot fixes which sensors are read; on success Details becomes a copy of it with
        // only Sensors replaced. Nothing happens before details exist.
        var current = Details;
        if (current is null) return;

        IReadOnlyList<RdmSensor>? read = null;

        var ok = await owner.RunAsync("Reading the sensors…",
            async client => read = await client.ReadSensorValuesAsync(Id, current.Sensors));

        if (ok) Details = current with { Sensors = read! };
    }

    private async Task SendIdentifyAsync(bool on)
    {
        var ok = await owner.RunAsync(on ? "Identify on for " + Title + "…" : "Identify off for " + Title + "…",
            client => client.SetIdentifyAsync(Id, on),
            on ? Title + " is identifying." : "");

        if (!ok)
        {
            // It did not happen, so the button must not be left saying it had.
            loadingIdentify = true;
            IsIdentifying = !on;
            loadingIdentify = false;
        }
    }

    /// <summary>
    /// With no DMX address the edit shows 1, and a personality of 0 maps to index 0.
    /// </summary>
    private void ResetEdits()
    {
        EditLabel = Info.Label ?? "";
        EditAddress = Info.HasDmxAddress ? Info.StartAddress : 1;
        EditPersonalityIndex = Math.Max(0, Info.Personality - 1);
        // Raised even when the index is unchanged, since the generated setter notifies only on a
        // change.
        OnPropertyChanged(nameof(EditPersonalityIndex));
    }
}
