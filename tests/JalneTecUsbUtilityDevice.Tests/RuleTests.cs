/*
 * Unit tests pin down rules the device jobs depend on: test pattern channel buffers, counter rates
 * from uptime samples, sysfs serial port lookup, UF2 boot drive info, udev rule text, UF2 image
 * checks and the mapping of libusb errors to monitor exceptions. xUnit builds a new instance for
 * each test, so each test gets its own empty temporary folder, which Dispose deletes with
 * everything in it.
 */
using JalneTec.UsbUtility.Device.Firmware;
using JalneTec.UsbUtility.Device.LibUsb;
using LibUsbDotNet;

namespace JalneTec.UsbUtility.Device.Tests;

/// <summary>The rules the jobs rest on.</summary>
public sealed class RuleTests : IDisposable {
    private readonly string folder = Directory.CreateTempSubdirectory("jalnetec-rules-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void TestPatternsFillTheirRangeOnly() {
        // The range is put in order and clamped to 1..512; the colours count from its first channel.
        var red = TestPatterns.Build(TestPattern.Red, 600, 0, 9);
        Assert.Equal([9, 0, 0, 9, 0, 0], red[..6]);
        Assert.Equal(512, red.Length);
        // 10..5 becomes 5..10; the triples are channels 5–7 and 8–10, so green lands on channels 6
        // and 9 (indexes 5 and 8), and channel 11 stays dark.
        var green = TestPatterns.Build(TestPattern.Green, 10, 5, 9);
        Assert.Equal([0, 0, 0, 0, 0, 9, 0, 0, 9, 0, 0], green[..11]);
        // Channel 4 begins a new triple as red, so only channel 3 is lit.
        Assert.Equal([0, 0, 9, 0, 0], TestPatterns.Build(TestPattern.Blue, 1, 4, 9)[..5]);
        var all = TestPatterns.Build(TestPattern.All, 3, 3, 7);
        // A sum of 7 shows that channel 3 is the only channel set.
        Assert.Equal((7, 7), (all[2], all.Sum(b => b)));
        Assert.All(TestPatterns.Build(TestPattern.Off, 1, 512, 255), b => Assert.Equal(0, b));

        // Sine: a wave of 32 channels moving at 0.5 Hz; channel 17 is half a wave behind channel 1.
        var sine = TestPatterns.Build(TestPattern.Sine, 1, 512, 200);
        // At time zero channel 1 sits at the trough, channel 17 at the peak and channel 9 halfway,
        // at 100.
        Assert.Equal((0, 200, 100), (sine[0], sine[16], sine[8]));
        // After 1 s at 0.5 Hz the wave has moved half a period, so channel 1 reaches the peak.
        Assert.Equal(200, TestPatterns.Build(TestPattern.Sine, 1, 512, 200, TimeSpan.FromSeconds(1))[0]);
        Assert.All(TestPatterns.Build(TestPattern.Sine, 1, 512, 200, TimeSpan.FromSeconds(1), sineLength: 0), b => Assert.Equal(200, b));
    }

    [Fact]
    public void CounterRateNeedsTwoSamplesAndSurvivesAWrap() {
        var rate = new CounterRate();
        Assert.Null(rate.Add(4294967290, TimeSpan.FromSeconds(1)));
        // The 32-bit counter wraps: 6 steps to 2^32 plus 5 more gives 11 in one second.
        Assert.Equal(11, rate.Add(5, TimeSpan.FromSeconds(2)));
        // The same uptime keeps the rate and the baseline.
        Assert.Equal(11, rate.Add(999, TimeSpan.FromSeconds(2)));
        // 120 over 2 s gives 60, so the baseline stayed at 5 and did not move to 999.
        Assert.Equal(60, rate.Add(125, TimeSpan.FromSeconds(4)));
        // Uptime that went back (a restart) clears the rate, and starts again from there.
        Assert.Null(rate.Add(10, TimeSpan.FromSeconds(1)));
        Assert.Null(rate.Rate);
        // 20 over 1 s, counted from the sample taken after the restart.
        Assert.Equal(20, rate.Add(30, TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public void SerialPortNamesAreFoundInSysfs() {
        // Builds a sysfs-like device folder with vendor, product and serial files and one folder
        // for each tty interface.
        void Device(string name, string serial, params string[] ttys) {
            Directory.CreateDirectory(Path.Combine(folder, name));
            File.WriteAllText(Path.Combine(folder, name, "idVendor"), "1209\n");
            File.WriteAllText(Path.Combine(folder, name, "idProduct"), "7a10\n");
            File.WriteAllText(Path.Combine(folder, name, "serial"), serial + "\n");
            foreach (string tty in ttys) Directory.CreateDirectory(Path.Combine(folder, tty));
        }
        // Matching ids but a different serial, so its ttyACM0 must never be picked.
        Device("1-1", "OTHER", "1-1:1.4/tty/ttyACM0");
        Device("1-2", "ABC", "1-2:1.0/tty/ttyACM1", "1-2:1.4/tty/ttyACM2");

        // The interface number picks the "1-2:1.N" folder, so 4 finds ttyACM2 and 0 finds ttyACM1.
        Assert.Equal("/dev/ttyACM2", SerialPortNames.FindOnLinux(folder, 0x1209, 0x7A10, "ABC", 4));
        Assert.Equal("/dev/ttyACM1", SerialPortNames.FindOnLinux(folder, 0x1209, 0x7A10, "ABC", 0));
        Assert.Null(SerialPortNames.FindOnLinux(folder, 0x1209, 0x7A10, "ABC", 2));
        Assert.Null(SerialPortNames.FindOnLinux(folder, 0x1209, 0x7A11, "ABC", 4));
        Assert.Null(SerialPortNames.FindOnLinux(Path.Combine(folder, "none"), 0x1209, 0x7A10, "ABC", 4));
        Assert.Null(new SerialPortNames().Find(0x1209, 0x7A10, "", 0));
        Assert.Null(new SerialPortNames().Find(0x1209, 0x7A10, "ABC", 2));
        // The "/dev/", "tty." and "cu." prefixes are stripped, but a bare "tty." stays as it is.
        Assert.Equal(["usbmodem1101", "usbmodem1101", "ttyACM0", "tty."],
            new[] { "/dev/tty.usbmodem1101", "cu.usbmodem1101", "/dev/ttyACM0", "tty." }.Select(SerialPortNames.ShortName));
    }

    [Fact]
    public void BootDriveNamesItsBoardFromTheFirstBoardIdLine() {
        Assert.Null(BootDrives.Read(folder));
        // The key matches "board-id" in any case, the value is trimmed and split at its first
        // colon only, and the later Board-ID line is ignored.
        File.WriteAllText(Path.Combine(folder, "INFO_UF2.TXT"), "UF2 Bootloader v3.0\nModel: Raspberry Pi RP2\n board-id : RPI-RP2:x \nBoard-ID: RP2350\n");
        Assert.Equal(new BootDrive(folder, "RPI-RP2:x"), BootDrives.Read(folder));
        File.WriteAllText(Path.Combine(folder, "INFO_UF2.TXT"), "UF2 Bootloader v3.0\n");
        // A file with no board id still gives a drive, with an empty BoardId.
        Assert.Equal("", BootDrives.Read(folder)!.BoardId);
    }

    [Fact]
    public void UdevRulesNameTheDeviceInLowerCaseHex() {
        // 0xF0 is written as four lowercase hex digits, "00f0".
        Assert.Equal("SUBSYSTEM==\"usb\", ATTRS{idVendor}==\"12ab\", ATTRS{idProduct}==\"00f0\", MODE=\"0660\", TAG+=\"uaccess\"", UdevRule.RuleLine(0x12AB, 0xF0));
        Assert.Equal("ATTRS{idVendor}==\"12ab\", ATTRS{idProduct}==\"00f0\", ENV{ID_MM_DEVICE_IGNORE}=\"1\"", UdevRule.ModemManagerLine(0x12AB, 0xF0));
        string script = UdevRule.InstallScript(0x12AB, 0xF0);
        Assert.StartsWith($"printf '%s\\n' '{UdevRule.RuleLine(0x12AB, 0xF0)}' '{UdevRule.ModemManagerLine(0x12AB, 0xF0)}' > {UdevRule.RulePath} &&", script);
        Assert.EndsWith("udevadm trigger --attr-match=idVendor=12ab --action=change", script);
        Assert.Contains($"| sudo tee {UdevRule.RulePath} && sudo udevadm control --reload-rules", UdevRule.ManualCommand(0x12AB, 0xF0));
    }

    [Fact]
    public void Uf2ImagesAreWholeBlocksWithTheirMagic() {
        var image = MonitorDeviceTests.Uf2Image();
        Assert.True(Uf2.IsUf2(image));
        Assert.False(Uf2.IsUf2([]));
        Assert.False(Uf2.IsUf2([.. image, 0]));
        // The offsets are the start, second and end magic words of the first two 512-byte blocks.
        foreach (int offset in new[] { 0, 4, 508, 512, 516, 1020 }) {
            var broken = image.ToArray();
            broken[offset] ^= 1;
            Assert.False(Uf2.IsUf2(broken), $"byte {offset}");
        }
    }

    [Theory]
    [InlineData(Error.NoDevice, typeof(DeviceDisconnectedException))]
    [InlineData(Error.Access, typeof(DevicePermissionException))]
    [InlineData(Error.Pipe, typeof(MonitorRequestRefusedException))]
    [InlineData(Error.Timeout, typeof(MonitorException))]
    public void UsbErrorsBecomeMonitorExceptions(Error error, Type expected) {
        var usb = new UsbException(error, "failed");
        var exception = LibUsbTransport.Translate(usb, "open");
        // IsType needs the exact type, so Timeout falls back to the base MonitorException.
        Assert.IsType(expected, exception);
        Assert.Same(usb, exception.InnerException);
        Assert.StartsWith("open", exception.Message);
    }
}
