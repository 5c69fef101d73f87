/*
 * Checks MessageCodec's framing and the encode and decode of every message. Pack wraps a payload
 * with a type and a length, and TryTakeFrame cuts whole frames off the front of a receive buffer
 * while leaving partial ones in place. Each Encode and Decode pair is tested by a round trip.
 * StreamConfig is also tested with a message that ends before its trailing source fields. Config
 * is shared with the server tests as their stream description.
 */
using NorsaTec.Protocol;
using Xunit;

namespace NorsaTec.Tests;

public class MessageCodecTests
{
    /// <summary>
    /// Audio rate, channels and bitrate are zero unless a codec is named; with a codec they are
    /// 48,000, 2 and 128,000. The sps argument lets a caller make the config as large as it needs.
    /// </summary>
    internal static StreamConfigMessage Config(AudioCodec audio = AudioCodec.None, byte[]? sps = null) => new(
        VideoCodec.H264, 100, 41, 4, 1920, 1080, 30, 1, 8_000_000, 30, RateControlMode.Cbr,
        audio, audio == AudioCodec.None ? 0u : 48_000, (ushort)(audio == AudioCodec.None ? 0 : 2), audio == AudioCodec.None ? 0u : 128_000,
        Array.Empty<ParameterSet>(),
        new[] { new ParameterSet(sps ?? new byte[] { 0x67, 0x64, 0x00, 0x29 }) },
        new[] { new ParameterSet(new byte[] { 0x68, 0xEE }) },
        Array.Empty<byte>())
    {
        // The source fields are set after construction, and they are the bytes the truncation test
        // cuts off the end of the encoding.
        SourceKind = SourceKind.Screen,
        SourceLabel = "Display 1 (2560×1440)",
    };

    [Fact]
    public void Pack_then_take_frame_gives_the_payload_back_and_leaves_the_rest()
    {
        var buffer = new List<byte>(MessageCodec.Pack(MessageType.KeepAlive, new byte[] { 1, 2, 3 }));
        // Only the first 5 bytes of a second frame follow the first one, as if a read had split
        // the frame.
        buffer.AddRange(MessageCodec.Pack(MessageType.ClockPing, new byte[] { 9 })[..5]);

        // Taking the first frame removes exactly its bytes, so the 5 partial bytes remain.
        Assert.True(MessageCodec.TryTakeFrame(buffer, out var type, out var payload));
        Assert.Equal(MessageType.KeepAlive, type);
        Assert.Equal(new byte[] { 1, 2, 3 }, payload);
        Assert.Equal(5, buffer.Count);
        // The second frame is still short of its header: nothing taken, nothing removed.
        Assert.False(MessageCodec.TryTakeFrame(buffer, out _, out _));
        Assert.Equal(5, buffer.Count);
    }

    [Fact]
    public void A_truncated_body_waits_and_an_oversized_length_throws_at_once()
    {
        var frame = MessageCodec.Pack(MessageType.Video, new byte[100]);
        // Half of a frame with a 100-byte payload: the header is complete but the body is not.
        var partial = new List<byte>(frame[..50]);
        Assert.False(MessageCodec.TryTakeFrame(partial, out _, out _));
        // A false result leaves the buffer untouched, so later bytes can be appended and the take
        // retried.
        Assert.Equal(50, partial.Count);

        var huge = new List<byte> { 0x01, 0x00, 0x80, 0x00, 7, 0, 0, 0 };   // 8 MiB + 1
        // An oversized length is refused from the header alone, before any body arrives, so a bad
        // length cannot make the reader buffer without end.
        Assert.Throws<InvalidDataException>(() => MessageCodec.TryTakeFrame(huge, out _, out _));
        // Pack applies the same 8 MiB limit when sending.
        Assert.Throws<InvalidDataException>(() => MessageCodec.Pack(MessageType.Video, new byte[8 * 1024 * 1024 + 1]));
    }

    [Fact]
    public void Every_message_survives_encode_and_decode()
    {
        var id = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
        var hello = MessageCodec.DecodeHello(MessageCodec.EncodeHello(
            new HelloMessage(1, 1, id, "Desk PC", 47730, FeatureNegotiation.ServerV2, 123456789)));
        // Hello is compared field by field because DeviceId is an array, and record equality
        // compares arrays by reference.
        Assert.Equal(id, hello.DeviceId);
        Assert.Equal(("Desk PC", (ushort)47730, FeatureNegotiation.ServerV2, 123456789UL),
                     (hello.PcName, hello.Port, hello.Capabilities, hello.ServerTimeNs));
        // DeviceId must be exactly 16 bytes, so a 3-byte id is rejected when encoding.
        Assert.Throws<ArgumentException>(() => MessageCodec.EncodeHello(hello with { DeviceId = new byte[3] }));

        var clientHello = new ClientHelloMessage(1, "iPad Pro", "abc", Capabilities.H264 | Capabilities.Opus);
        // Messages made only of strings, enums and numbers can be compared as whole records.
        Assert.Equal(clientHello, MessageCodec.DecodeClientHello(MessageCodec.EncodeClientHello(clientHello)));

        var request = new PairRequestMessage(PairMethod.Token, "secret");
        Assert.Equal(request, MessageCodec.DecodePairRequest(MessageCodec.EncodePairRequest(request)));
        var accept = new PairAcceptMessage("tok", 77);
        Assert.Equal(accept, MessageCodec.DecodePairAccept(MessageCodec.EncodePairAccept(accept)));
        var reject = new PairRejectMessage(PairRejectReason.Locked, "wait");
        Assert.Equal(reject, MessageCodec.DecodePairReject(MessageCodec.EncodePairReject(reject)));

        var config = Config(AudioCodec.Opus);
        var back = MessageCodec.DecodeStreamConfig(MessageCodec.EncodeStreamConfig(config));
        // The config holds arrays too, so chosen fields and each parameter set's bytes are
        // compared instead.
        Assert.Equal((config.Codec, config.Width, config.Height, config.BitrateBps, config.GopFrames, config.AudioCodec, config.AudioChannels),
                     (back.Codec, back.Width, back.Height, back.BitrateBps, back.GopFrames, back.AudioCodec, back.AudioChannels));
        Assert.Equal(config.Sps[0].Bytes, back.Sps[0].Bytes);
        Assert.Equal(config.Pps[0].Bytes, back.Pps[0].Bytes);
        // An empty VPS list stays empty after the round trip.
        Assert.Empty(back.Vps);
        Assert.Equal((SourceKind.Screen, "Display 1 (2560×1440)"), (back.SourceKind, back.SourceLabel));

        var video = MessageCodec.DecodeVideo(MessageCodec.EncodeVideo(new VideoMessage(10, 20, 3, VideoFlags.Keyframe, 333333, new byte[] { 5, 6 })));
        Assert.Equal((10UL, 20UL, 3U, VideoFlags.Keyframe, 333333U), (video.CaptureTimeNs, video.DeliverTimeNs, video.FrameIndex, video.Flags, video.Duration100Ns));
        Assert.Equal(new byte[] { 5, 6 }, video.AccessUnit);

        var audio = MessageCodec.DecodeAudio(MessageCodec.EncodeAudio(new AudioMessage(99, 0, 48000, 2, 480, new byte[] { 7, 8, 9 })));
        Assert.Equal((99UL, 48000U, (ushort)2, 480U), (audio.CaptureTimeNs, audio.SampleRate, audio.Channels, audio.DurationSamples));
        Assert.Equal(new byte[] { 7, 8, 9 }, audio.Payload);

        var ping = new ClockPingMessage(4, 1000);
        Assert.Equal(ping, MessageCodec.DecodeClockPing(MessageCodec.EncodeClockPing(ping)));
        var pong = new ClockPongMessage(4, 1000, 2000, 2100);
        Assert.Equal(pong, MessageCodec.DecodeClockPong(MessageCodec.EncodeClockPong(pong)));
        var keyframe = new KeyframeRequestMessage(41, KeyframeReason.Loss);
        Assert.Equal(keyframe, MessageCodec.DecodeKeyframeRequest(MessageCodec.EncodeKeyframeRequest(keyframe)));
        // A negative clock offset must survive the round trip, so that field is signed on the
        // wire.
        var latency = new LatencyReportMessage(50_000, 2_000, 9_000, -1_500, 3);
        Assert.Equal(latency, MessageCodec.DecodeLatencyReport(MessageCodec.EncodeLatencyReport(latency)));
        var goodbye = new GoodbyeMessage(1, "The encoder stopped.");
        Assert.Equal(goodbye, MessageCodec.DecodeGoodbye(MessageCodec.EncodeGoodbye(goodbye)));
        var keepAlive = new KeepAliveMessage(555);
        Assert.Equal(keepAlive, MessageCodec.DecodeKeepAlive(MessageCodec.EncodeKeepAlive(keepAlive)));
    }

    [Fact]
    public void A_stream_config_that_ends_before_its_source_fields_still_decodes()
    {
        var full = MessageCodec.EncodeStreamConfig(Config());
        // The label holds a non-ASCII character, so its UTF-8 byte count, not its string length,
        // sets the size of the cut.
        var label = System.Text.Encoding.UTF8.GetByteCount(Config().SourceLabel);
        // Removes the label bytes, a 2-byte length and one more byte from the end, so the message
        // ends just before its source fields.
        var withoutSource = full[..(full.Length - 1 - 2 - label)];

        var config = MessageCodec.DecodeStreamConfig(withoutSource);
        // The missing source fields decode as Unspecified and an empty label, and earlier fields
        // such as Width are intact.
        Assert.Equal((SourceKind.Unspecified, ""), (config.SourceKind, config.SourceLabel));
        Assert.Equal(1920, config.Width);

        // Cut inside the parameter sets, it is a broken message.
        Assert.Throws<InvalidDataException>(() => MessageCodec.DecodeStreamConfig(full[..30]));
    }
}
