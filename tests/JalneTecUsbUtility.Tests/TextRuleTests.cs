/*
 * Checks the text rules behind the main window without a device or bus, so this class is outside
 * the serial collection. It covers ProgramActivity texts built from host statuses and message
 * rates, DurationText's uptime and age formats, and PortViewModel's texts built from successive
 * PortStatus samples. Host and Port build status records with fixed fields, so each test varies
 * only the flags it names.
 */
using JalneTec.UsbUtility.Device.Protocol;
using JalneTec.UsbUtility.ViewModels;

namespace JalneTec.UsbUtility.Tests;

/// <summary>The rules the main window's texts rest on.</summary>
public sealed class TextRuleTests
{
    /// <summary>
    /// Only open, the message count and the active flag vary; a null active flag means the device
    /// gives none.
    /// </summary>
    private static HostStatus Host(bool open = false, bool? active = null, uint messages = 0) =>
        new(open, false, 1, 40, 0, 0, messages, 0, active);

    private static PortStatus Port(bool sending = false, bool receiving = false, bool testing = false,
        uint? hostFrames = null, TimeSpan? age = null, uint frames = 0) =>
        new(PortMode.Output, PortDirection.Auto, 512, 7, frames, frames, 2, 513, sending, receiving, age, testing, false, 0, 0, hostFrames);

    [Fact]
    public void ProgramActivityFallsBackOnTheRateWhereTheDeviceGivesNoActiveFlag()
    {
        // Five hosts but four rates, so host 4 has no rate and its text rests on its active flag
        // alone. Host 0 is open at 12.6 messages/s, shown as 13. Host 1 has no flag, so its rate
        // of 3 marks it sending. Host 2's false flag wins over its rate of 5. Host 3's rate of 0
        // means not sending.
        var status = new DeviceStatus(false, TimeSpan.Zero, [Host(open: true), Host(), Host(active: false), Host(), Host(active: true)], []);
        var programs = ProgramActivity.From(status, [12.6, 3, 5, 0]);

        Assert.Equal(["A program has the serial port open (13 messages/s)", "A program is sending (3 messages/s)",
            "No program is using it", "No program is sending", "A program is sending"], programs.Hosts.Select(h => h.Text));
        Assert.Equal([true, true, false, false, true], programs.Hosts.Select(h => h.Active));
        Assert.Null(programs.Hosts[4].MessagesPerSecond);
        Assert.True(programs.AnyActive);
        // The empty activity has nothing for any port.
        Assert.Null(ProgramActivity.None.ForPort(0));
        Assert.False(ProgramActivity.None.ActiveForPort(0));
    }

    [Fact]
    public void DurationsReadInTheirLargestUnits()
    {
        // Uptime keeps its two largest units: 36 h reads as 1 d 12 h, and 2:05:09 drops its
        // seconds.
        Assert.Equal("1 d 12 h", DurationText.Uptime(TimeSpan.FromHours(36)));
        Assert.Equal("2 h 5 min", DurationText.Uptime(new TimeSpan(2, 5, 9)));
        Assert.Equal("3 min 4 s", DurationText.Uptime(new TimeSpan(0, 3, 4)));
        // Ago uses a single unit: milliseconds below a second, seconds with one decimal, then
        // minutes and hours.
        Assert.Equal("250 ms", DurationText.Ago(TimeSpan.FromMilliseconds(250)));
        Assert.Equal("12.5 s", DurationText.Ago(TimeSpan.FromSeconds(12.5)));
        Assert.Equal("30 min", DurationText.Ago(TimeSpan.FromMinutes(30)));
        Assert.Equal("3 h", DurationText.Ago(TimeSpan.FromHours(3)));
    }

    [Fact]
    public void PortTextsFollowItsActivityAndWhetherItCanReceive()
    {
        var input = new PortViewModel(1, canReceive: true);
        Assert.Equal("Port B", input.Name);
        // Two samples one second apart, with 100 and then 140 frames, give the rate 40.0/s shown
        // in ReceivedText.
        input.Apply(Port(receiving: true, age: TimeSpan.FromMilliseconds(40), frames: 100), TimeSpan.FromSeconds(1));
        input.Apply(Port(receiving: true, age: TimeSpan.FromMilliseconds(40), frames: 140), TimeSpan.FromSeconds(2));
        Assert.Equal("Receiving", input.ActivityText);
        // Shows the reported mode, Output, next to the auto direction setting.
        Assert.Equal("Output (setting: auto)", input.ModeText);
        Assert.Equal("140  (40.0/s)", input.ReceivedText);
        Assert.Equal("40 ms ago (512 channels)", input.LastReceivedText);
        Assert.Contains("test send", input.FromComputerHint);

        var output = new PortViewModel(0, canReceive: false);
        // Testing outranks sending and receiving in ActivityText. A port that can't receive shows
        // no received counts even when the receiving flag is set.
        output.Apply(Port(sending: true, receiving: true, testing: true, hostFrames: 5), TimeSpan.FromSeconds(1));
        Assert.Equal("Sending a test", output.ActivityText);
        Assert.Equal("5", output.FromComputerText);
        Assert.DoesNotContain("test send", output.FromComputerHint);
        Assert.Equal("No input on this port", output.ReceivedText);
        Assert.Equal("–", output.LastReceivedText);
        // Without testing, the two flags read as 'Sending and receiving'.
        output.Apply(Port(sending: true, receiving: true), TimeSpan.FromSeconds(2));
        Assert.Equal("Sending and receiving", output.ActivityText);

        // A serial port name gives the port its own serial port; null clears it and the name shows
        // '–'.
        output.ApplyProgram("ttyACM1", "A program is sending");
        Assert.True(output.HasOwnSerialPort);
        output.ApplyProgram(null, null);
        Assert.False(output.HasOwnSerialPort);
        Assert.Equal("–", output.SerialPortName);
    }
}
