using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using JalneTec.UsbUtility.Device;
using JalneTec.UsbUtility.Device.Protocol;

namespace JalneTec.UsbUtility.ViewModels;

/// <summary>What the levels pane can say about one port's most recent frame.</summary>
public sealed record LevelsView(int Port, FrameKind Kind, byte[]? Values, string Message, string Detail, bool IsLive);

/// <summary>The live levels pane: a graph of one port's most recent frame.</summary>
/// <remarks>
/// <see cref="PollAsync"/> and <see cref="Describe"/> can run on a background thread; the selected
/// port and kind are volatile so they can be read there, and <see cref="Show"/> applies a poll to
/// the observable properties.
/// </remarks>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed partial class LevelsPaneViewModel(MonitorDevice device) : ObservableObject
{
    private readonly MonitorDevice device = device;
    private volatile int port;

    /// <summary>The <see cref="FrameKind"/> to poll: an output port's output, or an input port's input.</summary>
    private volatile int kind;

    /// <summary>Which ports transmit and which receive, so a DMX-capable port reads as whichever way round it is working.</summary>
    private IReadOnlyList<PortStatus>? portStatus;

    /// <summary>The channel values to graph, or null when there is nothing to read.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasValues), nameof(HasNoValues))]
    public partial byte[]? Values { get; private set; }

    /// <summary>What the last poll said (or "Reading…" before the first one comes back).</summary>
    [ObservableProperty] public partial string Message { get; private set; } = "Reading…";

    /// <summary>
    /// The direction and mode of the poll, and how old the frame is, for the pane's subtitle (e.g.
    /// "Output · 512 channels · start code 0 · frame #18 · sending", or "Received · 512 channels · start code 0 ·
    /// frame #18 · 12 ms ago" / "· no signal now" for an input); or <c>""</c> when there is nothing to graph.
    /// </summary>
    [ObservableProperty] public partial string Detail { get; private set; } = "";

    /// <summary>False when the port is not sending or receiving now: the graph shows the last frame there was, faded, instead of disappearing.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Opacity))] public partial bool IsLive { get; private set; } = true;

    /// <summary>Whether there is a graph to show.</summary>
    public bool HasValues => Values != null;

    /// <summary>Whether there is nothing to graph: reading, or the last poll did not get any levels back.</summary>
    public bool HasNoValues => Values == null;

    /// <summary>How solid the graph is: solid while the levels are live, faded once the port is not sending or receiving.</summary>
    public double Opacity => IsLive ? 1 : 0.4;

    /// <summary>Starts reading that port, showing a placeholder while the next frame arrives.</summary>
    public void ChangePort(int port)
    {
        // Negative port numbers are clamped to 0 rather than rejected.
        this.port = Math.Max(0, port);
        // Kind is worked out again whenever the port changes, because the same status can mean
        // output for one port and input for another.
        kind = (int)KindFor(this.port);
        Clear();
    }

    /// <summary>Applies a new hardware status poll; when the port is one this device both sends and receives, that flips the kind.</summary>
    public void ApplyStatus(IReadOnlyList<PortStatus> ports)
    {
        portStatus = ports;
        int newKind = (int)KindFor(port);
        // A repeated status that leaves the kind as it was keeps the current graph; only a real
        // flip clears it to the placeholder.
        if (newKind != kind)
        {
            kind = newKind;
            Clear();
        }
    }

    /// <summary>Asks the device for the named port's most recent output or input frame.</summary>
    public async Task<LevelsView> PollAsync(CancellationToken cancellationToken)
    {
        // Snapshot port and kind once, so the request and the LevelsView it returns name the same
        // selection even if ChangePort or ApplyStatus changes the fields during the await.
        var (p, k) = (port, (FrameKind)kind);
        var frame = await device.GetFrameAsync(p, k, cancellationToken).ConfigureAwait(false);
        return Describe(p, k, frame);
    }

    /// <summary>Draws a poll that arrived, unless the selection moved on before it did; an input poll for a port that is now an output is dropped with it.</summary>
    public void Show(LevelsView view)
    {
        // A poll started before the selection changed comes back tagged with the old port or kind;
        // drawing it would put another port's levels, or the wrong direction, under the new
        // heading.
        if (view.Port != port || view.Kind != (FrameKind)kind)
        {
            return;
        }
        Values = view.Values;
        IsLive = view.IsLive;
        Message = view.Message;
        Detail = view.Detail;
    }

    /// <returns>What to say about <paramref name="frame"/>, the latest output or input frame of <paramref name="port"/>.</returns>
    public static LevelsView Describe(int port, FrameKind kind, DmxFrame frame)
    {
        string letter = PortViewModel.PortLetter(port);
        bool sending = kind == FrameKind.Output;
        if (!frame.HasFrame)
        {
            string message = sending
                ? $"Port {letter} has no output frame: no program has sent it DMX since the device started."
                : $"Port {letter} is an input and hasn't received any DMX since the device started. Connect a DMX source to it to see its levels.";
            // With no frame the view counts as live, so the message is not faded.
            return new LevelsView(port, kind, null, message, "", true);
        }
        // Start code 0xcc is 204, the RDM start code, so the data is an RDM packet, not channel
        // levels, and nothing is graphed.
        if (frame.StartCode == MonitorDevice.RdmStartCode)
        {
            string received = frame.Age is { } age ? " " + DurationText.Ago(age) + " ago" : "";
            string message = sending
                ? $"The last packet port {letter} sent was RDM (start code 204, {frame.Data.Length} bytes), not DMX levels."
                : $"The last packet port {letter} received{received} was RDM (start code 204, {frame.Data.Length} bytes), not DMX levels.";
            return new LevelsView(port, kind, null, message, "", true);
        }
        // The channels are copied into their own array, so the view keeps these values even after
        // the device reuses its buffer.
        byte[] values = frame.Channels.ToArray();
        string detail = sending
            ? $"Output · {values.Length} channels · start code {frame.StartCode} · frame #{frame.Sequence:N0}"
              + (frame.Sending ? " · sending" : " · not sending now (the last frame sent)")
            : $"Received · {values.Length} channels · start code {frame.StartCode} · frame #{frame.Sequence:N0}"
              + (frame.Age is { } receivedAge ? " · " + DurationText.Ago(receivedAge) + " ago" : "")
              + (frame.Receiving ? "" : " · no signal now");
        // Liveness follows the direction: an output is live while sending, an input while
        // receiving; otherwise the last frame is shown faded.
        return new LevelsView(port, kind, values, "", detail, sending ? frame.Sending : frame.Receiving);
    }

    /// <summary>The output kind for an output port's latest output frame, the input kind for an input port's latest input frame.</summary>
    private FrameKind KindFor(int port)
    {
        // Ports that cannot receive, and any port before the first status poll or beyond the
        // reported list, are read as outputs.
        if (!device.Info.PortCanReceive(port) || portStatus == null || port >= portStatus.Count)
        {
            return FrameKind.Output;
        }
        var status = portStatus[port];
        // Output mode always polls the output and Input mode always the input; any other mode follows
        // the reported direction.
        return status.Mode switch
        {
            PortMode.Output => FrameKind.Output,
            PortMode.Input => FrameKind.Received,
            _ => status.Direction == PortDirection.Input ? FrameKind.Received : FrameKind.Output,
        };
    }

    /// <summary>Leaves nothing to graph and a placeholder to show.</summary>
    private void Clear()
    {
        // Values goes null first, so HasValues and HasNoValues flip and the placeholder appears in
        // place of the graph.
        Values = null;
        Detail = "";
        Message = "Reading…";
    }
}
