/*
 * Runs a real CamServer over loopback TCP and checks pairing, refusal, shutdown and delivery rules
 * end to end. ServerRig builds a server whose authorizer is a PairingAuthority over a PairedStore
 * in a throwaway folder, and it opens CamClient connections to that server. RawClient writes and
 * reads frames by hand through MessageCodec, for cases CamClient cannot produce. Many outcomes
 * happen on the server's own threads, so tests poll with WaitUntil rather than asserting at once.
 * Each test disposes its rig, which releases the port and deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using NorsaTec.Protocol;
using Xunit;

namespace NorsaTec.Tests;

/// <summary>Seals tokens by reversing them, so a test can see they are not stored as given.</summary>
internal sealed class ReversingProtector : ITokenProtector
{
    /// <summary>
    /// Reversing twice gives back the input, so the store can unseal whatever it sealed on reload,
    /// while the bytes it writes differ from the plain token.
    /// </summary>
    public byte[] Protect(byte[] plain) => plain.Reverse().ToArray();
    public byte[] Unprotect(byte[] sealedBytes) => sealedBytes.Reverse().ToArray();
}

/// <summary>A CamServer on loopback, port 0, that pairs through PairingAuthority over a PairedStore.</summary>
internal sealed class ServerRig : IDisposable
{
    /// <summary>
    /// The only code the authority ever expects in these tests; a connection that passes no secret
    /// sends this one.
    /// </summary>
    public const string Code = "4821";
    /// <summary>
    /// A fresh temporary folder per rig, so the stores of different tests never share a file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("norsatec-").FullName;

    public ServerRig(PairingLockout? lockout = null)
    {
        Store = new PairedStore(Path.Combine(_folder, "paired.json"), new ReversingProtector());
        var authority = new PairingAuthority(() => Code, Store, lockout);
        // Port 0 lets the operating system pick any free port, so tests always reach the server
        // through BoundPort after the constructor has started it.
        Server = new CamServer(new CamServerOptions
        {
            Port = 0,
            PcName = "Test PC",
            Capabilities = FeatureNegotiation.ServerV2,
            Authorize = authority.Decide,
        });
        Server.Start();
    }

    public PairedStore Store { get; }
    public CamServer Server { get; }

    /// <summary>
    /// Each connection waits up to 4000 ms. With useToken the secret is sent as a session token
    /// instead of a PIN, and extra adds capabilities such as Opus to what the client announces.
    /// </summary>
    public CamClient Connect(string clientId = "ipad-1", string secret = Code, bool useToken = false, Capabilities extra = Capabilities.None)
        => CamClient.Connect("127.0.0.1", Server.BoundPort, "Test iPad", clientId, secret, useToken, 4000, extra);

    public void Dispose()
    {
        // The server is stopped before the folder is deleted, so no connection is still pairing
        // and writing paired.json into a directory that is gone.
        Server.Dispose();
        Directory.Delete(_folder, true);
    }
}

/// <summary>Speaks the wire format by hand, for what CamClient never sends or never reads.</summary>
internal sealed class RawClient : IDisposable
{
    private readonly TcpClient _client = new();
    /// <summary>
    /// Holds bytes received but not yet cut into frames. A frame may arrive split over several
    /// reads, so leftovers stay here between calls.
    /// </summary>
    private readonly List<byte> _incoming = new();

    public RawClient(int port)
    {
        _client.Connect("127.0.0.1", port);
        // Without a timeout, a frame that never comes would hang the test; with it, Read throws
        // after 4 s instead.
        _client.ReceiveTimeout = 4000;
    }

    public void Send(MessageType type, byte[] payload)
        => _client.GetStream().Write(MessageCodec.Pack(type, payload));

    /// <summary>The next frame of the given type, skipping others; null when the server closes.</summary>
    public byte[]? Next(MessageType wanted)
    {
        var chunk = new byte[64 * 1024];
        while (true)
        {
            // Frames already buffered are used first. TryTakeFrame removes each frame it returns,
            // so frames of other types are dropped for good.
            while (MessageCodec.TryTakeFrame(_incoming, out var type, out var payload))
                if (type == wanted) return payload;
            int n = _client.GetStream().Read(chunk, 0, chunk.Length);
            // A read of zero bytes means the server closed its side, which is how the shutdown
            // tests see the end.
            if (n <= 0) return null;
            // Only the n bytes actually read are kept; the rest of the chunk holds stale data.
            _incoming.AddRange(chunk[..n]);
        }
    }

    public void Dispose() => _client.Dispose();
}

public class CamServerTests
{
    private static void WaitUntil(Func<bool> condition)
    {
        // Polls every 10 ms for up to 4 s. The final Assert checks once more, so a condition that
        // never came true fails the test instead of passing silently.
        var deadline = Environment.TickCount64 + 4000;
        while (!condition() && Environment.TickCount64 < deadline) Thread.Sleep(10);
        Assert.True(condition());
    }

    [Fact]
    public void An_ipad_pairs_by_code_then_comes_back_with_its_token()
    {
        using var rig = new ServerRig();
        ConnectedClient? accepted = null;
        // The event is raised on a server thread, and the assert below reads the field only after
        // WaitUntil has seen the client arrive.
        rig.Server.ClientAccepted += client => accepted = client;

        string token;
        using (var first = rig.Connect())
        {
            Assert.True(first.Paired);
            Assert.Equal("Test PC", first.Hello!.PcName);
            Assert.Equal(rig.Server.DeviceId, first.Hello.DeviceId);
            token = first.SessionToken!;
            // The server issues a 64-character session token, and the store has saved that same
            // token under this client id.
            Assert.Equal(64, token.Length);
            Assert.Equal(token, rig.Store.Find("ipad-1")!.Token);
            WaitUntil(() => rig.Server.HasClient);
            Assert.Equal("Test iPad", accepted!.ClientName);
        }
        // The first link must be fully gone, or the next attempt could be refused as busy rather
        // than for its token.
        WaitUntil(() => !rig.Server.HasClient);

        // A valid token presented under a different client id is refused, so a token is bound to
        // the id it was issued to.
        var wrongToken = Assert.Throws<InvalidOperationException>(() => rig.Connect("ipad-2", secret: token, useToken: true));
        Assert.Equal("This iPad needs to pair again.", wrongToken.Message);

        // The original id with its token reconnects without a PIN and gets the same token back.
        using var again = rig.Connect(secret: token, useToken: true);
        Assert.Equal(token, again.SessionToken);
    }

    [Fact]
    public void A_wrong_code_is_refused_and_the_fifth_locks_pairing_even_for_the_right_code()
    {
        // The lockout reads the time through this lambda, which captures now, so changing now
        // below moves the lockout's clock.
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        using var rig = new ServerRig(new PairingLockout(() => now));

        // With MaxFailures at five, the first four wrong codes get the plain wrong-code message.
        for (int i = 1; i < PairingLockout.MaxFailures; i++)
        {
            var wrong = Assert.Throws<InvalidOperationException>(() => rig.Connect(secret: "0000"));
            Assert.Equal("That code doesn't match CydaZa Cam.", wrong.Message);
        }
        // The failure that reaches MaxFailures is answered with the lockout message instead.
        var locked = Assert.Throws<InvalidOperationException>(() => rig.Connect(secret: "0000"));
        Assert.Equal("Too many wrong codes. Try again in 30 seconds.", locked.Message);
        // While the lockout holds, even the right code is refused and nothing is stored.
        Assert.Throws<InvalidOperationException>(() => rig.Connect());
        Assert.Equal(0, rig.Store.Count);

        // Exactly LockFor later the lock has lifted, and the right code pairs.
        now += PairingLockout.LockFor;
        using var client = rig.Connect();
        Assert.True(client.Paired);
    }

    [Fact]
    public void A_second_ipad_is_refused_as_busy_and_the_first_keeps_its_link()
    {
        using var rig = new ServerRig();
        using var first = rig.Connect("ipad-1");
        WaitUntil(() => rig.Server.HasClient);

        // A different client id is turned away while ipad-1 holds the link, and the server's
        // current client stays ipad-1.
        var busy = Assert.Throws<InvalidOperationException>(() => rig.Connect("ipad-2"));
        Assert.Equal("CydaZa Cam is already paired with another iPad.", busy.Message);
        Assert.Equal("ipad-1", rig.Server.Client!.ClientId);

        // The same iPad reconnecting replaces its own older link instead.
        using var same = rig.Connect("ipad-1");
        Assert.True(same.Paired);
    }

    [Fact]
    public void Stopping_the_server_also_closes_a_connection_that_never_paired()
    {
        using var rig = new ServerRig();
        using var raw = new RawClient(rig.Server.BoundPort);
        // The server sends Hello as soon as a socket connects, before the client has said
        // anything.
        Assert.NotNull(raw.Next(MessageType.Hello));

        rig.Server.Dispose();
        // The connection never paired, yet shutdown must still close it: Next sees a zero-byte
        // read and returns null. A socket left open would make Read time out and throw.
        Assert.Null(raw.Next(MessageType.PairAccept));
    }

    [Fact]
    public void A_client_that_gets_no_hello_gives_up_and_closes_its_socket()
    {
        // This listener never accepts or writes. The connection completes in its backlog, but no
        // Hello ever arrives.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            int port = ((IPEndPoint)silent.LocalEndpoint).Port;
            // The 300 ms timeout runs out while waiting for Hello, so Connect throws
            // TimeoutException.
            Assert.Throws<TimeoutException>(() => CamClient.Connect("127.0.0.1", port, "Test iPad", "ipad-1", ServerRig.Code, false, 300));

            // The client's pending connection is accepted only now, after the client has given up.
            using var accepted = silent.AcceptTcpClient();
            accepted.ReceiveTimeout = 4000;
            var chunk = new byte[256];
            // Reading until zero shows that the client closed its socket; an open socket would hit
            // the 4 s receive timeout and fail the test.
            while (accepted.GetStream().Read(chunk, 0, chunk.Length) > 0) { }
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public void A_client_of_another_protocol_version_is_refused()
    {
        using var rig = new ServerRig();
        using var raw = new RawClient(rig.Server.BoundPort);
        Assert.NotNull(raw.Next(MessageType.Hello));

        // Version 2 is announced where the other raw tests send 1. The correct code follows, so
        // the version is the only possible reason for the refusal.
        raw.Send(MessageType.ClientHello, MessageCodec.EncodeClientHello(new ClientHelloMessage(2, "Future iPad", "ipad-9", Capabilities.H264)));
        raw.Send(MessageType.PairRequest, MessageCodec.EncodePairRequest(new PairRequestMessage(PairMethod.Pin, ServerRig.Code)));

        // The reject carries the Version reason, and the store stays empty.
        var reject = MessageCodec.DecodePairReject(raw.Next(MessageType.PairReject));
        Assert.Equal(PairRejectReason.Version, reject.Reason);
        Assert.Equal(0, rig.Store.Count);
    }

    [Fact]
    public void The_stream_config_arrives_before_the_first_picture()
    {
        using var rig = new ServerRig();
        // This config is published before any client exists, yet it must still reach a client that
        // connects later.
        rig.Server.PublishStreamConfig(MessageCodecTests.Config());
        using var client = rig.Connect();

        rig.Server.PublishVideo(new VideoMessage(1, 2, 0, VideoFlags.Keyframe, 333333, new byte[] { 1 }));
        Assert.NotNull(client.WaitForVideo(4000));
        // By the time the first picture has arrived, the config is already in hand.
        Assert.NotNull(client.Config);
        Assert.Equal(SourceKind.Screen, client.Config!.SourceKind);
    }

    [Fact]
    public void A_waiting_keyframe_is_not_replaced_by_a_later_delta_frame()
    {
        using var rig = new ServerRig();
        using var client = rig.Connect();
        WaitUntil(() => rig.Server.HasClient);

        // Several megabytes of control traffic go out before any video, so both pictures below
        // are queued while the writer is still busy.
        var bulky = MessageCodecTests.Config(sps: new byte[60_000]);
        // 40 configs with 60,000 SPS bytes each come to about 2.4 MB queued ahead of the pictures.
        for (int i = 0; i < 40; i++) rig.Server.PublishStreamConfig(bulky);
        // Keyframe 7 and then delta 8 are published while that backlog is still draining.
        rig.Server.PublishVideo(new VideoMessage(1, 2, 7, VideoFlags.Keyframe, 333333, new byte[] { 1 }));
        rig.Server.PublishVideo(new VideoMessage(3, 4, 8, VideoFlags.None, 333333, new byte[] { 2 }));

        // The client's first picture is keyframe 7, so the later delta did not take its place in
        // the queue.
        var first = client.WaitForVideo(4000);
        Assert.NotNull(first);
        Assert.Equal(7u, first!.FrameIndex);
        Assert.True(first.Flags.HasFlag(VideoFlags.Keyframe));
    }

    [Fact]
    public void Audio_goes_only_to_an_ipad_that_named_opus_and_the_config_is_fitted_to_each()
    {
        var audio = new AudioMessage(5, 0, 48000, 2, 480, new byte[] { 1, 2 });
        using var rig = new ServerRig();
        rig.Server.PublishStreamConfig(MessageCodecTests.Config(AudioCodec.Opus));

        using (var plain = rig.Connect("ipad-1"))
        {
            WaitUntil(() => plain.Config != null);
            // This client named no Opus, so its copy of the config has codec None, rate 0 and 0
            // channels, although the published config says Opus.
            Assert.Equal((AudioCodec.None, 0u, (ushort)0), (plain.Config!.AudioCodec, plain.Config.AudioSampleRate, plain.Config.AudioChannels));
            Assert.False(rig.Server.ClientAcceptsOpus);
            rig.Server.PublishAudio(audio);
            // Audio published now is not sent to this client, and 300 ms without any audio is
            // taken as proof.
            Assert.Null(plain.WaitForAudio(300));
        }
        // The old link must end before ipad-1 connects again, this time naming Opus.
        WaitUntil(() => !rig.Server.HasClient);

        using var opus = rig.Connect("ipad-1", extra: Capabilities.Opus);
        WaitUntil(() => opus.Config != null);
        // Having named Opus, the same id now gets the config with Opus kept and receives the audio
        // payload.
        Assert.Equal(AudioCodec.Opus, opus.Config!.AudioCodec);
        Assert.True(rig.Server.ClientAcceptsOpus);
        rig.Server.PublishAudio(audio);
        Assert.Equal(new byte[] { 1, 2 }, opus.WaitForAudio(4000)!.Payload);
    }

    [Fact]
    public void Clock_pings_are_answered_and_keyframe_and_latency_reports_raise_events()
    {
        using var rig = new ServerRig();
        var keyframes = new List<KeyframeReason>();
        LatencyReportMessage? latency = null;
        // The handlers run on server threads, so the list is locked both here and where it is
        // read.
        rig.Server.KeyframeRequested += request => { lock (keyframes) keyframes.Add(request.Reason); };
        rig.Server.LatencyReported += report => latency = report;

        using var client = rig.Connect();
        // The client needs one clock pong before TryGetBest can report a round trip; on loopback
        // it may be zero but is never negative.
        Assert.True(client.WaitForClock(4000));
        Assert.True(client.Clock.TryGetBest(out _, out var rtt));
        Assert.True(rtt >= 0);

        client.RequestKeyframe(12);
        client.SendLatency(new LatencyReportMessage(40_000, 1_000, 8_000, 250, 2));
        WaitUntil(() => latency != null);
        WaitUntil(() => { lock (keyframes) return keyframes.Count == 2; });
        // The server raises a Connect request of its own when the link comes up, and the client's
        // request then arrives as Stall, in that order.
        Assert.Equal(new[] { KeyframeReason.Connect, KeyframeReason.Stall }, keyframes);
        Assert.Equal(250, latency!.ClockOffsetUs);
    }

    [Fact]
    public void A_goodbye_sent_during_a_large_picture_waits_for_it_to_finish()
    {
        using var rig = new ServerRig();
        using var raw = new RawClient(rig.Server.BoundPort);
        raw.Send(MessageType.ClientHello, MessageCodec.EncodeClientHello(new ClientHelloMessage(1, "iPad", "ipad-1", Capabilities.H264)));
        raw.Send(MessageType.PairRequest, MessageCodec.EncodePairRequest(new PairRequestMessage(PairMethod.Pin, ServerRig.Code)));
        Assert.NotNull(raw.Next(MessageType.PairAccept));
        WaitUntil(() => rig.Server.HasClient);

        // Nothing is read for a while, so the writer stops part-way through the picture.
        var picture = Enumerable.Range(0, 4 << 20).Select(i => (byte)(i * 7)).ToArray();
        // 4 MiB of a repeating pattern (4 << 20 bytes) is far more than the socket buffers hold
        // while nobody reads, so the writer blocks partway through the frame.
        rig.Server.PublishVideo(new VideoMessage(1, 2, 3, VideoFlags.Keyframe, 333333, picture));
        Thread.Sleep(300);
        // Goodbye is published from another thread because it may wait behind the picture, and the
        // test thread must stay free to read.
        var goodbye = new Thread(() => rig.Server.PublishGoodbye("Stopped."));
        goodbye.Start();
        // This pause gives the goodbye time to queue behind the picture before reading starts.
        Thread.Sleep(300);

        // The picture must arrive whole and before the goodbye; a goodbye written into its middle
        // would break the framing.
        Assert.Equal(picture, MessageCodec.DecodeVideo(raw.Next(MessageType.Video)).AccessUnit);
        Assert.Equal("Stopped.", MessageCodec.DecodeGoodbye(raw.Next(MessageType.Goodbye)).Message);
        // Once the picture has been read, PublishGoodbye returns.
        Assert.True(goodbye.Join(4000));
    }

    [Fact]
    public void Goodbye_goes_both_ways()
    {
        using var rig = new ServerRig();
        var left = 0;
        // Interlocked is used because ClientLeft fires on connection threads.
        rig.Server.ClientLeft += () => Interlocked.Increment(ref left);
        // A handler that throws on a connection's own thread is reported, not left to end the process.
        var faults = 0;
        rig.Server.ClientLeft += () => throw new InvalidOperationException("handler");
        // Faulted counts how many times the throwing handler's exceptions are reported.
        rig.Server.Faulted += _ => Interlocked.Increment(ref faults);

        using (var raw = new RawClient(rig.Server.BoundPort))
        {
            raw.Send(MessageType.ClientHello, MessageCodec.EncodeClientHello(new ClientHelloMessage(1, "iPad", "ipad-1", Capabilities.H264)));
            raw.Send(MessageType.PairRequest, MessageCodec.EncodePairRequest(new PairRequestMessage(PairMethod.Pin, ServerRig.Code)));
            Assert.NotNull(raw.Next(MessageType.PairAccept));
            WaitUntil(() => rig.Server.HasClient);

            // A blank message is replaced by the default text checked below.
            rig.Server.PublishGoodbye("  ");
            var goodbye = MessageCodec.DecodeGoodbye(raw.Next(MessageType.Goodbye));
            Assert.Equal("The encoder stopped.", goodbye.Message);
        }
        // Closing the raw socket counts as the first departure.
        WaitUntil(() => left == 1);

        // An iPad that says goodbye is let go at once.
        var client = rig.Connect();
        WaitUntil(() => rig.Server.HasClient);
        client.Dispose();
        // Disposing the client ends the second link: left reaches 2, and Client becomes null once
        // the server has cleared it.
        WaitUntil(() => left == 2 && !rig.Server.HasClient && rig.Server.Client == null);
        // The throwing handler ran on both departures, and each throw became one Faulted call.
        WaitUntil(() => faults == 2);
    }
}
