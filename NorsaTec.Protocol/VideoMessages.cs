/*
 * Immutable records carrying a stream's codec, picture, audio and parameter-set configuration, and
 * each encoded access unit with its timing and flags.
 */
namespace NorsaTec.Protocol;

/// <summary>
/// Record equality compares Bytes by array reference, not by contents.
/// </summary>
public sealed record ParameterSet(byte[] Bytes);

public sealed record StreamConfigMessage(
    VideoCodec Codec,
    byte Profile,
    byte Level,
    byte NalLengthSize,
    ushort Width,
    ushort Height,
    uint FpsNumerator,
    uint FpsDenominator,
    uint BitrateBps,
    ushort GopFrames,
    RateControlMode RateControl,
    AudioCodec AudioCodec,
    uint AudioSampleRate,
    ushort AudioChannels,
    uint AudioBitrateBps,
    IReadOnlyList<ParameterSet> Vps,
    IReadOnlyList<ParameterSet> Sps,
    IReadOnlyList<ParameterSet> Pps,
    byte[] AudioSpecificConfig)
{
    /// <summary>
    /// These are set through an object initializer rather than the constructor, and SourceLabel
    /// stays empty when omitted.
    /// </summary>
    public SourceKind SourceKind { get; init; }
    public string SourceLabel { get; init; } = "";
}

public sealed record VideoMessage(
    ulong CaptureTimeNs,
    ulong DeliverTimeNs,
    uint FrameIndex,
    VideoFlags Flags,
    uint Duration100Ns,
    byte[] AccessUnit);
