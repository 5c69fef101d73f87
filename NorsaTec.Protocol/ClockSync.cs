/*
 * Clock arithmetic for keeping a client in step with the server. Each ping and pong pair gives a
 * four-timestamp ClockObservation, and ClockFilter keeps the latest few and trusts the one with
 * the shortest round trip. SyncAdvisor smooths measured end-to-end latency into a playback delay,
 * and JitterPlanner decides when a frame is due.
 */
using System.Diagnostics;

namespace NorsaTec.Protocol;

public static class ServerClock
{
    public static long NowNs()
    {
        var ticks = Stopwatch.GetTimestamp();
        var frequency = Stopwatch.Frequency;
        // Splits ticks into whole seconds and a remainder before scaling, so ticks times 1e9
        // cannot overflow. At 10 MHz, 25,000,000 ticks give 2e9 + 5e8 = 2.5e9 ns.
        return ticks / frequency * 1_000_000_000L + (ticks % frequency) * 1_000_000_000L / frequency;
    }

    public static long From100Ns(long value100Ns) => value100Ns * 100L;
}

public readonly record struct ClockObservation(uint Sequence, long T0, long T1, long T2, long T3)
{
    /// <summary>
    /// T0 and T3 are client send and receive, T1 and T2 server receive and send. For example, 1000,
    /// 1150, 1160 and 1110 give an RTT of 110 - 10 = 100 ns and an offset of (150 + 50) / 2 = 100
    /// ns.
    /// </summary>
    public long RttNs => T3 - T0 - (T2 - T1);
    public long OffsetNs => ((T1 - T0) + (T2 - T3)) / 2;
}

public sealed class ClockFilter
{
    private readonly ClockObservation[] _samples;
    private int _count;
    private int _next;

    public ClockFilter(int capacity = 8)
    {
        _samples = new ClockObservation[Math.Max(1, capacity)];
    }

    public int Count => _count;

    public void Add(ClockObservation sample)
    {
        // A negative round trip cannot be real, so such a sample is dropped; otherwise the ring
        // overwrites its oldest slot.
        if (sample.RttNs < 0) return;
        _samples[_next] = sample;
        _next = (_next + 1) % _samples.Length;
        if (_count < _samples.Length) _count++;
    }

    public bool TryGetBest(out long offsetNs, out long rttNs)
    {
        offsetNs = 0;
        rttNs = 0;
        if (_count == 0) return false;

        var best = _samples[0];
        for (var i = 1; i < _count; i++)
            if (_samples[i].RttNs < best.RttNs) best = _samples[i];

        offsetNs = best.OffsetNs;
        rttNs = best.RttNs;
        return true;
    }

    public long EstimateServerNow(long clientNowNs)
    {
        return TryGetBest(out var offset, out _) ? clientNowNs + offset : clientNowNs;
    }
}

public sealed class SyncAdvisor
{
    public int ManualOffsetUs { get; set; }
    public int SlewUsPerSecond { get; set; } = 5000;
    public double SmoothingAlpha { get; set; } = 0.12;
    public bool IsLive { get; set; }

    private double _emaUs;
    private bool _hasSample;
    private double _appliedUs;
    private long _lastNs;
    private bool _started;

    public int SmoothedEndToEndUs => _hasSample ? (int)Math.Round(_emaUs) : 0;
    public int AppliedDelayUs => (int)Math.Round(_appliedUs);

    public void ObserveEndToEnd(int endToEndUs, long nowNs)
    {
        if (endToEndUs < 0) endToEndUs = 0;
        if (!_hasSample)
        {
            _emaUs = endToEndUs;
            _hasSample = true;
        }
        else
        {
            var alpha = Math.Clamp(SmoothingAlpha, 0.01, 1.0);
            // Exponential average: with alpha 0.12, an average of 10,000 us and a sample of 20,000
            // us, the average becomes 11,200 us.
            _emaUs += alpha * (endToEndUs - _emaUs);
        }
        Advance(nowNs);
    }

    public void Advance(long nowNs)
    {
        var manualOffset = Math.Clamp(ManualOffsetUs, -500_000, 500_000);
        var targetUs = Math.Max(0, _emaUs + manualOffset);

        if (!_started)
        {
            _appliedUs = targetUs;
            _lastNs = nowNs;
            _started = true;
            return;
        }

        var dtSeconds = Math.Max(0, (nowNs - _lastNs) / 1e9);
        _lastNs = nowNs;
        if (!IsLive)
        {
            _appliedUs = targetUs;
            return;
        }

        // While live, the delay moves toward the target at a bounded rate. At 5000 us/s with 100
        // ms since the last call, it moves at most 500 us, and snaps to the target when it is
        // closer than that.
        var maxStep = Math.Max(0, SlewUsPerSecond) * dtSeconds;
        var diff = targetUs - _appliedUs;
        if (Math.Abs(diff) <= maxStep)
            _appliedUs = targetUs;
        else
            _appliedUs += Math.Sign(diff) * maxStep;
    }
}

public sealed class JitterPlanner
{
    public JitterPlanner(long frameDurationNs)
    {
        if (frameDurationNs <= 0) throw new ArgumentOutOfRangeException(nameof(frameDurationNs));
        FrameDurationNs = frameDurationNs;
    }

    public long FrameDurationNs { get; }

    public long TargetDelayNs => FrameDurationNs;
    /// <summary>
    /// Frames are held for one frame duration past capture. ShouldRelease is true from that
    /// instant, and IsUnderrun only after it.
    /// </summary>
    public long ReleaseServerTimeNs(long captureTimeNs) => captureTimeNs + FrameDurationNs;
    public bool ShouldRelease(long captureTimeNs, long estimatedServerNowNs)
        => estimatedServerNowNs >= ReleaseServerTimeNs(captureTimeNs);
    public bool IsUnderrun(long captureTimeNs, long estimatedServerNowNs)
        => estimatedServerNowNs > ReleaseServerTimeNs(captureTimeNs);
}
