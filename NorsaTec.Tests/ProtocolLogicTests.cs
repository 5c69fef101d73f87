/*
 * Checks the protocol helpers against small hand-built inputs whose results can be worked out by
 * hand, so each assertion is also a worked example of the rule it pins down. The video facts chain
 * the helpers the way a stream passes through them. Annex B bytes are split into length-prefixed
 * access units, and those units are then read back, tested for keyframes or scanned for parameter
 * sets. The timing and overlay facts pass explicit timestamps and rectangles, so no fact depends
 * on the wall clock or on another fact. The shared static arrays and the monitor rectangle are
 * only ever read.
 */
using NorsaTec.Protocol;
using Xunit;

namespace NorsaTec.Tests;

public class ProtocolLogicTests
{
    private static readonly byte[] Sps = { 0x67, 0x64, 0x00, 0x29 };
    private static readonly byte[] Pps = { 0x68, 0xEE, 0x3C };
    private static readonly byte[] Idr = { 0x65, 0x88, 0x84 };
    private static readonly byte[] Slice = { 0x41, 0x9A, 0x02 };

    /// <summary>
    /// Even-indexed units get a four-byte start code and odd-indexed ones a three-byte code, so
    /// every split covers both forms. For example, AnnexB(Sps, Pps) yields 00 00 00 01 67 64 00 29
    /// 00 00 01 68 EE 3C.
    /// </summary>
    private static byte[] AnnexB(params byte[][] nals)
        => nals.SelectMany((nal, i) => (i % 2 == 0 ? new byte[] { 0, 0, 0, 1 } : new byte[] { 0, 0, 1 }).Concat(nal)).ToArray();

    [Fact]
    public void Annex_b_splits_into_access_units_at_each_new_picture()
    {
        // The parameter sets stay with the IDR after them and each Slice opens a new picture,
        // which gives three units. Units come back length-prefixed, which is why unit 0 is
        // unpacked with ReadLengthPrefixed.
        var units = NalUtil.SplitAnnexBAccessUnits(AnnexB(Sps, Pps, Idr, Slice, Slice), hevc: false);
        Assert.Equal(3, units.Count);
        Assert.Equal(new[] { Sps, Pps, Idr }, NalUtil.ReadLengthPrefixed(units[0]));
        Assert.True(NalUtil.AccessUnitIsKeyframe(units[0], false));
        Assert.False(NalUtil.AccessUnitIsKeyframe(units[1], false));

        // An access unit delimiter (type 9) starts a new unit of its own.
        var delimited = NalUtil.SplitAnnexBAccessUnits(AnnexB(new byte[] { 0x09, 0xF0 }, Slice, new byte[] { 0x09, 0xF0 }, Slice), hevc: false);
        // Each delimiter opens a unit that takes the slice after it, so four NAL units make two
        // access units.
        Assert.Equal(2, delimited.Count);

        // Without delimiters, parameter sets repeated before the next keyframe lead that picture.
        var repeated = NalUtil.SplitAnnexBAccessUnits(AnnexB(Sps, Pps, Idr, Sps, Pps, Idr), hevc: false);
        // The second SPS and PPS close the first picture and join the second IDR, so unit 1 has
        // the same content as unit 0.
        Assert.Equal(2, repeated.Count);
        Assert.Equal(new[] { Sps, Pps, Idr }, NalUtil.ReadLengthPrefixed(repeated[1]));

        // Trailing zeros are padding, bytes before the first start code are dropped.
        var nals = NalUtil.SplitAnnexB(new byte[] { 0xAA, 0, 0, 1, 0x65, 0x10, 0, 0, 0, 0, 1, 0x41, 0x20 });
        // The 0xAA before the first start code is dropped. In the bytes 0, 0, 0, 0, 1 that follow
        // 0x10, the extra leading zero is padding, so the first NAL ends at 0x10.
        Assert.Equal(new[] { new byte[] { 0x65, 0x10 }, new byte[] { 0x41, 0x20 } }, nals);
    }

    [Fact]
    public void Length_prefixes_are_little_endian_and_round_trip_to_annex_b()
    {
        // 300 is 0x012C, written low byte first.
        var au = NalUtil.BuildLengthPrefixed(new[] { new byte[300] });
        Assert.Equal(new byte[] { 0x2C, 0x01, 0x00, 0x00 }, au[..4]);
        // Each four-byte length becomes a 00 00 00 01 start code. The two Single checks below
        // append a second prefix, first 9 and then 0x7FFFFFFF, followed by only one byte, so only
        // the 300-byte NAL comes back.
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67, 0x64, 0x00, 0x29 }, NalUtil.ToAnnexB(NalUtil.BuildLengthPrefixed(new[] { Sps })));

        // A length that runs past the end stops the read.
        Assert.Single(NalUtil.ReadLengthPrefixed(au.Concat(new byte[] { 9, 0, 0, 0, 1 }).ToArray()));
        // So does a length just under 2^31, where offset plus length would overflow.
        Assert.Single(NalUtil.ReadLengthPrefixed(au.Concat(new byte[] { 0xFF, 0xFF, 0xFF, 0x7F, 1 }).ToArray()));
    }

    [Fact]
    public void Parameter_sets_are_collected_once_each_for_h264_and_hevc()
    {
        // The three sets remember what has been seen and persist across calls. The lists receive
        // only sets that are new, so the second identical call adds nothing, and vpsOut is left
        // uncleared below because H.264 never fills it.
        var vps = new HashSet<string>(); var sps = new HashSet<string>(); var pps = new HashSet<string>();
        var vpsOut = new List<ParameterSet>(); var spsOut = new List<ParameterSet>(); var ppsOut = new List<ParameterSet>();
        var au = NalUtil.BuildLengthPrefixed(new[] { Sps, Pps, Idr });
        NalUtil.CollectParameterSets(au, false, vps, sps, pps, vpsOut, spsOut, ppsOut);
        NalUtil.CollectParameterSets(au, false, vps, sps, pps, vpsOut, spsOut, ppsOut);
        Assert.Equal(Sps, Assert.Single(spsOut).Bytes);
        Assert.Equal(Pps, Assert.Single(ppsOut).Bytes);
        Assert.Empty(vpsOut);

        // HEVC: VPS 32 (0x40), SPS 33 (0x42), PPS 34 (0x44), IDR_W_RADL 19 (0x26), TRAIL_R 1 (0x02).
        vps.Clear(); sps.Clear(); pps.Clear(); spsOut.Clear(); ppsOut.Clear();
        // VPS, SPS, PPS and the IDR form the first unit, and TRAIL_R starts the second.
        var hevc = NalUtil.SplitAnnexBAccessUnits(AnnexB(new byte[] { 0x40, 1 }, new byte[] { 0x42, 1 }, new byte[] { 0x44, 1 }, new byte[] { 0x26, 1 }, new byte[] { 0x02, 1 }), hevc: true);
        Assert.Equal(2, hevc.Count);
        NalUtil.CollectParameterSets(hevc[0], true, vps, sps, pps, vpsOut, spsOut, ppsOut);
        Assert.Equal((1, 1, 1), (vpsOut.Count, spsOut.Count, ppsOut.Count));
        Assert.True(NalUtil.AccessUnitIsKeyframe(hevc[0], true));
        Assert.False(NalUtil.AccessUnitIsKeyframe(hevc[1], true));
    }

    [Fact]
    public void The_clock_filter_drops_impossible_samples_and_trusts_the_fastest_round_trip()
    {
        var sample = new ClockObservation(1, 0, 105, 107, 12);
        // With stamps 0, 105, 107 and 12, the round trip is (12 − 0) − (107 − 105) = 10 and the
        // offset is ((105 − 0) + (107 − 12)) / 2 = 100.
        Assert.Equal((10L, 100L), (sample.RttNs, sample.OffsetNs));

        var filter = new ClockFilter(capacity: 2);
        Assert.Equal(500, filter.EstimateServerNow(500));
        filter.Add(new ClockObservation(1, 0, 10, 10, -5));         // negative round trip
        Assert.Equal(0, filter.Count);
        filter.Add(new ClockObservation(2, 0, 1000, 1000, 100));    // rtt 100, offset 950
        filter.Add(new ClockObservation(3, 0, 500, 500, 40));       // rtt 40, offset 480
        // The best sample is the one with the smallest round trip (rtt 40), not the other stored
        // sample (rtt 100), and 1000 + 480 gives 1480.
        Assert.True(filter.TryGetBest(out var offset, out var rtt));
        Assert.Equal((480L, 40L), (offset, rtt));
        Assert.Equal(1480, filter.EstimateServerNow(1000));

        // The oldest is overwritten once the ring is full.
        filter.Add(new ClockObservation(4, 0, 2000, 2000, 200));
        // With capacity 2, samples 4 and 5 overwrite 2 and 3, so the rtt 40 sample is gone and the
        // best left is rtt 200.
        filter.Add(new ClockObservation(5, 0, 2000, 2000, 300));
        Assert.True(filter.TryGetBest(out offset, out rtt));
        Assert.Equal(200, rtt);
    }

    [Fact]
    public void The_sync_advisor_smooths_and_slews_only_while_live()
    {
        var advisor = new SyncAdvisor();
        advisor.ObserveEndToEnd(10_000, 0);
        Assert.Equal(10_000, advisor.AppliedDelayUs);
        // The smoothed value moves 1 200 of the 10 000 gap toward 20 000, which is a weight of
        // 0.12. While not live, the applied delay follows it at once.
        advisor.ObserveEndToEnd(20_000, 1_000_000_000);
        Assert.Equal(11_200, advisor.SmoothedEndToEndUs);
        Assert.Equal(11_200, advisor.AppliedDelayUs);

        advisor.IsLive = true;
        advisor.ManualOffsetUs = 900_000;                          // clamped to 500 000
        // While live, the target is 11 200 + 500 000 = 511 200. The applied delay slews toward it
        // at 5 000 µs per second, so the 100 ms since the last time adds 500.
        advisor.Advance(1_100_000_000);
        Assert.Equal(11_700, advisor.AppliedDelayUs);              // 5000 µs/s for 100 ms
        advisor.Advance(1_000_000_000);                            // the clock stepped back
        Assert.Equal(11_700, advisor.AppliedDelayUs);

        advisor.IsLive = false;
        // Once not live, the applied delay jumps straight to the target.
        advisor.Advance(1_200_000_000);
        Assert.Equal(511_200, advisor.AppliedDelayUs);

        var negative = new SyncAdvisor { ManualOffsetUs = -500_000 };
        // A negative end-to-end value and a negative manual offset both floor at zero.
        negative.ObserveEndToEnd(-50, 0);
        Assert.Equal((0, 0), (negative.SmoothedEndToEndUs, negative.AppliedDelayUs));
    }

    [Fact]
    public void The_jitter_planner_releases_one_frame_after_capture()
    {
        // Release comes one period after capture, at 1 000 + 16 666 666 = 16 667 666. Underrun
        // counts only strictly after that moment.
        var planner = new JitterPlanner(16_666_666);
        Assert.False(planner.ShouldRelease(1_000, 16_667_665));
        Assert.True(planner.ShouldRelease(1_000, 16_667_666));
        Assert.False(planner.IsUnderrun(1_000, 16_667_666));
        Assert.True(planner.IsUnderrun(1_000, 16_667_667));
        Assert.Throws<ArgumentOutOfRangeException>(() => new JitterPlanner(0));
    }

    [Fact]
    public void Audio_stamps_run_evenly_from_the_first_sample_and_reanchor_after_a_gap()
    {
        // 480 samples at 48 kHz last 10 ms, so the first sample falls at 100 ms − 10 ms = 90 ms.
        Assert.Equal(90_000_000, AudioPacketClock.FirstSampleNs(100_000_000, 480, 48_000));
        Assert.Equal(0, AudioPacketClock.SamplesToNs(480, 0));

        var clock = new AudioPacketClock();
        clock.OnBlock(1_000_000_000, 960);
        Assert.Equal(1_000_000_000UL, clock.Stamp(480));
        Assert.Equal(1_010_000_000UL, clock.Stamp(480));
        // A block 5 ms late is jitter: the stamps keep their even spacing.
        clock.OnBlock(1_025_000_000, 480);
        // After 960 samples from 1.000 s, the next block was due at 1.020 s. 1.025 s is within
        // tolerance, so its 480 samples stay on the even grid, still unstamped.
        Assert.Equal(0, clock.Reanchors);

        // 100 ms late is a gap: the clock restarts there, with the 480 unstamped samples in front.
        clock.OnBlock(1_130_000_000, 480);
        // The grid expected 1.030 s, so the clock restarts with the new block's first sample at
        // 1.130 s and the 480 pending samples 10 ms before it.
        Assert.Equal(1, clock.Reanchors);
        Assert.Equal(1_120_000_000UL, clock.Stamp(480));
        Assert.Equal(1_130_000_000UL, clock.Stamp(480));

        clock.Reset();
        clock.OnBlock(-5_000_000, 480);
        Assert.Equal(0UL, clock.Stamp(480));
    }

    [Fact]
    public void Audio_is_advertised_and_kept_only_for_a_screen_with_audio_to_an_opus_client()
    {
        // 48 kHz, two channels and 128 kb/s are advertised only when a screen source has audio and
        // the client lists Opus. Each later fact drops one of these conditions and gets None.
        Assert.Equal((AudioCodec.Opus, 48_000u, (ushort)2, 128_000u), FeatureNegotiation.AudioFields(SourceKind.Screen, true, Capabilities.Opus));
        Assert.Equal(AudioCodec.None, FeatureNegotiation.AudioFields(SourceKind.Webcam, true, Capabilities.Opus).Codec);
        Assert.Equal(AudioCodec.None, FeatureNegotiation.AudioFields(SourceKind.Screen, false, Capabilities.Opus).Codec);
        Assert.Equal(AudioCodec.None, FeatureNegotiation.AudioFields(SourceKind.Screen, true, Capabilities.H264).Codec);

        var opus = MessageCodecTests.Config(AudioCodec.Opus);
        // A client without Opus gets a copy with the codec set to None and the bitrate set to 0,
        // while the original record keeps Opus.
        var stripped = FeatureNegotiation.ForClient(opus, Capabilities.H264);
        Assert.Equal((AudioCodec.None, 0u), (stripped.AudioCodec, stripped.AudioBitrateBps));
        Assert.Equal(AudioCodec.Opus, opus.AudioCodec);
        Assert.Same(opus, FeatureNegotiation.ForClient(opus, Capabilities.Opus));
        // Only Opus is stripped, so an AAC-LC config passes through unchanged to a client that
        // lists only H264.
        var aac = opus with { AudioCodec = AudioCodec.AacLc };
        Assert.Same(aac, FeatureNegotiation.ForClient(aac, Capabilities.H264));

        Assert.Equal(SourceKind.Webcam, FeatureNegotiation.Normalize(SourceKind.Unspecified));
        Assert.Equal(SourceKind.Screen, FeatureNegotiation.Normalize(SourceKind.Screen));
    }

    /// <summary>
    /// The monitor's left edge is at x = 1920 and its right edge at 3840, and every expected
    /// rectangle below uses these absolute coordinates.
    /// </summary>
    private static readonly MonitorRect Monitor = new("\\\\.\\DISPLAY2", 1920, 0, 1920, 1080);

    [Fact]
    public void Overlay_placement_converts_clamps_snaps_and_defaults()
    {
        var rect = new PixelRect(2400, 200, 480, 270);
        var relative = OverlayLayout.ToRelative(Monitor, rect);
        Assert.Equal(0.25, relative.X, 6);
        Assert.Equal(rect, OverlayLayout.FromRelative(Monitor, relative));

        // A right edge of 4100 lies past 3840, so x becomes 3440, and a y of −50 becomes 0. A
        // rectangle larger than the monitor shrinks to fill it exactly.
        Assert.Equal(new PixelRect(3440, 0, 400, 100), OverlayLayout.ClampToMonitor(Monitor, new PixelRect(3700, -50, 400, 100)));
        Assert.Equal(new PixelRect(1920, 0, 1920, 1080), OverlayLayout.ClampToMonitor(Monitor, new PixelRect(0, 0, 5000, 5000)));

        // The left edge 1930 and the bottom 1070 are each 10 px from the monitor edge, so both
        // snap. In the next case the right edge 3830 and the top 12 snap to 3840 and 0, while a
        // rectangle far from every edge is left alone.
        Assert.Equal(new PixelRect(1920, 810, 400, 270), OverlayLayout.Snap(Monitor, new PixelRect(1930, 800, 400, 270)));
        Assert.Equal(new PixelRect(3440, 0, 400, 270), OverlayLayout.Snap(Monitor, new PixelRect(3430, 12, 400, 270)));
        Assert.Equal(new PixelRect(2500, 500, 400, 270), OverlayLayout.Snap(Monitor, new PixelRect(2500, 500, 400, 270)));

        Assert.Equal(new PixelRect(1460 + 1920, 800, 422, 237), OverlayLayout.DefaultPlacement(Monitor));
    }

    [Fact]
    public void Overlay_hit_test_finds_done_corners_edges_and_body()
    {
        // 400x300 window, inset 40, handles 6 px either side.
        Assert.Equal(OverlayHandle.Done, OverlayLayout.HitTest(200, 20, 400, 300, 40, 6));
        // The inner area runs from 40 to 360 across and from 40 to 260 down. The point (200, 20)
        // lies in the top inset, and (42, 38) is within 6 px of the corner (40, 40).
        Assert.Equal(OverlayHandle.NorthWest, OverlayLayout.HitTest(42, 38, 400, 300, 40, 6));
        Assert.Equal(OverlayHandle.SouthEast, OverlayLayout.HitTest(360, 260, 400, 300, 40, 6));
        Assert.Equal(OverlayHandle.North, OverlayLayout.HitTest(100, 40, 400, 300, 40, 6));
        Assert.Equal(OverlayHandle.West, OverlayLayout.HitTest(40, 150, 400, 300, 40, 6));
        Assert.Equal(OverlayHandle.Move, OverlayLayout.HitTest(200, 150, 400, 300, 40, 6));
        Assert.Equal(OverlayHandle.None, OverlayLayout.HitTest(10, 150, 400, 300, 40, 6));
        Assert.Equal(OverlayHandle.None, OverlayLayout.HitTest(400, 150, 400, 300, 40, 6));
        // With a small inset there is no room for the button.
        Assert.Equal(OverlayHandle.NorthWest, OverlayLayout.HitTest(2, 2, 400, 300, 4, 6));
    }

    [Fact]
    public void Overlay_resize_keeps_the_opposite_edge_and_the_aspect()
    {
        var start = new PixelRect(2000, 100, 640, 360);
        Assert.Equal(new PixelRect(2000, 100, 800, 450), OverlayLayout.Resize(start, OverlayHandle.SouthEast, 160, 0, true, 16.0 / 9, Monitor));
        // The right edge 2640 and the bottom 460 stay put while the width grows to 720 and the
        // height to 405, so x = 1920 and y = 55.
        Assert.Equal(new PixelRect(1920, 55, 720, 405), OverlayLayout.Resize(start, OverlayHandle.NorthWest, -80, 0, true, 16.0 / 9, Monitor));
        Assert.Equal(new PixelRect(2000, 100, 640, 460), OverlayLayout.Resize(start, OverlayHandle.South, 0, 100, false, 16.0 / 9, Monitor));
        // Shrinking by 600 stops at 160 by 90, which keeps the start's 16:9 shape even though the
        // aspect argument is 0.
        Assert.Equal(new PixelRect(2000, 100, 160, 90), OverlayLayout.Resize(start, OverlayHandle.East, -600, 0, true, 0, Monitor));
    }
}
