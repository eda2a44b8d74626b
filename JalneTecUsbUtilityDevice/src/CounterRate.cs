namespace JalneTec.UsbUtility.Device;

/// <summary>
/// Converts a periodically sampled monotonic counter into a rate. A counter sample
/// has no rate, because one sample has no elapsed time; this type keeps the previous
/// sample and returns <c>null</c> for the first one. Uptime that went backwards
/// clears the rate; a counter that wrapped around is counted across the wrap.
/// </summary>
public sealed class CounterRate
{
    private uint lastCount;
    private TimeSpan lastUptime;
    private bool hasSample;

    /// <summary>
    /// The latest rate per second. <c>null</c> means either there is only one
    /// sample, or the latest sample cannot prove a rate.
    /// </summary>
    public double? Rate { get; private set; }

    /// <summary>
    /// Records a sample. Equal uptime keeps the last value; uptime that went
    /// backwards clears it without inventing data.
    /// </summary>
    public double? Add(uint count, TimeSpan uptime)
    {
        if (hasSample && uptime > lastUptime)
        {
            // unchecked lets a wrapped counter still give the true increase, e.g. last 4294967290,
            // now 5 gives 11.
            var diff = unchecked(count - lastCount);
            Rate = diff / (uptime - lastUptime).TotalSeconds;
        }
        else if (hasSample && uptime == lastUptime)
        {
            // Returns before the baseline is updated, because zero elapsed time would divide by
            // zero.
            return Rate;
        }
        else
        {
            // This is either the first sample or uptime went backwards. The sample still becomes
            // the new baseline.
            Rate = null;
        }

        lastCount = count;
        lastUptime = uptime;
        hasSample = true;
        return Rate;
    }
}
