using CommunityToolkit.Mvvm.ComponentModel;
using JalneTec.UsbUtility.Device;
using JalneTec.UsbUtility.Device.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Data;

namespace JalneTec.UsbUtility.ViewModels;

/// <summary>
/// The interface settings sheet for one monitored interface: every editable setting is a
/// <see cref="SettingRow"/>, and Save sends only the settings that changed.
/// </summary>
[Bindable]
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ILogger log = AppLog.For<SettingsViewModel>();
    private readonly MonitorDevice device;

    /// <summary>Creates a view model reading and writing the settings of the given interface.</summary>
    public SettingsViewModel(MonitorDevice device)
    {
        this.device = device;
        var info = device.Info;
        // One direction choice per port (setting 0x01, indexed by port); a port that cannot
        // receive has no Input choice.
        for (var i = 0; i < info.PortCount; i++)
        {
            // The values stay 0, 1, 2 on both lists, so Output is 2 even where Input is missing.
            IReadOnlyList<(string, int)> choices = info.PortCanReceive(i)
                ? [("Auto", 0), ("Input", 1), ("Output", 2)]
                : [("Auto", 0), ("Output", 2)];
            PortDirections.Add(new ChoiceSetting(SettingKey.PortDirection, (byte)i,
                $"Port {PortViewModel.PortLetter(i)}", choices));
        }
        // Whether there is one serial port for both DMX ports or one per DMX port.
        SerialPorts = new ChoiceSetting(SettingKey.SerialPortPerDmxPort, 0, "Serial ports",
            [("One for both DMX ports", 0), ("One per DMX port", 1)]);
        OutputLossAction = new ChoiceSetting(SettingKey.OutputLossAction, 0, "Outputs",
            [("Stop", 0), ("All at 0", 1), ("All at 255", 2)]);
    }

    public List<ChoiceSetting> PortDirections { get; } = [];
    public NumberSetting OutputRate { get; } = new(SettingKey.OutputRate, 1, "");
    public NumberSetting InputRate { get; } = new(SettingKey.InputRate, 1, "");
    public ToggleSetting FullFrame { get; } = new(SettingKey.FullFrame);
    public NumberSetting BreakUs { get; } = new(SettingKey.BreakUs, 1, "µs");
    public NumberSetting MabUs { get; } = new(SettingKey.MabUs, 1, "µs");
    /// <summary>
    /// The unit is derived from the output timeout unit in seconds, so the number shown is in those
    /// seconds.
    /// </summary>
    public NumberSetting OutputTimeout { get; } = new(SettingKey.OutputTimeout,
        SettingKey.OutputTimeoutUnit.TotalSeconds, "");
    public ToggleSetting StopOnPortClose { get; } = new(SettingKey.StopOnPortClose);
    public ToggleSetting RdmEnable { get; } = new(SettingKey.RdmEnable);
    public NumberSetting RdmSpacing { get; } = new(SettingKey.RdmSpacing, 1, "");

    /// <summary>How the two ports of a two-port interface are served.</summary>
    public ChoiceSetting SerialPorts { get; }

    /// <summary>What the outputs do when the DMX stops coming from the program.</summary>
    public ChoiceSetting OutputLossAction { get; }

    /// <summary>Human hint about the direction choice, worded for split and single interfaces.</summary>
    public string DirectionHint => device.Info.IsSplit
        ? "Auto: a port receives until a program sends to it."
        : "Auto: port A receives until a program sends to it.";

    /// <summary>Whether applying changes the serial port layout, which restarts the interface.</summary>
    public bool RestartsOnSave => SerialPorts.IsChanged;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? Error { get; set; }

    /// <summary>Whether there is an error to show.</summary>
    public bool HasError => !string.IsNullOrEmpty(Error);

    [ObservableProperty]
    public partial bool IsLoaded { get; private set; }

    /// <summary>Whether the rarely needed settings (serial port layout, timing) are shown.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AdvancedToggleText))]
    public partial bool ShowAdvanced { get; set; }

    /// <summary>The label for the advanced settings toggle.</summary>
    public string AdvancedToggleText => ShowAdvanced ? "Hide advanced" : "Advanced…";

    /// <summary>Every setting, common and advanced.</summary>
    private IEnumerable<SettingRow> Rows
    {
        get
        {
            // Common rows come first, so a batch lists its entries in the order the sheet shows
            // them.
            return [.. this.CommonRows, .. this.AdvancedRows];
        }
    }
    /// <summary>The everyday settings, always shown.</summary>
    private IEnumerable<SettingRow> CommonRows
    {
        get
        {
            return [.. this.PortDirections, this.OutputRate, this.FullFrame,
                this.InputRate, this.OutputTimeout, this.StopOnPortClose, this.OutputLossAction,
                this.RdmEnable];
        }
    }
    /// <summary>The rarely needed settings, only shown after <see cref="ShowAdvanced"/>.</summary>
    private IEnumerable<SettingRow> AdvancedRows => [this.BreakUs, this.MabUs,
        this.RdmSpacing, this.SerialPorts];

    /// <summary>Reads the current settings from the interface.</summary>
    public async Task LoadAsync()
    {
        try
        {
            var entries = await device.GetSettingsAsync();
            foreach (SettingRow row in this.Rows)
            {
                row.Load(entries);
            }
            // Clears an error left by an earlier failed read.
            Error = null;
            // The advanced settings show only when one of them is really set.
            ShowAdvanced = this.AdvancedRows.Any(r => !r.IsAtDefault);
            // Set only after every row has loaded; a failed read leaves it false and sets the
            // error instead.
            IsLoaded = true;
        }
        catch (MonitorException ex)
        {
            log.LogWarning(ex, "{Device}: could not read the settings", device);
            Error = $"Could not read the settings: {ex.Message}";
        }
    }

    /// <summary>Shows every setting except the serial port layout at its default.</summary>
    public void ShowDefaults()
    {
        // The serial port layout keeps its current value, so showing defaults never asks for a
        // restart by itself.
        foreach (var row in this.Rows.Where(r => r != this.SerialPorts))
        {
            row.ShowDefault();
        }
    }

    /// <summary>
    /// Saves the changed settings, the serial port layout last and on its own; returns
    /// <c>true</c> when the settings were saved, otherwise <c>false</c> with <see cref="Error"/> set.
    /// </summary>
    public async Task<bool> SaveAsync()
    {
        // Read once, before any send, so the decision to send the layout does not change partway
        // through the save.
        var restart = this.RestartsOnSave;
        // An earlier failed save's message does not outlive this attempt.
        Error = null;
        // The serial port layout is left out here because the interface restarts on it; it is sent
        // on its own after every other change has been applied, so the restart cannot cut off the
        // rest.
        var entries = this.Rows.Where(r => r.IsChanged && r != this.SerialPorts)
            .Select(r => r.ChangedEntry()).ToList();
        // When switching to one serial port for both DMX ports, a port B set to Input is set
        // back to Auto.
        if (restart && this.SerialPorts.Raw == 0 && this.PortDirections.Count > 1 &&
            this.PortDirections[1] is { IsAvailable: true } portB && portB.Raw == 1)
        {
            // Drops any port B direction the user chose, so the batch never carries two entries
            // for setting 0x01 index 1.
            entries.RemoveAll(e => e.Key == SettingKey.PortDirection && e.Index == 1);
            // Only a port that can receive offers Input (1), so this check and reset touch a port
            // B that has that choice.
            entries.Add(portB.Entry.WithValue(0));
        }
        try
        {
            // With nothing but the layout changed, the first request is skipped and only the
            // layout is sent.
            if (entries.Count > 0)
            {
                log.LogInformation("{Device}: saving settings {Settings}", device, Describe(entries));
                await device.SetSettingsAsync(entries);
            }
        }
        catch (MonitorRequestRefusedException)
        {
            log.LogWarning("{Device}: the settings were refused", device);
            // A refusal means the batch was rejected as a whole, so the message tells the user
            // nothing was saved.
            Error = "The device refused the change, so nothing was saved. A value may be out of its range.";
            return false;
        }
        catch (MonitorException ex)
        {
            log.LogWarning(ex, "{Device}: could not save the settings", device);
            Error = $"Could not save: {ex.Message}";
            return false;
        }
        if (!restart)
        {
            return true;
        }
        // The serial port layout goes last, on its own: the interface restarts on it.
        try
        {
            log.LogInformation("{Device}: serial ports per DMX port set to {Value}; the interface restarts",
                device, this.SerialPorts.Raw);
            await device.SetSettingsAsync([this.SerialPorts.ChangedEntry()]);
            return true;
        }
        catch (MonitorRequestRefusedException)
        {
            // Reached only after the first batch went through, so the message says the other
            // settings were kept.
            Error = "The interface refused the serial port change (only two-port interfaces have it). The other settings were saved.";
            return false;
        }
        catch (MonitorException)
        {
            // The interface restarts on this change and may drop the connection while answering.
            return true;
        }
    }

    private static string Describe(IEnumerable<SettingEntry> entries) =>
        string.Join(", ", entries.Select(e => $"0x{e.Key:X2}[{e.Index}]={e.IntValue}"));
}
