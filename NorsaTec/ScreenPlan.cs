namespace NorsaTec;

/// <summary>
/// ScreenPlan computes stream geometry, so the width/fps/bitrate decisions
/// run without a graphics session or a desktop.
/// </summary>
public static class ScreenPlan
{
    public const int MaxWidth = 3840;
    public const int DefaultHeight = 1080;
    public const int DefaultFps = 60;
    public const int DefaultBitrateH264 = 25_000_000;
    public const int DefaultBitrateHevc = 20_000_000;
    public const int KeyframeSeconds = 4;

    // The preview tile is drawn small, so it is produced at a reduced size
    // and rate.
    public const int PreviewMaxWidth = 640;
    public const int PreviewFps = 30;

    /// <summary>
    /// Preview tile dimensions: aspect preserved, width capped.
    /// </summary>
    public static (int Width, int Height) PreviewSize(int srcW, int srcH)
    {
        // An unknown source size gets a 640x360 preview.
        if (srcW <= 0 || srcH <= 0) return (PreviewMaxWidth, 360);
        var w = Math.Min(srcW, PreviewMaxWidth);
        // A 2560x1440 source gives 640x360.
        var h = (int)Math.Round(srcH * (double)w / srcW);
        // Even dimensions to match the output geometry.
        return (Math.Max(2, w & ~1), Math.Max(2, h & ~1));
    }

    /// <summary>
    /// Output dimensions: native aspect, height capped by the client's choice.
    /// A 2560x1440 display at "1080p" yields 1920x1080.
    /// </summary>
    public static (int Width, int Height) OutputSize(int srcW, int srcH, int targetHeight)
    {
        if (srcW <= 0 || srcH <= 0) return (1920, DefaultHeight);
        // A target that is zero, negative or at least the source height keeps native height, so
        // output is never upscaled.
        var h = targetHeight <= 0 || targetHeight >= srcH ? srcH : targetHeight;
        var w = (int)Math.Round(srcW * (double)h / srcH);
        // A 5120x1440 source at native height would be 5120 wide, so it becomes 3840x1080.
        if (w > MaxWidth)
        {
            w = MaxWidth;
            h = (int)Math.Round(srcH * (double)w / srcW);
        }
        // Each side is at least 64 after rounding down to even.
        return (Math.Max(64, w & ~1), Math.Max(64, h & ~1));
    }

    /// <summary>
    /// VBV sizing: one frame's share of the bitrate.
    /// </summary>
    public static uint VbvBits(int bitrateBps, int fps) => (uint)Math.Max(1, bitrateBps / Math.Max(1, fps));

    /// <summary>
    /// 60 fps gives a keyframe every 240 frames; a non-positive rate still gives 4.
    /// </summary>
    public static int GopFrames(int fps) => Math.Max(1, fps) * KeyframeSeconds;

    public static int DefaultBitrate(bool hevc) => hevc ? DefaultBitrateHevc : DefaultBitrateH264;

    /// <summary>
    /// Non-positive means the default; anything else is kept within 15..60, so 120 becomes 60.
    /// </summary>
    public static int ClampFps(int fps) => fps > 0 ? Math.Clamp(fps, 15, DefaultFps) : DefaultFps;

    /// <summary>
    /// Fixed-rate scheduling with catch-up. Schedule from the previous due
    /// time, never from wake-up, and when the thread is starved past one
    /// interval skip the missed ticks instead of bursting.
    /// </summary>
    public static (long NextDue, bool CaughtUp) NextTick(long due, long now, long interval)
    {
        var next = due + interval;
        // With interval 16 and due 100, now 120 gives 116, already due. Now 150 lags next by 34,
        // so it gives 166 and skips the missed ticks.
        return now - next > interval ? (now + interval, true) : (next, false);
    }
}
