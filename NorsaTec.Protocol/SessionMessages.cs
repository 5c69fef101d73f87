namespace NorsaTec.Protocol;

/// <summary>AUDIO message body.</summary>
public sealed record AudioMessage(
    ulong CaptureTimeNs,
    uint Flags,
    uint SampleRate,
    ushort Channels,
    uint DurationSamples,
    byte[] Payload);

/// <summary>CLOCK_PING message body.</summary>
public sealed record ClockPingMessage(uint Sequence, ulong T0ClientNs);

/// <summary>CLOCK_PONG message body.</summary>
public sealed record ClockPongMessage(
    uint Sequence,
    ulong T0ClientNs,
    ulong T1ServerRecvNs,
    ulong T2ServerSendNs);

/// <summary>KEYFRAME_REQUEST message body.</summary>
public sealed record KeyframeRequestMessage(uint LastGoodFrameIndex, KeyframeReason Reason);

/// <summary>LATENCY_REPORT message body.</summary>
public sealed record LatencyReportMessage(
    uint SmoothedEndToEndUs,
    uint JitterUs,
    uint RttUs,
    int ClockOffsetUs,
    ushort DecodeQueueFrames);

/// <summary>GOODBYE message body.</summary>
public sealed record GoodbyeMessage(ushort Reason, string Message);

/// <summary>KEEP_ALIVE message body.</summary>
public sealed record KeepAliveMessage(ulong SenderTimeNs);
