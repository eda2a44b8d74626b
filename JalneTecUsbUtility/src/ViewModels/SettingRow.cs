using CommunityToolkit.Mvvm.ComponentModel;
using JalneTec.UsbUtility.Device.Protocol;
using Microsoft.UI.Xaml.Data;

namespace JalneTec.UsbUtility.ViewModels;

/// <summary>
/// One device setting shown as an editor. Derived classes convert between the
/// raw value and the control.
/// </summary>
[Bindable]
public abstract partial class SettingRow : ObservableObject
{
    protected SettingRow(byte key, byte index)
    {
        Key = key;
        Index = index;
    }

    public byte Key { get; }
    public byte Index { get; }

    /// <summary>null unless the device reported this setting.</summary>
    public SettingEntry? Entry { get; private set; }

    [ObservableProperty]
    public partial bool IsAvailable { get; private set; }

    /// <summary>Editing back to exactly the device's value reads as unchanged.</summary>
    public bool IsChanged
    {
        get
        {
            SettingEntry? entry = Entry;
            // A missing entry never reads as changed, so an unreported setting is never sent back.
            return entry is not null && !entry.IsMissing && Raw != entry.IntValue;
        }
    }

    /// <summary>
    /// Only valid when Entry is set, which holds whenever IsChanged is true.
    /// </summary>
    public SettingEntry ChangedEntry() => Entry!.WithValue(Raw);

    /// <summary>true when the setting is not available, has no known default,
    /// or holds its documented default.</summary>
    public bool IsAtDefault
    {
        get => !IsAvailable
            || SettingInfo.For(Key) is not { } known
            || Raw == known.Default;
    }

    public void Load(IReadOnlyList<SettingEntry> entries)
    {
        // Entries flagged missing are skipped, so a reported-but-missing setting counts as
        // unavailable and keeps its last shown value.
        Entry = entries.FirstOrDefault(e => e.Key == Key && e.Index == Index && !e.IsMissing);
        IsAvailable = Entry is not null;
        if (Entry is { } entry)
        {
            Show(entry.IntValue);
        }
    }

    /// <summary>Back to the documented factory value. A no-op while the
    /// device has not reported the setting.</summary>
    public void ShowDefault()
    {
        if (IsAvailable && SettingInfo.For(Key) is { } known)
        {
            Show(known.Default);
        }
    }

    public abstract int Raw { get; }
    protected abstract void Show(int raw);
}

/// <summary>
/// A number with a known device range (see <see cref="SettingInfo"/>), shown
/// scaled into its own units.
/// </summary>
[Bindable]
public sealed partial class NumberSetting : SettingRow
{
    private readonly double scale;

    public NumberSetting(byte key, double scale = 1, string unit = "") : base(key, 0)
    {
        this.scale = scale;
        Unit = unit;
        // Requires SettingInfo to know this key; an unknown key throws here.
        SettingInfo info = SettingInfo.For(key)!;
        Minimum = info.Min * scale;
        Maximum = info.Max * scale;
        // One raw unit per step, so the control only offers values the device can store; with
        // scale 0.1 and raw range 0–255 it spans 0–25.5 in steps of 0.1.
        Step = scale;
    }

    public double Minimum { get; }
    public double Maximum { get; }
    public double Step { get; }
    public string Unit { get; }
    public string RangeHint => $"{Unit} ({Minimum:0.##}–{Maximum:0.##})".TrimStart();

    [ObservableProperty]
    public partial double Value { get; set; }

    /// <summary>
    /// NaN (an emptied number box) falls back to the device's value; otherwise the shown value is
    /// rounded to raw units and clamped, so 12.34 at scale 0.1 gives 123.
    /// </summary>
    public override int Raw => double.IsNaN(Value)
        ? Entry?.IntValue ?? 0
        : (int)Math.Clamp(Math.Round(Value / scale), Minimum / scale, Maximum / scale);

    protected override void Show(int raw)
    {
        Value = raw * scale;
    }
}

/// <summary>
/// An on/off setting, where any non-zero value reads as on.
/// </summary>
[Bindable]
public sealed partial class ToggleSetting : SettingRow
{
    public ToggleSetting(byte key) : base(key, 0) { }

    [ObservableProperty]
    public partial bool Value { get; set; }

    /// <summary>
    /// Always writes 1 for on, even if the device had reported some other non-zero value.
    /// </summary>
    public override int Raw => Value ? 1 : 0;

    protected override void Show(int raw) => Value = raw != 0;
}

/// <summary>
/// One setting as a small set of named choices.
/// </summary>
[Bindable]
public sealed partial class ChoiceSetting : SettingRow
{
    private readonly int[] values;

    public ChoiceSetting(byte key, byte index, string label, IReadOnlyList<(string Name, int Value)> choices)
        : base(key, index)
    {
        Label = label;
        Choices = [.. choices.Select(c => c.Name)];
        values = [.. choices.Select(c => c.Value)];
    }

    /// <summary>The setting's name, shown beside the control.</summary>
    public string Label { get; }
    public IReadOnlyList<string> Choices { get; }

    [ObservableProperty]
    public partial int SelectedIndex { get; set; }

    /// <summary>
    /// A value outside the choices shows as index -1; Raw then falls back to the device's own
    /// value, so an unlisted value reads as unchanged.
    /// </summary>
    public override int Raw => SelectedIndex is >= 0 && SelectedIndex < values.Length
        ? values[SelectedIndex]
        : Entry?.IntValue ?? 0;

    protected override void Show(int raw) => SelectedIndex = Array.IndexOf(values, raw);
}
