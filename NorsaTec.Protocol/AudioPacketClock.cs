namespace NorsaTec.Protocol;

/// <summary>
/// Timestamp tracker for an audio stream.
///
/// An audio packet covers many frames, so it cannot carry one arrival time: the
/// stamp belongs to the first sample in it. This turns an approximate arrival
/// time into stamps that are dense and evenly spaced, which is what a sample
/// sequence needs to play back faithfully at 48 000 samples a second.
/// </summary>
public sealed class AudioPacketClock
{
    /// <summary>
    /// How far the estimate may drift from a measurement before the clock starts
    /// over from that measurement. A gap like that is a discontinuity in the
    /// capture, and papering over it would only time the rest of it incorrectly.
    /// </summary>
    public const long ReanchorThresholdNs = 20_000_000;

    private readonly int _sampleRate;
    private bool _anchored;
    private long _anchorNs;
    private long _received;
    private long _stamped;

    public AudioPacketClock(int sampleRate = ProtocolConstants.OpusSampleRate)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        _sampleRate = sampleRate;
    }

    public int Reanchors { get; private set; }

    /// <summary>
    /// The capture reports the time at the end of a block, so the block's length is subtracted to
    /// reach its first sample. For example, 480 frames at 48 000 Hz moves the time 10 ms earlier.
    /// </summary>
    public static long FirstSampleNs(long callbackNs, int framesInBlock, int sampleRate)
        => callbackNs - SamplesToNs(framesInBlock, sampleRate);

    /// <summary>
    /// Multiplying before dividing keeps fractions of a sample, so 480 samples at 48 000 Hz give
    /// exactly 10 000 000 ns. A rate of zero or less yields 0 rather than throwing.
    /// </summary>
    public static long SamplesToNs(long samples, int sampleRate)
        => sampleRate > 0 ? samples * 1_000_000_000L / sampleRate : 0;

    /// <summary>
    /// Record what the capture measured for a block and how many frames it holds.
    /// The first measurement after the clock restarts becomes the anchor.
    /// </summary>
    public void OnBlock(long measuredFirstSampleNs, int frames)
    {
        if (!_anchored)
        {
            _anchored = true;
            _anchorNs = measuredFirstSampleNs;
            _received = 0;
            _stamped = 0;
        }
        else if (Math.Abs(_anchorNs + SamplesToNs(_received, _sampleRate) - measuredFirstSampleNs) > ReanchorThresholdNs)
        {
            // Re-anchor, but keep the samples that have not been stamped yet in
            // front of the new measurement.
            var unstamped = Math.Max(0, _received - _stamped);
            _anchorNs = measuredFirstSampleNs - SamplesToNs(unstamped, _sampleRate);
            _received = unstamped;
            _stamped = 0;
            Reanchors++;
        }

        // Negative frame counts add nothing.
        _received += Math.Max(0, frames);
    }

    /// <summary>
    /// The stamp for a packet of this many samples, then advance past it.
    /// </summary>
    public ulong Stamp(int samples)
    {
        var stamp = _anchorNs + SamplesToNs(_stamped, _sampleRate);
        _stamped += Math.Max(0, samples);
        // A stamp before zero is clamped to 0 so the cast to ulong cannot wrap to a huge value.
        return (ulong)Math.Max(0, stamp);
    }

    public void Reset()
    {
        _anchored = false;
        _received = 0;
        _stamped = 0;
    }
}
