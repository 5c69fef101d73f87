/*
 * Checks the program's pure decision helpers with fixed numbers. These cover screen output sizes,
 * rates and frame ticks; overlay fading, sizing and placement; and encoder ranking and naming.
 * Also covered are audio resampling across buffers, choosing and falling back between capture
 * modes, the encoder event rules that lead to the first keyframe on a new link, result
 * classification and release counts, and a DNS teardown that runs once. Each helper takes plain
 * values, so the tests call it directly, and FakeReader replaces a camera to drive the capture
 * fallback.
 */
using Xunit;

namespace NorsaTec.Tests;

public class ProgramLogicTests
{
    [Fact]
    public void Screen_plan_sizes_rates_and_ticks()
    {
        // A larger source is scaled down to the height limit and keeps its shape (2560×1440
        // becomes 1920×1080). A smaller one is kept as it is, and a limit of 0 acts as 1080.
        Assert.Equal((1920, 1080), ScreenPlan.OutputSize(2560, 1440, 1080));
        Assert.Equal((1280, 720), ScreenPlan.OutputSize(1280, 720, 1080));
        Assert.Equal((3840, 1080), ScreenPlan.OutputSize(5120, 1440, 0));
        // An unknown 0×0 source falls back to 1920×1080, whatever the limit.
        Assert.Equal((1920, 1080), ScreenPlan.OutputSize(0, 0, 720));
        // 2560×1440 shrinks to 640×360, while 501×283, already small, only drops to the even size
        // 500×282.
        Assert.Equal((640, 360), ScreenPlan.PreviewSize(2560, 1440));
        Assert.Equal((500, 282), ScreenPlan.PreviewSize(501, 283));
        // The expected VBV size is one frame's share of the bitrate: 25,000,000 / 60 = 416,666.7,
        // truncated.
        Assert.Equal(416_666u, ScreenPlan.VbvBits(25_000_000, 60));
        // At 60 fps the GOP is 240 frames, four seconds; a rate of 0 still yields 4.
        Assert.Equal(240, ScreenPlan.GopFrames(60));
        Assert.Equal(4, ScreenPlan.GopFrames(0));
        // Frame rates are clamped to the range 15 to 60, and 0 falls back to 60.
        Assert.Equal((60, 15, 60), (ScreenPlan.ClampFps(120), ScreenPlan.ClampFps(5), ScreenPlan.ClampFps(0)));
        Assert.Equal(20_000_000, ScreenPlan.DefaultBitrate(true));
        // Starting from 100 with an interval of 16, a call at 120 keeps the next tick at 116. At
        // 150, more than a whole interval late, it restarts at 150 + 16 = 166 and returns true.
        Assert.Equal((116L, false), ScreenPlan.NextTick(100, 120, 16));
        Assert.Equal((166L, true), ScreenPlan.NextTick(100, 150, 16));
    }

    [Fact]
    public void Overlay_edit_fades_rounds_clamps_and_remembers()
    {
        // The chrome stays opaque until 5000 ms and then fades linearly to 0 over 250 ms, so 5125
        // gives 0.5. With a fade of 0 it drops straight to 0.
        Assert.Equal(1.0, OverlayEdit.ChromeAlpha(4999));
        Assert.Equal(0.5, OverlayEdit.ChromeAlpha(5125));
        Assert.Equal(0.0, OverlayEdit.ChromeAlpha(5250));
        Assert.Equal(0.0, OverlayEdit.ChromeAlpha(5000, fadeMs: 0));
        // The radius scales with the DPI: 16 × 120 / 96 = 20 and 16 × 144 / 96 = 24, while a DPI
        // of 0 gives 0.
        Assert.Equal((20, 24, 0), (OverlayEdit.RadiusPixels(16, 120), OverlayEdit.RadiusPixels(16, 144), OverlayEdit.RadiusPixels(16, 0)));

        // With the aspect locked the width leads, so 1280 wide at 16:9 gives 720 high.
        Assert.Equal((1280, 720), OverlayEdit.ClampSize(1280, 1, 1920, 1080, true, 16.0 / 9));
        // A square 1920 box is limited by the 1080 height and stays square.
        Assert.Equal((1080, 1080), OverlayEdit.ClampSize(1920, 1920, 1920, 1080, true, 1.0));
        // Without an aspect lock, a tiny box grows to the 160×90 minimum.
        Assert.Equal((160, 90), OverlayEdit.ClampSize(10, 10, 1920, 1080, false, 0));

        var start = new OverlayBox(100, 100, 640, 360);
        // Dragging the left edge 80 to the left widens the box to 720, and the ratio sets the
        // height to 405. x moves to 20, and the extra 45 of height comes off the top, so y becomes
        // 55.
        Assert.Equal(new OverlayBox(20, 55, 720, 405), OverlayEdit.Resize(start, true, true, true, true, -80, 0, true, 16.0 / 9, 1920, 1080));
        // A vertical-only drag lets the height lead.
        Assert.Equal(new OverlayBox(100, 100, 800, 450), OverlayEdit.Resize(start, false, false, false, true, 0, 90, true, 16.0 / 9, 1920, 1080));
        // Without the aspect lock only the right edge moves; the 50 of vertical drag changes
        // nothing because the bottom edge is not held.
        Assert.Equal(new OverlayBox(100, 100, 740, 360), OverlayEdit.Resize(start, false, false, true, false, 100, 50, false, 0, 1920, 1080));
        Assert.Equal(new OverlayBox(90, 120, 640, 360), OverlayEdit.Move(start, -10, 20));

        // A box at x 2120 on a 1920-wide display that starts at x 1920 is stored as fractions of
        // that display: x = 200 / 1920.
        var memory = OverlayEdit.Remember(2120, 100, 480, 270, 1920, 0, 1920, 1080, -1);
        Assert.Equal(200.0 / 1920, memory.X, 9);
        // Restoring on a 3840×2160 display doubles every value, and the radius of -1 given to
        // Remember comes back as the default.
        var (box, radius) = OverlayEdit.Restore(memory, 0, 0, 3840, 2160);
        Assert.Equal(new OverlayBox(400, 200, 960, 540), box);
        Assert.Equal(OverlayEdit.DefaultRadiusDips, radius);
    }

    [Fact]
    public void Encoders_rank_hardware_first_and_get_familiar_names()
    {
        var order = EncoderRanking.Order(new[] { "Microsoft H264 Encoder", "AMDh264Encoder", "Intel® Quick Sync Video H.264 Encoder MFT", "NVIDIA H.264 Encoder MFT", "Some Vendor Encoder" });
        // Hardware encoders are ranked ahead of an unknown vendor's encoder, and the system
        // software encoder comes last.
        Assert.Equal(new[] { "NVIDIA H.264 Encoder MFT", "Intel® Quick Sync Video H.264 Encoder MFT", "AMDh264Encoder", "Some Vendor Encoder", "Microsoft H264 Encoder" }, order);
        Assert.Equal(300, EncoderRanking.Rank("Intel software"));
        Assert.Equal("NVIDIA NVENC", EncoderRanking.Friendly("NVIDIA H.264 Encoder MFT"));
        Assert.Equal("Microsoft H.264 software encoder", EncoderRanking.Friendly("Microsoft H264 Encoder"));
        // A blank name gets a generic label, and an unknown name is shown unchanged.
        Assert.Equal("Hardware encoder", EncoderRanking.Friendly(" "));
        Assert.Equal("Some Vendor Encoder", EncoderRanking.Friendly("Some Vendor Encoder"));
    }

    [Fact]
    public void The_resampler_joins_buffers_and_reaches_the_target_rate()
    {
        var resampler = new LinearResampler(44_100, 48_000);
        int frames = 0;
        float last = 0;
        for (int block = 0; block < 10; block++)
        {
            var input = new float[882];                             // 441 stereo frames, 10 ms
            // Each block continues one ramp on the left channel and its negative on the right, so
            // any seam between Process calls would show up as a step.
            for (int i = 0; i < 441; i++) { input[i * 2] = block * 441 + i; input[i * 2 + 1] = -(block * 441 + i); }
            var output = resampler.Process(input);
            for (int i = 0; i < output.Length / 2; i++)
            {
                // A ramp stays a ramp across the seams: no step back, no jump of more than one source frame.
                Assert.True(output[i * 2] >= last && output[i * 2] - last <= 1.0f);
                Assert.Equal(-output[i * 2], output[i * 2 + 1]);
                last = output[i * 2];
            }
            frames += output.Length / 2;
        }
        // 10 blocks of 441 frames make 4,410 frames, or 100 ms at 44.1 kHz, which is 4,800 frames
        // at 48 kHz; one frame either way allows for rounding at the end.
        Assert.InRange(frames, 4799, 4801);
        // A single float is less than one stereo frame, so it produces no output.
        Assert.Empty(resampler.Process(new float[1]));
    }

    [Fact]
    public void Video_capture_opens_the_nearest_mode_that_the_camera_accepts()
    {
        var modes = new[]
        {
            Mode(0, CaptureSubtype.Mjpg, 1920, 1080, 30),
            Mode(1, CaptureSubtype.Yuy2, 1280, 720, 60),
            Mode(2, CaptureSubtype.Nv12, 1280, 720, 30),
            Mode(3, CaptureSubtype.Mjpg, 1280, 720, 30),
        };
        // Exact size and rate come first, with NV12 ahead of MJPG. The same size at another rate
        // follows, and another size comes last.
        Assert.Equal(new[] { 2, 3, 1, 0 }, VideoCapturePlan.Order(modes, 1280, 720, 30).Select(m => m.TypeIndex));

        var reader = new FakeReader(modes, refuse: 2);
        // Mode 2 is refused, so Open moves to the next mode in order and opens mode 3.
        var opened = VideoCaptureSession.Open(reader, 1280, 720, 30);
        Assert.Equal(3, opened.TypeIndex);
        // Every attempt uses the first video stream, and the attempts follow the preference order.
        Assert.Equal(new[] { (2, VideoCapturePlan.FirstVideoStream), (3, VideoCapturePlan.FirstVideoStream) }, reader.Tried);

        var none = new FakeReader(modes, refuse: -1, acceptNone: true);
        // When every mode is refused, the error carries the friendly message; with no modes at
        // all, Open still throws.
        Assert.Equal(VideoCapturePlan.FriendlyFailure, Assert.Throws<InvalidOperationException>(() => VideoCaptureSession.Open(none, 640, 480, 30)).Message);
        Assert.Throws<InvalidOperationException>(() => VideoCaptureSession.Open(new FakeReader(Array.Empty<NativeVideoMode>(), -1), 640, 480, 30));

        Assert.Equal(CaptureSubtype.Yuy2, VideoCapturePlan.Classify(VideoCapturePlan.Yuy2));
        Assert.Equal(CaptureSubtype.Other, VideoCapturePlan.Classify(Guid.Empty));
        Assert.Equal("NV12", VideoCapturePlan.FourCc(VideoCapturePlan.Nv12));
        // An unknown subtype is shown as its GUID text rather than as a four-letter code.
        Assert.Equal(Guid.Empty.ToString("D"), VideoCapturePlan.FourCc(Guid.Empty));
        // Describe gives the index, the code, the size and the rate.
        Assert.Equal("[3] MJPG 1280x720 @ 30", opened.Describe());

        var failure = new CameraStartException("MF_E_HW_MFT_FAILED_START_STREAMING", new Exception());
        // Whatever code the camera fails with, the exception shows the friendly message.
        Assert.Equal(VideoCapturePlan.FriendlyFailure, failure.Message);
    }

    [Fact]
    public void A_live_link_runs_the_async_encoder_to_a_forced_first_keyframe()
    {
        // With both flags set, an input request forces a keyframe before submitting; with the
        // first flag false, it produces no commands.
        Assert.Equal(new[] { EncoderCommand.ForceKeyframe, EncoderCommand.SubmitInput }, AsyncEncoderDriver.OnEvent(EncoderSignal.NeedInput, true, true));
        Assert.Empty(AsyncEncoderDriver.OnEvent(EncoderSignal.NeedInput, false, true));
        Assert.Equal(new[] { EncoderCommand.RenegotiateOutput, EncoderCommand.ProcessOutputOnce }, AsyncEncoderDriver.OnEvent(EncoderSignal.StreamChange, false, false));

        // Two input requests and one output lead to a single submitted input, and the output emits
        // the config before the first picture goes out.
        var live = LiveLink.PairAndSendFirstKeyframe(false, new[] { EncoderSignal.NeedInput, EncoderSignal.NeedInput, EncoderSignal.HaveOutput });
        Assert.Equal(AsyncEncoderDriver.Startup.Concat(new[]
        {
            EncoderCommand.ForceKeyframe, EncoderCommand.SubmitInput, EncoderCommand.ProcessOutputOnce, EncoderCommand.EmitConfig,
        }), live.EncoderCommands);
        // The client receives the acceptance, the config and the first picture, in that order, and
        // the status becomes Live.
        Assert.Equal(new[] { "PairAccept", "StreamConfig", "Video" }, live.SentToClient);
        Assert.Equal("Live", live.UiStatus);

        // Without any output, only the acceptance is sent.
        Assert.Equal(new[] { "PairAccept" }, LiveLink.PairAndSendFirstKeyframe(false, new[] { EncoderSignal.NeedInput }).SentToClient);

        var failed = LiveLink.PairAndSendFirstKeyframe(true, new[] { EncoderSignal.HaveOutput });
        // When the encoder fails, the client gets a goodbye carrying EncoderStopped, and the
        // encoder receives no commands beyond startup.
        Assert.Equal(new[] { "PairAccept", "Goodbye" }, failed.SentToClient);
        Assert.Equal(LiveLink.EncoderStopped, failed.ClientError);
        Assert.Equal(AsyncEncoderDriver.Startup, failed.EncoderCommands);
    }

    [Fact]
    public void Encoder_results_stream_ids_and_shared_pointers()
    {
        // Zero means a sample, each named code maps to its own kind, and an unexpected code maps
        // to Failed.
        Assert.Equal(OutputKind.Sample, EncoderHresults.Classify(0));
        Assert.Equal(OutputKind.NeedMoreInput, EncoderHresults.Classify(EncoderHresults.NeedMoreInput));
        Assert.Equal(OutputKind.StreamChange, EncoderHresults.Classify(EncoderHresults.StreamChange));
        Assert.Equal(OutputKind.Failed, EncoderHresults.Classify(EncoderHresults.Unexpected));

        // A not-implemented result or an empty list of input ids gives ids 0 and 0; otherwise the
        // first id from each list is used.
        Assert.Equal((0, 0), MftStreamIds.FromResult(MftStreamIds.NotImplemented, new[] { 3 }, new[] { 4 }));
        Assert.Equal((0, 0), MftStreamIds.FromResult(0, Array.Empty<int>(), new[] { 4 }));
        Assert.Equal((3, 4), MftStreamIds.FromResult(0, new[] { 3, 5 }, new[] { 4 }));

        // The same pointer twice counts one release, two different pointers count two, and a zero
        // pointer counts none.
        Assert.Equal(1, ComPointer.ReleaseCount(42, 42));
        Assert.Equal(2, ComPointer.ReleaseCount(42, 43));
        Assert.Equal(1, ComPointer.ReleaseCount(42, 0));
        Assert.Equal(0, ComPointer.ReleaseCount(0, 0));
    }

    [Fact]
    public void A_dns_registration_is_torn_down_once()
    {
        var lifetime = new DnsLifetime();
        var order = new List<string>();
        // The wait returns false, so Stop returns false, yet the registration is still freed after
        // deregister, wait and free run in that order.
        Assert.False(lifetime.Stop(() => order.Add("deregister"), () => { order.Add("wait"); return false; }, () => order.Add("free")));
        Assert.True(lifetime.Freed);
        // A second Stop calls none of its actions.
        Assert.False(lifetime.Stop(() => order.Add("again"), () => true, () => order.Add("again")));
        Assert.Equal(new[] { "deregister", "wait", "free" }, order);
        Assert.Equal(1, lifetime.DeregisterCalls);
    }

    private static NativeVideoMode Mode(int index, CaptureSubtype subtype, int width, int height, int fps)
        => new() { TypeIndex = index, Subtype = subtype, Width = width, Height = height, Fps = fps, FourCc = subtype.ToString().ToUpperInvariant() };

    /// <summary>
    /// Records every mode and stream it is asked to apply. It refuses the single index it was
    /// given, or every mode when acceptNone is set.
    /// </summary>
    private sealed class FakeReader : ICameraFormatReader
    {
        private readonly int _refuse;
        private readonly bool _acceptNone;

        public FakeReader(IReadOnlyList<NativeVideoMode> modes, int refuse, bool acceptNone = false)
        {
            NativeTypes = modes;
            _refuse = refuse;
            _acceptNone = acceptNone;
        }

        public IReadOnlyList<NativeVideoMode> NativeTypes { get; }
        public List<(int, int)> Tried { get; } = new();

        public bool TryApply(NativeVideoMode mode, int streamIndex)
        {
            Tried.Add((mode.TypeIndex, streamIndex));
            return !_acceptNone && mode.TypeIndex != _refuse;
        }
    }
}
