// Stand-in for Haukcode.Rdm (not served here): the RDM controller, building E1.20 requests, checking replies and running discovery.
using System.Buffers.Binary;
using Haukcode.Rdm.Packets;
using Haukcode.Rdm.Packets.Management;

namespace Haukcode.Rdm;

/// <summary>Sends RDM requests from <paramref name="controllerId"/> through <paramref name="transport"/>.</summary>
public sealed class RdmController(IRdmTransport transport, UId controllerId)
{
    private const byte StartCode = 0xCC, SubStartCode = 0x01, DiscoveryCommand = 0x10, Ack = 0x00, NackReasonType = 0x02;
    private const ulong LastUId = 0xFFFF_FFFF_FFFF;
    private byte transaction;

    /// <summary>Finds the responders on the line: binary search with DISC_UNIQUE_BRANCH, muting each one found.</summary>
    /// <param name="full">Un-mute every responder first, so all are found again rather than only the new ones.</param>
    public async Task<IReadOnlyList<UId>> DiscoverAsync(bool full, CancellationToken cancellationToken = default)
    {
        if (full) await UnMuteAllAsync(cancellationToken).ConfigureAwait(false);
        var found = new List<UId>();
        var branches = new Stack<(ulong Low, ulong High)>();
        branches.Push((0, LastUId));
        while (branches.TryPop(out var branch))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bounds = new List<byte>(12);
            AddUId(bounds, branch.Low);
            AddUId(bounds, branch.High);
            var heard = await SendAsync(Build(UId.Broadcast, DiscoveryCommand, RdmParameters.DiscUniqueBranch, bounds), true, cancellationToken).ConfigureAwait(false);
            if (heard.Kind is not (RdmTransportResult.Kinds.Heard or RdmTransportResult.Kinds.Reply) || heard.Data.Length == 0) continue;

            // One clean answer from a responder that then mutes: found, and the branch is asked again for the others.
            if (Decode(heard.Data) is { } id && id.Value >= branch.Low && id.Value <= branch.High && await MuteAsync(id, cancellationToken).ConfigureAwait(false))
            {
                if (!found.Contains(id)) found.Add(id);
                branches.Push(branch);
            }
            else if (branch.Low < branch.High)
            {
                // A collision: split the branch.
                var middle = branch.Low + (branch.High - branch.Low) / 2;
                branches.Push((middle + 1, branch.High));
                branches.Push((branch.Low, middle));
            }
        }

        return found;
    }

    /// <summary>Broadcasts DISC_UN_MUTE.</summary>
    public Task UnMuteAllAsync(CancellationToken cancellationToken = default)
        => SendAsync(Build(UId.Broadcast, DiscoveryCommand, RdmParameters.DiscUnMute, []), false, cancellationToken);

    /// <summary>Sends a GET and returns its ACK reply.</summary>
    /// <exception cref="RdmNackException">The responder answered with a NACK.</exception>
    /// <exception cref="TimeoutException">Nothing answered.</exception>
    /// <exception cref="InvalidPacketException">The answer is not a valid reply.</exception>
    /// <exception cref="RdmNotSentException">The transport could not send it.</exception>
    public async Task<T> GetAsync<T>(RdmRequestPacket request, UId target, CancellationToken cancellationToken = default)
        where T : RdmPacket
    {
        var data = await TransactAsync(request, target, cancellationToken).ConfigureAwait(false);
        var reply = Activator.CreateInstance<T>();
        try
        {
            reply.ReadData(data);
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            throw new InvalidPacketException($"{request.Parameter} reply of {data.Length} bytes is too short");
        }

        return reply;
    }

    /// <summary>Sends a SET and waits for its ACK; throws as <see cref="GetAsync{T}"/> does.</summary>
    public Task SetAsync(RdmRequestPacket request, UId target, CancellationToken cancellationToken = default)
        => TransactAsync(request, target, cancellationToken);

    private Task<byte[]> TransactAsync(RdmRequestPacket request, UId target, CancellationToken cancellationToken)
    {
        var data = new List<byte>();
        request.WriteData(data);
        return TransactAsync(request.Command, request.Parameter, data, target, cancellationToken);
    }

    /// <summary>One request and its checked reply; returns the reply's parameter data.</summary>
    private async Task<byte[]> TransactAsync(byte command, RdmParameters parameter, List<byte> data, UId target, CancellationToken cancellationToken)
    {
        var packet = Build(target, command, parameter, data);
        var result = await SendAsync(packet, false, cancellationToken).ConfigureAwait(false);
        if (result.Kind is RdmTransportResult.Kinds.NoReply or RdmTransportResult.Kinds.Sent) throw new TimeoutException($"no reply from {target} to {parameter}");
        var r = result.Data;
        if (result.Kind != RdmTransportResult.Kinds.Reply || r.Length < 26 || r[0] != StartCode || r[1] != SubStartCode || r[2] < 24 || r.Length < r[2] + 2)
            throw new InvalidPacketException($"the answer to {parameter} is not an RDM packet");
        int length = r[2];
        if (Checksum(r.AsSpan(0, length)) != BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(length))) throw new InvalidPacketException("bad checksum");
        if (ReadUId(r, 3) != controllerId || ReadUId(r, 9) != target) throw new InvalidPacketException("the reply is not between this controller and the responder");
        if (r[15] != packet[15]) throw new InvalidPacketException("the reply has another transaction number");
        if (r[20] != command + 1 || BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(21)) != (ushort)parameter || 24 + r[23] > length)
            throw new InvalidPacketException($"the reply does not answer {parameter}");
        var reply = r.AsSpan(24, r[23]).ToArray();
        return r[16] switch
        {
            Ack => reply,
            NackReasonType when reply.Length >= 2 => throw new RdmNackException((NackReason)BinaryPrimitives.ReadUInt16BigEndian(reply)),
            _ => throw new InvalidPacketException($"unsupported response type {r[16]}"), // ACK_TIMER and ACK_OVERFLOW are not followed up.
        };
    }

    /// <summary>DISC_MUTE to one responder; false when it gives no valid answer.</summary>
    private async Task<bool> MuteAsync(UId id, CancellationToken cancellationToken)
    {
        try
        {
            await TransactAsync(DiscoveryCommand, RdmParameters.DiscMute, [], id, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception e) when (e is TimeoutException or InvalidPacketException or RdmNackException)
        {
            return false;
        }
    }

    private async Task<RdmTransportResult> SendAsync(byte[] packet, bool discoveryUniqueBranch, CancellationToken cancellationToken)
    {
        var result = await transport.SendAsync(packet, discoveryUniqueBranch, cancellationToken).ConfigureAwait(false);
        return result.Kind == RdmTransportResult.Kinds.NotSent ? throw new RdmNotSentException(result.Reason) : result;
    }

    /// <summary>An E1.20 request: header, parameter data and the additive checksum.</summary>
    private byte[] Build(UId target, byte command, RdmParameters parameter, List<byte> data)
    {
        var p = new List<byte>(26 + data.Count) { StartCode, SubStartCode, (byte)(24 + data.Count) };
        AddUId(p, target.Value);
        AddUId(p, controllerId.Value);
        // Transaction number, port id, message count, sub-device (root), command class, PID, PDL.
        p.AddRange([transaction++, 1, 0, 0, 0, command, (byte)((ushort)parameter >> 8), (byte)parameter, (byte)data.Count]);
        p.AddRange(data);
        var sum = Checksum(p.ToArray());
        p.AddRange([(byte)(sum >> 8), (byte)sum]);
        return [.. p];
    }

    /// <summary>A discovery response: up to 7 preamble bytes 0xFE, 0xAA, then the UID and the checksum, each byte sent as b|0xAA, b|0x55.</summary>
    private static UId? Decode(byte[] heard)
    {
        var at = 0;
        while (at < heard.Length && at < 7 && heard[at] == 0xFE) at++;
        if (at + 17 > heard.Length || heard[at] != 0xAA) return null;
        var e = heard.AsSpan(at + 1, 16);
        ulong value = 0;
        var sum = 0;
        for (var i = 0; i < 12; i++) sum += e[i];
        for (var i = 0; i < 6; i++) value = (value << 8) | Pair(e, i);
        return ((Pair(e, 6) << 8) | Pair(e, 7)) == (sum & 0xFFFF) ? UId.FromValue(value) : null;

        static uint Pair(Span<byte> e, int i) => (uint)((e[2 * i] & 0x55) | (e[2 * i + 1] & 0xAA));
    }

    private static ushort Checksum(ReadOnlySpan<byte> bytes)
    {
        var sum = 0;
        foreach (var b in bytes) sum += b;
        return (ushort)sum;
    }

    private static void AddUId(List<byte> p, ulong value)
    {
        for (var shift = 40; shift >= 0; shift -= 8) p.Add((byte)(value >> shift));
    }

    private static UId ReadUId(byte[] p, int at) => new(BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(at)), BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(at + 2)));
}
