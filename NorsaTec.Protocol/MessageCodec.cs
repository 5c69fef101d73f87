/*
 * Turns protocol messages into byte arrays and back, and wraps each payload in a frame with a
 * length and type header. Pack builds one frame. TryTakeFrame takes complete frames off the front
 * of a receive buffer and leaves a partial frame in place until more bytes arrive. Each Encode
 * method writes fields through ByteWriter in a fixed order, and its Decode twin reads them back
 * through ByteReader in that same order, so the two must change together. Stream configuration
 * adds parameter-set lists and an optional trailing source kind and label, which a shorter payload
 * may omit.
 */
namespace NorsaTec.Protocol;

public static class MessageCodec
{
    private const int MaxFramePayload = ProtocolConstants.MaxPayloadBytes;
    private const int FrameHeaderSize = ProtocolConstants.HeaderSize;
    private const int DeviceIdSize = 16;
    private const int MaxSourceLabelChars = 120;

    /// <summary>
    /// The header is a 32-bit payload length, a 16-bit message type and a reserved 16-bit zero,
    /// followed by the payload. Oversize payloads are refused with the same limit that TryTakeFrame
    /// enforces on receive.
    /// </summary>
    public static byte[] Pack(MessageType type, byte[] payload)
    {
        if (payload.Length > MaxFramePayload)
        {
            throw new InvalidDataException("Payload exceeds the protocol limit.");
        }

        var writer = new ByteWriter(FrameHeaderSize + payload.Length);
        writer.U32((uint)payload.Length);
        writer.U16((ushort)type);
        writer.U16(0);
        writer.Bytes(payload);
        return writer.ToArray();
    }

    /// <summary>
    /// Returns false without consuming anything when the buffer holds less than a full header, or
    /// less than the frame the header announces. On success it removes exactly one frame from the
    /// front, so repeated calls drain every complete frame. Example: a header announcing 10 payload
    /// bytes with only 6 of them buffered returns false and keeps all bytes.
    /// </summary>
    public static bool TryTakeFrame(List<byte> buffer, out MessageType type, out byte[] payload)
    {
        type = 0;
        payload = Array.Empty<byte>();
        if (buffer.Count < FrameHeaderSize)
        {
            return false;
        }

        // The span views the list's own storage, so the list must not change until the payload has
        // been read out below.
        var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(buffer);
        var reader = new ByteReader(span);
        var length = reader.U32();
        // This is checked from the header alone, so an oversized frame is refused before its
        // payload arrives. The check also keeps the cast of length to int below from going
        // negative.
        if (length > MaxFramePayload)
        {
            throw new InvalidDataException("Peer sent a frame larger than 8 MiB.");
        }

        var frameSize = FrameHeaderSize + (int)length;
        if (buffer.Count < frameSize)
        {
            return false;
        }

        type = (MessageType)reader.U16();
        // Reserved header field, read only to move past it.
        reader.U16();
        payload = reader.BytesCopy((int)length);
        // This runs after the payload is read, because removing shifts the storage the span points
        // at.
        buffer.RemoveRange(0, frameSize);
        return true;
    }

    /// <summary>
    /// A null device id is treated as empty and so fails the 16-byte check. The field order here
    /// must match DecodeHello.
    /// </summary>
    public static byte[] EncodeHello(HelloMessage message)
    {
        var deviceId = message.DeviceId ?? Array.Empty<byte>();
        if (deviceId.Length != DeviceIdSize)
        {
            throw new ArgumentException("Device id must be 16 bytes.", nameof(message));
        }

        var writer = new ByteWriter(256);
        writer.U16(message.Version);
        writer.U16(message.MinVersion);
        writer.Bytes(deviceId);
        writer.Utf8(message.PcName);
        writer.U16(message.Port);
        writer.U32((uint)message.Capabilities);
        writer.U64(message.ServerTimeNs);
        return writer.ToArray();
    }

    public static HelloMessage DecodeHello(ReadOnlySpan<byte> payload)
    {
        var reader = new ByteReader(payload);
        // C# evaluates arguments left to right, so the reads follow the constructor's parameter
        // order, which is the wire order.
        return new HelloMessage(
            reader.U16(),
            reader.U16(),
            reader.BytesCopy(DeviceIdSize),
            reader.Utf8(),
            reader.U16(),
            (Capabilities)reader.U32(),
            reader.U64());
    }

    public static byte[] EncodeClientHello(ClientHelloMessage message)
    {
        var writer = new ByteWriter(256);
        writer.U16(message.Version);
        writer.Utf8(message.ClientName);
        writer.Utf8(message.ClientId);
        writer.U32((uint)message.Capabilities);
        return writer.ToArray();
    }

    public static ClientHelloMessage DecodeClientHello(ReadOnlySpan<byte> payload)
    {
        var reader = new ByteReader(payload);
        return new ClientHelloMessage(reader.U16(), reader.Utf8(), reader.Utf8(), (Capabilities)reader.U32());
    }

    public static byte[] EncodePairRequest(PairRequestMessage message)
    {
        var writer = new ByteWriter(256);
        writer.U8((byte)message.Method);
        writer.Utf8(message.Secret);
        return writer.ToArray();
    }

    public static PairRequestMessage DecodePairRequest(ReadOnlySpan<byte> payload)
    {
        var reader = new ByteReader(payload);
        return new PairRequestMessage((PairMethod)reader.U8(), reader.Utf8());
    }

    public static byte[] EncodePairAccept(PairAcceptMessage message)
    {
        var writer = new ByteWriter(256);
        writer.Utf8(message.Token);
        writer.U32(message.SessionId);
        return writer.ToArray();
    }

    public static PairAcceptMessage DecodePairAccept(ReadOnlySpan<byte> payload)
    {
        var reader = new ByteReader(payload);
        return new PairAcceptMessage(reader.Utf8(), reader.U32());
    }

    public static byte[] EncodePairReject(PairRejectMessage message)
    {
        var writer = new ByteWriter(256);
        writer.U16((ushort)message.Reason);
        writer.Utf8(message.Message);
        return writer.ToArray();
    }

    public static PairRejectMessage DecodePairReject(ReadOnlySpan<byte> payload)
    {
        var reader = new ByteReader(payload);
        return new PairRejectMessage((PairRejectReason)reader.U16(), reader.Utf8());
    }

    /// <summary>
    /// Parameter sets go as three counted lists (VPS, SPS, PPS), then the audio specific config as
    /// a blob, with null treated as empty. The source label is cut to MaxSourceLabelChars
    /// characters, so a 150-character label is sent as its first 120.
    /// </summary>
    public static byte[] EncodeStreamConfig(StreamConfigMessage message)
    {
        var writer = new ByteWriter(512);
        writer.U8((byte)message.Codec);
        writer.U8(message.Profile);
        writer.U8(message.Level);
        writer.U8(message.NalLengthSize);
        writer.U16(message.Width);
        writer.U16(message.Height);
        writer.U32(message.FpsNumerator);
        writer.U32(message.FpsDenominator);
        writer.U32(message.BitrateBps);
        writer.U16(message.GopFrames);
        writer.U8((byte)message.RateControl);
        writer.U8((byte)message.AudioCodec);
        writer.U32(message.AudioSampleRate);
        writer.U16(message.AudioChannels);
        writer.U32(message.AudioBitrateBps);
        WriteSets(writer, message.Vps);
        WriteSets(writer, message.Sps);
        WriteSets(writer, message.Pps);
        writer.Blob16(message.AudioSpecificConfig ?? Array.Empty<byte>());
        writer.U8((byte)message.SourceKind);
        writer.Utf8(Truncate(message.SourceLabel ?? "", MaxSourceLabelChars));
        return writer.ToArray();
    }

    public static StreamConfigMessage DecodeStreamConfig(ReadOnlySpan<byte> payload)
    {
        var reader = new ByteReader(payload);
        var codec = (VideoCodec)reader.U8();
        var profile = reader.U8();
        var level = reader.U8();
        var nalLength = reader.U8();
        var width = reader.U16();
        var height = reader.U16();
        var fpsNum = reader.U32();
        var fpsDen = reader.U32();
        var bitrate = reader.U32();
        var gop = reader.U16();
        var rate = (RateControlMode)reader.U8();
        var audioCodec = (AudioCodec)reader.U8();
        var audioSampleRate = reader.U32();
        var audioChannels = reader.U16();
        var audioBitrate = reader.U32();
        var vps = ReadSets(ref reader);
        var sps = ReadSets(ref reader);
        var pps = ReadSets(ref reader);
        var asc = reader.Blob16();
        var sourceKind = SourceKind.Unspecified;
        var sourceLabel = "";
        // Source kind and label come last, so a payload that ends after the audio config still
        // decodes, giving Unspecified and an empty label.
        if (reader.Remaining >= 1)
        {
            sourceKind = (SourceKind)reader.U8();
        }

        // A label is attempted only when at least two bytes remain after the kind. If reading it
        // throws either exception caught below, the label falls back to empty and the rest of the
        // config is kept.
        if (reader.Remaining >= 2)
        {
            try
            {
                sourceLabel = reader.Utf8();
            }
            catch (InvalidDataException)
            {
                sourceLabel = "";
            }
            catch (ArgumentOutOfRangeException)
            {
                sourceLabel = "";
            }
        }

        return new StreamConfigMessage(codec, profile, level, nalLength, width, height, fpsNum, fpsDen, bitrate, gop, rate, audioCodec, audioSampleRate, audioChannels, audioBitrate, vps, sps, pps, asc)
        {
            SourceKind = sourceKind,
            SourceLabel = sourceLabel
        };
    }

    /// <summary>
    /// The fixed fields take 8+8+4+4+4+4 = 32 bytes, which sets the writer size. The access unit
    /// carries its own 32-bit length even inside a length-prefixed frame, and a null unit is sent
    /// as length 0.
    /// </summary>
    public static byte[] EncodeVideo(VideoMessage message)
    {
        var au = message.AccessUnit ?? Array.Empty<byte>();
        var writer = new ByteWriter(32 + au.Length);
        writer.U64(message.CaptureTimeNs);
        writer.U64(message.DeliverTimeNs);
        writer.U32(message.FrameIndex);
        writer.U32((uint)message.Flags);
        writer.U32(message.Duration100Ns);
        writer.U32((uint)au.Length);
        writer.Bytes(au);
        return writer.ToArray();
    }

    public static VideoMessage DecodeVideo(ReadOnlySpan<byte> payload)
    {
        var reader = new ByteReader(payload);
        var captureTime = reader.U64();
        var deliverTime = reader.U64();
        var frameIndex = reader.U32();
        var flags = (VideoFlags)reader.U32();
        var duration = reader.U32();
        // The length is taken from the payload's own field, not from the count of bytes remaining.
        var length = (int)reader.U32();
        return new VideoMessage(captureTime, deliverTime, frameIndex, flags, duration, reader.BytesCopy(length));
    }

    /// <summary>
    /// The fixed fields take 26 bytes (8+4+4+2+4+4) before the data, which is length-prefixed as in
    /// video. A null payload is sent as empty.
    /// </summary>
    public static byte[] EncodeAudio(AudioMessage message)
    {
        var data = message.Payload ?? Array.Empty<byte>();
        var writer = new ByteWriter(32 + data.Length);
        writer.U64(message.CaptureTimeNs);
        writer.U32(message.Flags);
        writer.U32(message.SampleRate);
        writer.U16(message.Channels);
        writer.U32(message.DurationSamples);
        writer.U32((uint)data.Length);
        writer.Bytes(data);
        return writer.ToArray();
    }

    public static AudioMessage DecodeAudio(ReadOnlySpan<byte> payload)
    {
        var reader = new ByteReader(payload);
        // The data length is read while the last argument is evaluated, after DurationSamples,
        // which matches the encoder order.
        return new AudioMessage(reader.U64(), reader.U32(), reader.U32(), reader.U16(), reader.U32(), reader.BytesCopy((int)reader.U32()));
    }

    /// <summary>
    /// Writes 12 bytes: the 32-bit sequence, then the 64-bit client time.
    /// </summary>
    public static byte[] EncodeClockPing(ClockPingMessage message)
    {
        var writer = new ByteWriter(16);
        writer.U32(message.Sequence);
        writer.U64(message.T0ClientNs);
        return writer.ToArray();
    }

    public static ClockPingMessage DecodeClockPing(ReadOnlySpan<byte> payload)
    {
        var reader = new ByteReader(payload);
        return new ClockPingMessage(reader.U32(), reader.U64());
    }

    /// <summary>
    /// Carries the same sequence and client-time fields as the ping, plus two server timestamps, 28
    /// bytes in all.
    /// </summary>
    public static byte[] EncodeClockPong(ClockPongMessage message)
    {
        var writer = new ByteWriter(32);
        writer.U32(message.Sequence);
        writer.U64(message.T0ClientNs);
        writer.U64(message.T1ServerRecvNs);
        writer.U64(message.T2ServerSendNs);
        return writer.ToArray();
    }

    public static ClockPongMessage DecodeClockPong(ReadOnlySpan<byte> payload)
    {
        var reader = new ByteReader(payload);
        return new ClockPongMessage(reader.U32(), reader.U64(), reader.U64(), reader.U64());
    }

    public static byte[] EncodeKeyframeRequest(KeyframeRequestMessage message)
    {
        var writer = new ByteWriter(8);
        writer.U32(message.LastGoodFrameIndex);
        writer.U32((uint)message.Reason);
        return writer.ToArray();
    }

    public static KeyframeRequestMessage DecodeKeyframeRequest(ReadOnlySpan<byte> payload)
    {
        var reader = new ByteReader(payload);
        return new KeyframeRequestMessage(reader.U32(), (KeyframeReason)reader.U32());
    }

    /// <summary>
    /// Writes 20 bytes: four 32-bit values (the clock offset signed), the decode queue depth, and a
    /// zero 16-bit pad that DecodeLatencyReport does not read.
    /// </summary>
    public static byte[] EncodeLatencyReport(LatencyReportMessage message)
    {
        var writer = new ByteWriter(24);
        writer.U32(message.SmoothedEndToEndUs);
        writer.U32(message.JitterUs);
        writer.U32(message.RttUs);
        writer.I32(message.ClockOffsetUs);
        writer.U16(message.DecodeQueueFrames);
        writer.U16(0);
        return writer.ToArray();
    }

    public static LatencyReportMessage DecodeLatencyReport(ReadOnlySpan<byte> payload)
    {
        var reader = new ByteReader(payload);
        return new LatencyReportMessage(reader.U32(), reader.U32(), reader.U32(), reader.I32(), reader.U16());
    }

    public static byte[] EncodeGoodbye(GoodbyeMessage message)
    {
        var writer = new ByteWriter(256);
        writer.U16(message.Reason);
        writer.Utf8(message.Message);
        return writer.ToArray();
    }

    public static GoodbyeMessage DecodeGoodbye(ReadOnlySpan<byte> payload)
    {
        var reader = new ByteReader(payload);
        return new GoodbyeMessage(reader.U16(), reader.Utf8());
    }

    public static byte[] EncodeKeepAlive(KeepAliveMessage message)
    {
        var writer = new ByteWriter(8);
        writer.U64(message.SenderTimeNs);
        return writer.ToArray();
    }

    public static KeepAliveMessage DecodeKeepAlive(ReadOnlySpan<byte> payload)
    {
        var reader = new ByteReader(payload);
        return new KeepAliveMessage(reader.U64());
    }

    /// <summary>
    /// Cuts by UTF-16 char count, not by encoded byte length.
    /// </summary>
    private static string Truncate(string value, int maxChars)
    {
        return value.Length <= maxChars ? value : value[..maxChars];
    }

    /// <summary>
    /// A null list is written as count 0. The count is a single byte, so more than 255 sets cannot
    /// be encoded and throws.
    /// </summary>
    private static void WriteSets(ByteWriter writer, IReadOnlyList<ParameterSet>? sets)
    {
        sets ??= Array.Empty<ParameterSet>();
        if (sets.Count > 255)
        {
            throw new InvalidDataException("Too many parameter sets.");
        }

        writer.U8((byte)sets.Count);
        foreach (var set in sets)
        {
            writer.Blob16(set.Bytes);
        }
    }

    /// <summary>
    /// Mirrors WriteSets: a one-byte count followed by that many blobs. A count of 0 gives an empty
    /// list, not null.
    /// </summary>
    private static List<ParameterSet> ReadSets(ref ByteReader reader)
    {
        var count = reader.U8();
        var result = new List<ParameterSet>(count);
        for (var i = 0; i < count; i++)
        {
            result.Add(new ParameterSet(reader.Blob16()));
        }

        return result;
    }
}
