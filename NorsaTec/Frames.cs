/*
 * Plain data holders passed between capture, encoding and the window: a raw NV12 frame with its
 * timing, a webcam capture request with its defaults, and a screen-share request whose defaults
 * come from ScreenPlan constants.
 */
namespace NorsaTec;

internal sealed class Nv12Frame
{
    public byte[] Data { get; init; } = [];
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>
    /// Bytes per row. It is kept apart from Width because an NV12 row may carry padding past the
    /// visible pixels.
    /// </summary>
    public int Stride { get; init; }
    public bool LimitedRange { get; init; }
    public long CaptureNs { get; init; }
    public long DeliverNs { get; init; }
}

internal sealed class CaptureRequest
{
    public string? CameraSymbolicLink { get; init; }
    public string? CameraName { get; init; }
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;
    public int Fps { get; init; } = 30;
    public bool Hevc { get; init; }
    public int BitrateBps { get; init; } = 8_000_000;
    public int GopSeconds { get; init; } = 1;
    public bool LowDelayVbr { get; init; }
    public bool Audio { get; init; }
    public string? AudioDeviceId { get; init; }
    /// <summary>
    /// Defaults to true, so a request that never sets it is encoded.
    /// </summary>
    public bool Encode { get; init; } = true;
    public bool MirrorStream { get; init; }
}

/// <summary>
/// A display or window to send. Height caps the output height, as ScreenPlan.OutputSize reads it.
/// </summary>
internal sealed class ScreenRequest
{
    public required ScreenTarget Target { get; init; }
    /// <summary>
    /// These defaults come from ScreenPlan constants, so changing them there changes every request
    /// that leaves these values unset.
    /// </summary>
    public int Fps { get; init; } = ScreenPlan.DefaultFps;
    public int Height { get; init; } = ScreenPlan.DefaultHeight;
    public bool Hevc { get; init; }
    public int BitrateBps { get; init; } = ScreenPlan.DefaultBitrateH264;
}
