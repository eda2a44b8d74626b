namespace JalneTec.UsbUtility.Device;

using JalneTec.UsbUtility.Device.Protocol;

/// <summary>
///   Test levels sent to a port, and sent again regularly until <see cref="StopAsync"/> is called.
/// </summary>
public sealed class TestSender : IAsyncDisposable
{
    private readonly MonitorDevice device;

    public TestSender(MonitorDevice device, int port, TimeSpan? resendInterval = null)
    {
        this.device = device;
        this.Port = port;
        // By default the levels are resent at half the keepalive interval, so one late tick still
        // arrives before the test lapses.
        this.ResendInterval = resendInterval ?? MonitorRequest.TestSendKeepalive / 2;
    }

    /// <summary>The port the test is sent on.</summary>
    public int Port { get; }

    /// <summary>How often the levels are sent again while they do not change.</summary>
    public TimeSpan ResendInterval { get; }

    public bool IsSending => this.resending is not null;

    /// <summary>
    ///   Raised with the reason when the test stops without having been asked to.
    /// </summary>
    public event EventHandler<string>? Ended;

    /// <summary>
    ///   Sends <paramref name="levels"/> on the port, and starts sending them again regularly.
    /// </summary>
    public async Task SendAsync(byte[] levels, CancellationToken cancellationToken = default)
    {
        // The levels are copied, so a caller that changes its array does not change what is
        // resent.
        this.levels = levels.ToArray();
        if (!await this.SendCurrentAsync(cancellationToken).ConfigureAwait(false))
        {
            return; // Stopped meanwhile: resending would undo the stop
        }

        // Once the test has stopped, it never starts resending again.
        if (this.resending is null && !this.finished)
        {
            this.resending = new CancellationTokenSource();
            // This is fire and forget. ResendAsync catches the MonitorExceptions itself and ends
            // the test.
            _ = this.ResendAsync(this.resending.Token);
        }
    }

    public async Task StopAsync()
    {
        // Only the first stop sends the stop request. Later calls only cancel any resending.
        bool first = !this.finished;
        this.finished = true; // anything still paused in SendAsync's wait does nothing when it is let go
        this.StopResending();
        if (!first)
        {
            return;
        }

        // Under the same gate as a send: a resend already past its tick's checks would otherwise land after this, and leave
        // the port saying something nobody asked for.
        await this.sendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await this.device.StopTestSendAsync(this.Port).ConfigureAwait(false);
        }
        catch (MonitorException)
        {
            // The device may already have gone
        }
        finally
        {
            this.sendGate.Release();
        }
    }

    public async ValueTask DisposeAsync() => await this.StopAsync().ConfigureAwait(false);

    /// <summary>
    ///   Sends the current levels, unless the test has been stopped.
    /// </summary>
    private async Task<bool> SendCurrentAsync(CancellationToken cancellationToken)
    {
        await this.sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (this.finished)
            {
                return false; // Stopped while this send was waiting for its turn
            }

            // This runs inside the gate, so StopAsync's stop request cannot come between the check
            // and the send.
            await this.device.TestSendAsync(this.Port, this.levels, cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            this.sendGate.Release();
        }
    }

    /// <summary>
    ///   Sends the levels again on every tick until cancelled, and ends the test when the device
    ///   refuses or has gone.
    /// </summary>
    private async Task ResendAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(this.ResendInterval);
        try
        {
            // Finished also ends a loop whose source a racing stop never saw.
            while (!this.finished && await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                // A refused or failed send leaves the loop and ends the test in the handlers
                // below.
                await this.SendCurrentAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped
        }
        catch (MonitorRequestRefusedException)
        {
            this.End("A program started using the device, so the test stopped.");
        }
        catch (DeviceDisconnectedException)
        {
            this.End("The device is gone, so the test stopped.");
        }
        catch (MonitorException ex)
        {
            this.End("The test stopped: " + ex.Message);
        }
    }

    private void End(string reason)
    {
        this.finished = true; // nothing anywhere puts a stopped test back after this
        // Ended is raised only when this call stopped the resending, not after StopAsync.
        if (this.StopResending())
        {
            this.Ended?.Invoke(this, reason);
        }
    }

    /// <returns>Whether resending was running and has now been stopped.</returns>
    private bool StopResending()
    {
        // The exchange ensures only one caller cancels the source, even when StopAsync and End
        // race.
        var cancellation = Interlocked.Exchange(ref this.resending, null);
        if (cancellation is null)
        {
            return false;
        }

        cancellation.Cancel();
        return true;
    }

    private byte[] levels = [];

    private CancellationTokenSource? resending;

    private volatile bool finished;

    private readonly SemaphoreSlim sendGate = new(1, 1);
}
