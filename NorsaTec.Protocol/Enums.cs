namespace NorsaTec.Protocol;

/// <summary>Audio formats the stream can carry.</summary>
public enum AudioCodec : byte
{
    /// <summary>
    /// 0 means no audio.
    /// </summary>
    None = 0,
    AacLc = 1,
    Opus = 2,
}

/// <summary>Features either end can offer.</summary>
[Flags]
public enum Capabilities : uint
{
    /// <summary>
    /// Values are single bits so features combine with |; a new flag needs the next unused bit.
    /// </summary>
    None = 0,
    H264 = 1,
    Hevc = 2,
    Aac = 4,
    ClockSync = 8,
    KeyframeRequest = 16,
    Opus = 32,
    ScreenSource = 64,
    SceneDeck = 128,
}

/// <summary>Why the iPad asks for a fresh picture.</summary>
public enum KeyframeReason : uint
{
    /// <summary>
    /// No 0 value.
    /// </summary>
    Connect = 1,
    Loss = 2,
    Stall = 3,
}

/// <summary>The kinds of frame on the wire.</summary>
public enum MessageType : ushort
{
    /// <summary>
    /// Handle acts on these values; anything else is read and ignored.
    /// </summary>
    Hello = 1,
    ClientHello = 2,
    PairRequest = 3,
    PairAccept = 4,
    PairReject = 5,
    StreamConfig = 6,
    Video = 7,
    Audio = 8,
    ClockPing = 9,
    ClockPong = 10,
    KeyframeRequest = 11,
    LatencyReport = 12,
    Goodbye = 13,
    KeepAlive = 14,
}

/// <summary>The grip being dragged on an overlay.</summary>
public enum OverlayHandle
{
    None = 0,
    Move = 1,
    North = 2,
    South = 3,
    East = 4,
    West = 5,
    NorthEast = 6,
    NorthWest = 7,
    SouthEast = 8,
    SouthWest = 9,
    Done = 10,
}

/// <summary>How the iPad proves it may pair.</summary>
public enum PairMethod : byte
{
    Pin = 1,
    Token = 2,
}

/// <summary>Why a pairing was refused.</summary>
public enum PairRejectReason : ushort
{
    /// <summary>
    /// 0 is left unused; OnPair reads a 0 reason as none given and sends BadPin.
    /// </summary>
    BadPin = 1,
    BadToken = 2,
    Busy = 3,
    Locked = 4,
    Version = 5,
}

/// <summary>How the encoder holds its bitrate.</summary>
public enum RateControlMode : byte
{
    Cbr = 1,
    LowDelayVbr = 2,
}

/// <summary>Where the picture comes from.</summary>
public enum SourceKind : byte
{
    Unspecified = 0,
    Webcam = 1,
    Screen = 2,
}

/// <summary>Video formats the stream can carry.</summary>
public enum VideoCodec : byte
{
    H264 = 1,
    Hevc = 2,
}

/// <summary>Marks on a video frame.</summary>
[Flags]
public enum VideoFlags : uint
{
    None = 0,
    /// <summary>
    /// Keyframe is tested with HasFlag, so it may be combined with Discontinuity.
    /// </summary>
    Keyframe = 1,
    Discontinuity = 2,
}
