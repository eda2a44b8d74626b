namespace JalneTec.UsbUtility.Device;

using System;

public enum TestPattern {
    All = 0,
    Red = 1,
    Green = 2,
    Blue = 3,
    Sine = 4,
    Off = 5,
}

/// <summary>
///   Test levels for the channels of a DMX port.
/// </summary>
public static class TestPatterns
{
    public const int Channels = 512;

    /// <summary>
    ///   The levels of all channels for <paramref name="pattern"/> over the channels from
    ///   <paramref name="from"/> to <paramref name="to"/>; the rest are zero.
    /// </summary>
    /// <remarks>
    ///   The range may be given in either order, and is clamped to 1..512.
    ///   <para>
    ///     Red, green and blue light the first, second and third channel of every three in the range.
    ///   </para>
    ///   <para>
    ///     Sine moves each channel between zero and <paramref name="level"/>, at
    ///     <paramref name="sineHertz"/> cycles a second at <paramref name="time"/>, with a wave
    ///     <paramref name="sineLength"/> channels long across the range.
    ///   </para>
    /// </remarks>
    public static byte[] Build(
        TestPattern pattern,
        int from,
        int to,
        byte level,
        TimeSpan time = default,
        double sineHertz = 0.5,
        int sineLength = 32)
    {
        // From and to are ordered first and then clamped. For example, (600, 0) becomes 1..512.
        int first = Math.Clamp(Math.Min(from, to), 1, Channels);
        to = Math.Clamp(Math.Max(from, to), 1, Channels);
        from = first;
        var levels = new byte[Channels];
        for (int channel = from; channel <= to; channel++)
        {
            // The slot counts from the start of the range, so the colour pattern always begins on
            // red at the first channel.
            int slot = channel - from;
            levels[channel - 1] = pattern switch
            {
                TestPattern.All => level,
                TestPattern.Red => slot % 3 == 0 ? level : (byte)0,
                TestPattern.Green => slot % 3 == 1 ? level : (byte)0,
                TestPattern.Blue => slot % 3 == 2 ? level : (byte)0,
                TestPattern.Sine =>
                    Sine(level, time.TotalSeconds * sineHertz - (sineLength > 0 ? (double)slot / sineLength : 0)),
                _ => (byte)0, // TestPattern.Off
            };
        }

        return levels;
    }

    private static byte Sine(byte level, double waves)
        => (byte)Math.Round(level * (0.5 - 0.5 * Math.Cos(2 * Math.PI * waves)));
}
