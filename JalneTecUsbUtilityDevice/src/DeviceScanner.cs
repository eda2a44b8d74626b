/*
 * Polls a backend for candidate interfaces and keeps one open device per candidate key. Each Scan,
 * under the lock, enumerates candidates and drops any held device whose key vanished or that
 * reports itself disconnected. It then opens each new candidate and reads its info. A key that
 * fails is reported once and not again until it leaves the enumeration. Events are queued and
 * raised after the lock is released: removals first, then failures, then arrivals. Start repeats
 * Scan on a timer, and Dispose stops that loop before disposing devices and the backend.
 */
using JalneTec.UsbUtility.Device.Transport;

namespace JalneTec.UsbUtility.Device;

/// <summary>
/// A host-neutral enumerator for connected candidate interfaces. Each newly seen
/// interface is opened and receives an information read; events are raised
/// outside the scanner lock.
/// </summary>
public sealed class DeviceScanner : IDisposable
{
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(1);

    private readonly IMonitorBackend backend;
    private readonly TimeSpan interval;
    private readonly Lock scanGate = new();
    /// <summary>
    /// Holds only devices whose open and info read both succeeded.
    /// </summary>
    private readonly Dictionary<string, MonitorDevice> devices = [];
    /// <summary>
    /// Keys whose last attempt failed; this set keeps DeviceFailed from firing on every scan for
    /// the same key.
    /// </summary>
    private readonly HashSet<string> failed = [];

    private CancellationTokenSource? stop;
    private Task? loop;
    private bool disposed;

    public DeviceScanner(IMonitorBackend backend, TimeSpan? interval = null)
    {
        this.backend = backend;
        this.interval = interval ?? DefaultInterval;
    }

    public event EventHandler<MonitorDevice>? DeviceArrived;
    public event EventHandler<MonitorDevice>? DeviceRemoved;
    public event EventHandler<DeviceScanError>? DeviceFailed;
    public event EventHandler<Exception>? ScanFailed;

    public IReadOnlyList<MonitorDevice> Devices
    {
        get { using (scanGate.EnterScope()) return [.. devices.Values]; }
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // A second Start does nothing, so only one loop ever runs.
        if (loop is not null) return;
        stop = new CancellationTokenSource();
        var token = stop.Token;
        loop = Task.Run(async () =>
        {
            // The first tick comes one interval after Start; cancelling the token ends the loop by
            // throwing out of the wait.
            using var timer = new PeriodicTimer(interval);
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false)) Scan();
        }, token);
    }

    public void Scan()
    {
        List<MonitorDevice> arrived = [], departed = [];
        List<DeviceScanError> failures = [];
        using (scanGate.EnterScope())
        {
            // Checked inside the lock because Dispose sets the flag inside the same lock.
            if (disposed) return;
            IReadOnlyList<IMonitorCandidate> candidates;
            try { candidates = backend.Enumerate(); }
            catch (Exception ex) { ScanFailed?.Invoke(this, ex); return; }
            var present = candidates.Select(c => c.Key).ToHashSet();
            // Iterates a snapshot, since removing from the dictionary while enumerating it would
            // throw.
            foreach (var (key, device) in devices.ToList())
                if (!present.Contains(key) || !device.IsConnected)
                {
                    devices.Remove(key); device.Dispose(); departed.Add(device);
                }
            // Example: failed {A,B} and present {B,C} leave {B}, so A is reported again if it
            // reappears and fails.
            failed.IntersectWith(present);
            foreach (var candidate in candidates)
            {
                if (devices.ContainsKey(candidate.Key)) continue;
                MonitorDevice? device = null;
                try
                {
                    device = new MonitorDevice(candidate.Key, candidate.VendorId,
                        candidate.ProductId, candidate.Open());
                    device.ReadInfo();
                    devices.Add(candidate.Key, device);
                    failed.Remove(candidate.Key);
                    arrived.Add(device);
                }
                catch (Exception ex)
                {
                    // Null when the constructor or Open threw.
                    device?.Dispose();
                    if (failed.Add(candidate.Key))
                        failures.Add(new DeviceScanError(candidate.Key,
                            candidate.VendorId, candidate.ProductId, ex));
                }
            }
        }
        // Removed devices are already disposed when handlers receive them.
        foreach (var device in departed) DeviceRemoved?.Invoke(this, device);
        foreach (var error in failures) DeviceFailed?.Invoke(this, error);
        foreach (var device in arrived) DeviceArrived?.Invoke(this, device);
    }

    public void Dispose()
    {
        if (disposed) return;
        stop?.Cancel();
        // Waits at most five seconds; if the loop is still running, the disposed flag makes any
        // later Scan return early.
        try { loop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        using (scanGate.EnterScope())
        {
            disposed = true;
            foreach (var device in devices.Values) device.Dispose();
            devices.Clear();
        }
        stop?.Dispose(); backend.Dispose();
    }
}

public sealed record DeviceScanError(string Key, ushort VendorId, ushort ProductId,
    Exception Error);
