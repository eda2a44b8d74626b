/*
 * Feeds hand-built byte arrays straight to MonitorParser to cover what the simulated interface
 * never sends: replies whose declared sizes don't fit, older protocol layouts, records longer than
 * the parser reads, and the setting and RDM-result encodings. Most replies here open with their
 * header length, followed by record sizes and counts. The parser steps over records by their
 * declared size. Reply pads a few head bytes with zeros to a chosen length, so each case states
 * only the fields it needs.
 */
using JalneTec.UsbUtility.Device.Protocol;

namespace JalneTec.UsbUtility.Device.Tests;

/// <summary>The parts of the wire format the simulated interface does not send: error paths and other layouts.</summary>
public class ProtocolRuleTests {
    /// <summary>A reply of <paramref name="length"/> bytes starting with <paramref name="head"/>, zero after it.</summary>
    private static byte[] Reply(int length, params byte[] head) {
        var reply = new byte[length];
        head.CopyTo(reply, 0);
        return reply;
    }

    /// <summary>
    /// For the version-10 status, the head reads header length, host record size, port record size,
    /// host count and port count. That needs 12 + 20 + 36 = 68 bytes, so 67 falls short. The
    /// version-9 head has header length, port record size and port count, so 19 + 28 = 47 against
    /// 46.
    /// </summary>
    public static TheoryData<string, byte[]> Malformed => new() {
        { "info", [] },
        { "info", Reply(9, 9) },                      // header under its minimum
        { "info", Reply(10, 12) },                    // header longer than the reply
        { "status10", Reply(12, 12, 20, 36, 0, 0) },  // no host record
        { "status10", Reply(31, 12, 19, 36, 1, 0) },  // host records too small
        { "status10", Reply(67, 12, 20, 35, 1, 1) },  // port records too small
        { "status10", Reply(67, 12, 20, 36, 1, 1) },  // a byte short of its records
        { "status9", Reply(46, 19, 27, 1) },          // port records too small
        { "status9", Reply(46, 19, 28, 1) },          // a byte short of its record
        { "frame", Reply(20, 16, 0, 0, 1, 5) },       // 5 bytes of frame, 4 there
        { "rdm", Reply(8, 6, 2, 0, 0, 3) },           // 3 bytes of data, 2 there
        { "health", Reply(10, 3, 3, 1) },             // entry headers too small
        { "health", Reply(9, 3, 4, 1, 1, 0, 1, 3) },  // text past the end
        { "health", Reply(7, 3, 4, 2, 1, 0, 1, 0) },  // second entry header past the end
    };

    [Theory]
    [MemberData(nameof(Malformed))]
    public void MalformedRepliesAreRefused(string parser, byte[] reply) {
        // Any name other than the five listed goes to ParseHealth, which covers the "health"
        // cases.
        Action parse = parser switch {
            "info" => () => MonitorParser.ParseInfo(reply),
            "status10" => () => MonitorParser.ParseStatus(reply, 10),
            "status9" => () => MonitorParser.ParseStatus(reply, 9),
            "frame" => () => MonitorParser.ParseFrame(reply),
            "rdm" => () => MonitorParser.ParseRdmResult(reply),
            _ => () => MonitorParser.ParseHealth(reply),
        };
        // Assert.Throws wants exactly this type, so a stray exception of another type from reading
        // past the end also fails the case.
        Assert.Throws<MonitorFormatException>(parse);
    }

    [Fact]
    public void InfoStringsCutShortAndOldProtocolsHaveOneHost() {
        // Protocol 9 says nothing of hosts; "1.2" fits, the board's 5 bytes are cut at 3, the rest are missing.
        byte[] reply = [10, 9, 2, 2, 0, 1, 2, 0, 4, 0, 3, (byte)'1', (byte)'.', (byte)'2', 5, (byte)'p', (byte)'i', (byte)'c'];
        var info = MonitorParser.ParseInfo(reply);
        Assert.Equal((9, 2, (ushort)0x100, (ushort)2, MonitorCapabilities.Rdm, 1), (info.ProtocolVersion, info.PortCount, info.FirmwareNumber, info.DeviceId, info.Capabilities, info.HostCount));
        Assert.Equal(("1.2", "pic", "", ""), (info.FirmwareVersion, info.Board, info.Product, info.SerialNumber));
        Assert.False(info.PortCanRdm(1, null));
        // A version-10 reply whose header is a bare 10 bytes also reads as one host.
        Assert.Equal(1, MonitorParser.ParseInfo(Reply(10, 10, 10, 2, 0)).HostCount);
        Assert.Equal("(USB)", (info with { Product = "(USB)" }).DisplayName);
    }

    [Fact]
    public void StatusV10StepsOverLongerRecordsAndShorterPortsHaveNoHostFrames() {
        // Two 24-byte host records and one 36-byte port record after a 14-byte header.
        var reply = Reply(14 + 48 + 36, 14, 24, 36, 2, 1, 4 | 16);
        // Uptime 1500 at header byte 8, read as milliseconds.
        BitConverter.TryWriteBytes(reply.AsSpan(8), 1500u);
        // Flags of the second host record, which starts at 14 + 24 = 38; they set SerialPortOpen
        // and SendOnChange.
        reply[14 + 24] = 1 | 2;
        // Message count 77 at +8, and an all-ones value at +16 that the parser reads as no message
        // age.
        BitConverter.TryWriteBytes(reply.AsSpan(14 + 24 + 8), 77u);
        BitConverter.TryWriteBytes(reply.AsSpan(14 + 24 + 16), 0xFFFFFFFFu);
        // The port record starts at 14 + 48 = 62: byte 62 is its mode, 64 its host and 65 its
        // flags.
        reply[62] = (byte)PortMode.Input;
        (reply[64], reply[65]) = (1, 2 | 4);
        var status = MonitorParser.ParseStatus(reply, 10);
        Assert.Equal((true, true, TimeSpan.FromMilliseconds(1500)), (status.Identifying, status.HealthProblems, status.Uptime));
        Assert.Equal((true, true, 77u, (TimeSpan?)null), (status.Hosts[1].SerialPortOpen, status.Hosts[1].SendOnChange, status.Hosts[1].Messages, status.Hosts[1].MessageAge));
        var port = status.Ports.Single();
        // The 36-byte port record has no host-frame count, so HostFrames is null.
        Assert.Equal((PortMode.Input, 1, true, true, false, (uint?)null), (port.Mode, port.Host, port.Receiving, port.Rdm, port.Sending, port.HostFrames));
        // Port 0 names host 1, so HostFor(0) hands back the second host record.
        Assert.Same(status.Hosts[1], status.HostFor(0));
    }

    [Fact]
    public void StatusV9MakesOneHostOutOfTheDeviceFigures() {
        // A 24-byte header with two 32-byte port records; byte 3 carries flags.
        var reply = Reply(24 + 2 * 32, 24, 32, 2, 1 | 8);
        // Uptime 2000 ms at 4, message count 5 at 8, and output rate, break and MAB times at 16 to
        // 18. All of them are carried into the one host.
        BitConverter.TryWriteBytes(reply.AsSpan(4), 2000u);
        BitConverter.TryWriteBytes(reply.AsSpan(8), 5u);
        (reply[16], reply[17], reply[18]) = (40, 100, 12);
        // Byte 22 of the second port record, at 24 + 32 + 22, sets its Testing flag. Its
        // other-packet count sits at +28.
        reply[24 + 32 + 22] = 8;
        BitConverter.TryWriteBytes(reply.AsSpan(24 + 32 + 28), 9u);
        var status = MonitorParser.ParseStatus(reply, 9);
        var host = status.Hosts.Single();
        // PortMask 3 covers both ports, since the single host owns every port.
        Assert.Equal((true, 3, (byte)40, (byte)100, (byte)12, 5u, (bool?)true, (TimeSpan?)TimeSpan.Zero),
            (host.SerialPortOpen, host.PortMask, host.OutputRate, host.BreakTime, host.MabTime, host.Messages, host.Active, host.MessageAge));
        Assert.Equal((TimeSpan.FromSeconds(2), true, 9u), (status.Uptime, status.Ports[1].Testing, status.Ports[1].OtherPackets));

        // A 19-byte header knows nothing of the host's activity.
        var old = MonitorParser.ParseStatusV9(Reply(19, 19, 0, 0));
        Assert.Equal(((bool?)null, (TimeSpan?)null, 0), (old.Hosts[0].Active, old.Hosts[0].MessageAge, old.Ports.Count));
    }

    [Fact]
    public void FrameWithoutItsDataFlagIsEmpty() {
        // Header 16, kind 1 (Received), port 3, flags 4 and a length of 200. Without the data flag
        // the frame is empty and its start code is 0.
        var frame = MonitorParser.ParseFrame(Reply(16, 16, 1, 3, 4, 200));
        Assert.Equal((FrameKind.Received, 3, false, true, false, (byte)0), (frame.Kind, frame.Port, frame.Sending, frame.Receiving, frame.HasFrame, frame.StartCode));
        Assert.True(frame.Channels.IsEmpty);
    }

    [Fact]
    public void HealthSkipsLongerEntryHeaders() {
        // Header 3, 6-byte entry heads, 2 entries. The last two bytes of each head (9, 9) are
        // skipped. The first entry has code 1, severity 2 and the 2-byte text "hi"; the second has
        // code 7, severity 0 and no text.
        byte[] reply = [3, 6, 2, 1, 0, 2, 2, 9, 9, (byte)'h', (byte)'i', 7, 0, 0, 0, 9, 9];
        var problems = MonitorParser.ParseHealth(reply);
        Assert.Equal([(1, HealthSeverity.Error, "hi", true), (7, HealthSeverity.Info, "", false)],
            problems.Select(p => ((int)p.Code, p.Severity, p.Text, p.IsError)));
    }

    [Fact]
    public void SettingEntriesRoundTripAndPartialEntriesAreDropped() {
        // BreakUs 300 encodes as key 9, index 0, length 2, then 44 and 1 (44 + 1 × 256 = 300). A
        // read of PortDirection index 1 encodes as key 1, index 1, length 0.
        var bytes = MonitorParser.EncodeEntries([SettingEntry.UInt16(SettingKey.BreakUs, 0, 300), SettingEntry.Read(SettingKey.PortDirection, 1)]);
        Assert.Equal([9, 0, 2, 44, 1, 1, 1, 0], bytes);
        // One leading byte comes before the entries. The trailing 4, 0, 2, 1 claims two value
        // bytes but has one, so it is dropped, while the zero-length entry reads back as missing.
        var entries = MonitorParser.ParseSettings([1, .. bytes, 4, 0, 2, 1]);
        Assert.Equal([(9, 0, 300, false), (1, 1, 0, true)], entries.Select(e => ((int)e.Key, (int)e.Index, e.IntValue, e.IsMissing)));
        // A 256-byte value cannot be encoded, a read entry takes no value, and a one-byte entry
        // refuses 256.
        Assert.Throws<ArgumentException>(() => MonitorParser.EncodeEntries([new SettingEntry(1, 0, new byte[256])]));
        Assert.Throws<InvalidOperationException>(() => SettingEntry.Read(1).WithValue(1));
        Assert.Throws<OverflowException>(() => SettingEntry.Byte(4, 0, 1).WithValue(256));
    }

    [Fact]
    public void RdmResultCarriesItsData() {
        // Seven-byte header, then the two data bytes 0xAA and 0x55; the 0xFF inside the header is
        // not part of the data.
        var result = MonitorParser.ParseRdmResult([7, 2, 3, 2, 2, 0, 0xFF, 0xAA, 0x55]);
        Assert.Equal((RdmResultState.Finished, RdmOutcome.Heard, RdmRequestKind.Discovery), (result.State, result.Outcome, result.Kind));
        Assert.Equal([0xAA, 0x55], result.Data);
    }
}
