/*
 * Checks SettingsViewModel loading and saving on a simulated interface, plus the rules of single
 * setting rows. Open waits for a selected device, loads its settings and asserts the load
 * succeeded. Several dialogs may be open on one device; only changed rows are saved, so another
 * dialog's earlier write survives. Changing the serial port layout makes the save restart the
 * interface, which comes back in split form. The row tests feed SettingEntry lists straight into
 * NumberSetting, ToggleSetting and ChoiceSetting to check scaling, clamping, missing entries and
 * unknown raw values.
 */
using JalneTec.UsbUtility.Device.Protocol;
using JalneTec.UsbUtility.ViewModels;
using LibUsbDotNet.Simulation;

namespace JalneTec.UsbUtility.Tests;

/// <summary>The settings dialog's jobs through SettingsViewModel on the stand-in, and SettingRow's rules.</summary>
[Collection("Simulated bus")]
public sealed class SettingsDialogTests : IDisposable
{
    private readonly MainWindowTests window = new();

    public void Dispose() => window.Dispose();

    private async Task<SettingsViewModel> Open(MainViewModel main)
    {
        var device = MainWindowTests.Until(() => main.SelectedDevice, d => d is not null)!;
        var settings = new SettingsViewModel(device.Device);
        await settings.LoadAsync();
        Assert.True(settings.IsLoaded);
        return settings;
    }

    [Fact]
    public async Task SavesOnlyWhatChangedAndDefaultsShowTheDocumentedValues()
    {
        var main = window.Start();
        var first = await Open(main);
        Assert.Equal(40, first.OutputRate.Value);
        // While the interface is not split, port B offers only Auto and Output.
        Assert.Equal(["Auto", "Output"], first.PortDirections[1].Choices);
        Assert.False(first.ShowAdvanced);

        // Another dialog changes the break meanwhile; the first one's save must leave it alone.
        var other = await Open(main);
        other.BreakUs.Value = 200;
        Assert.True(await other.SaveAsync());
        first.OutputRate.Value = 30;
        first.PortDirections[0].SelectedIndex = 1;
        first.OutputTimeout.Value = 1.5;
        Assert.True(await first.SaveAsync());

        var again = await Open(main);
        // Read back, the first dialog's three changes sit alongside the other dialog's break of
        // 200.
        Assert.Equal((30d, 1, 1.5, 200d), (again.OutputRate.Value, again.PortDirections[0].Raw, again.OutputTimeout.Value, again.BreakUs.Value));
        Assert.True(again.ShowAdvanced);

        // The port directions have no documented default, so they stay as they are.
        again.ShowDefaults();
        Assert.Equal((40d, 1, 0d, 177d, 16d), (again.OutputRate.Value, again.PortDirections[0].Raw, again.OutputTimeout.Value,
            again.BreakUs.Value, again.MabUs.Value));
        // The toggles' defaults: stop on port close and RDM on, full frame off.
        Assert.True(again.StopOnPortClose.Value && again.RdmEnable.Value && !again.FullFrame.Value);
        Assert.Equal("Stop", again.OutputLossAction.Choices[again.OutputLossAction.SelectedIndex]);
    }

    [Fact]
    public async Task TheSerialPortLayoutGoesLastAndTheInterfaceRestartsOnIt()
    {
        var main = window.Start();
        var settings = await Open(main);
        settings.OutputRate.Value = 25;
        settings.SerialPorts.SelectedIndex = 1;
        // Changing SerialPorts is what sets RestartsOnSave.
        Assert.True(settings.RestartsOnSave);
        Assert.True(await settings.SaveAsync());

        // The interface leaves the bus and comes back with a serial port per DMX port.
        var back = MainWindowTests.Until(() => main.SelectedDevice, d => d is not null && d.Device.Info.IsSplit)!;
        var reread = new SettingsViewModel(back.Device);
        await reread.LoadAsync();
        Assert.Equal((25d, 1), (reread.OutputRate.Value, reread.SerialPorts.Raw));
        // In split form, port B also offers Input.
        Assert.Equal(["Auto", "Input", "Output"], reread.PortDirections[1].Choices);
    }

    [Fact]
    public void RowsTellWhatChangedAndKeepTheirValuesInRange()
    {
        // Scale 0.1: the raw bytes [15, 0] read as 15, so Value is 1.5, and a 16-bit raw value
        // gives a range of 0 to 6553.5.
        var timeout = new NumberSetting(SettingKey.OutputTimeout, 0.1);
        timeout.Load([new SettingEntry(SettingKey.OutputTimeout, 0, [15, 0])]);
        Assert.Equal((1.5, 0d, 6553.5), (timeout.Value, timeout.Minimum, timeout.Maximum));
        Assert.False(timeout.IsChanged);
        timeout.Value = 12.34;
        // 12.34 / 0.1 is 123.4, which becomes raw 123 and is sent as the bytes [123, 0].
        Assert.Equal(123, timeout.Raw);
        Assert.Equal([123, 0], timeout.ChangedEntry().Value);
        timeout.Value = 99999;
        // 99999 lies above the maximum of 6553.5, so raw is held at 65535.
        Assert.Equal(65535, timeout.Raw);
        timeout.Value = double.NaN;
        // After NaN, the row reports no change from the loaded raw value.
        Assert.False(timeout.IsChanged);

        var missing = new ToggleSetting(SettingKey.FullFrame);
        // An entry that carries no value marks the setting as unavailable, and later edits to it
        // are not counted as changes.
        missing.Load([SettingEntry.Read(SettingKey.FullFrame)]);
        Assert.False(missing.IsAvailable);
        missing.Value = true;
        Assert.False(missing.IsChanged);
        Assert.True(missing.IsAtDefault);

        var stop = new ToggleSetting(SettingKey.StopOnPortClose);
        stop.Load([SettingEntry.Byte(SettingKey.StopOnPortClose, 0, 0)]);
        Assert.False(stop.IsAtDefault);
        // ShowDefault moves the toggle to its default, true, which counts as a change from the
        // loaded 0.
        stop.ShowDefault();
        Assert.True(stop.Value && stop.IsAtDefault && stop.IsChanged);

        var direction = new ChoiceSetting(SettingKey.PortDirection, 1, "Port B", [("Auto", 0), ("Output", 2)]);
        // Raw 2 maps to Output, the second choice, at index 1.
        direction.Load([SettingEntry.Byte(SettingKey.PortDirection, 1, 2)]);
        Assert.Equal((1, 2), (direction.SelectedIndex, direction.Raw));
        direction.Load([SettingEntry.Byte(SettingKey.PortDirection, 1, 1)]);
        // Raw 1 matches no choice, so SelectedIndex is -1 while Raw keeps 1 and the row stays
        // unchanged.
        Assert.Equal((-1, 1), (direction.SelectedIndex, direction.Raw));
        Assert.False(direction.IsChanged);
    }
}
