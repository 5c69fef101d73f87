/*
 * Client end of the camera protocol over one TCP connection. Connect opens the socket, starts a
 * background reader and waits for the server's Hello. It then sends ClientHello and a pairing
 * request and waits for acceptance or rejection. The reader thread cuts incoming bytes into frames
 * and hands each to Handle, which records handshake state, queues video and audio under _gate and
 * feeds clock replies into Clock. Callers poll the queues with WaitForVideo and WaitForAudio, and
 * Send writes framed messages under the same lock.
 */
using System.Net.Sockets;

namespace NorsaTec.Protocol;

public sealed class CamClient : IDisposable
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly object _gate = new();
    /// <summary>
    /// Holds received bytes that do not yet make a whole frame; only the reader thread touches it.
    /// </summary>
    private readonly List<byte> _incoming = new();
    private readonly Queue<VideoMessage> _videos = new();
    private readonly Queue<AudioMessage> _audios = new();
    private readonly CancellationTokenSource _cts = new();
    private Thread? _reader;
    private uint _pingSequence;

    public HelloMessage? Hello { get; private set; }
    public StreamConfigMessage? Config { get; private set; }
    public string? SessionToken { get; private set; }
    public bool Paired { get; private set; }
    public string? RejectMessage { get; private set; }
    public ClockFilter Clock { get; } = new();

    private CamClient(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
    }

    public static CamClient Connect(string host, int port, string clientName, string clientId, string secret, bool useToken, int timeoutMs = 4000, Capabilities extraCapabilities = Capabilities.None)
    {
        var client = new TcpClient { NoDelay = true };
        // ConnectAsync is waited on with the timeout so an unreachable host cannot block forever.
        // A connection that times out or fails is closed before the exception leaves.
        bool connected;
        try { connected = client.ConnectAsync(host, port).Wait(timeoutMs); }
        catch { client.Dispose(); throw; }
        if (!connected)
        {
            client.Dispose();
            throw new TimeoutException("Timed out connecting to CydaZa Cam.");
        }

        var result = new CamClient(client);
        // Started before anything is sent, so the server's Hello can be read while Connect polls
        // for it.
        result._reader = new Thread(result.ReadLoop)
        {
            IsBackground = true,
            Name = "CydaZa Cam client",
        };
        result._reader.Start();

        // Both waits below measure from this start, so timeoutMs bounds Hello and pairing together.
        var started = Environment.TickCount64;
        while (result.Hello is null)
        {
            if (Environment.TickCount64 - started > timeoutMs)
            {
                result.Dispose();
                throw new TimeoutException("Timed out waiting for Hello.");
            }
            Thread.Sleep(10);
        }

        // Always advertises H.264, clock sync and keyframe requests; any other capabilities come
        // through extraCapabilities.
        result.Send(MessageType.ClientHello, MessageCodec.EncodeClientHello(new ClientHelloMessage(
            ProtocolConstants.ProtocolVersion,
            clientName,
            clientId,
            Capabilities.H264 | Capabilities.ClockSync | Capabilities.KeyframeRequest | extraCapabilities)));
        // The one secret field carries either a stored token or a PIN, chosen by useToken.
        result.Send(MessageType.PairRequest, MessageCodec.EncodePairRequest(new PairRequestMessage(
            useToken ? PairMethod.Token : PairMethod.Pin,
            secret)));

        // Ends on either a PairAccept, which sets Paired, or a PairReject, which sets
        // RejectMessage; Handle sets both on the reader thread.
        while (!result.Paired && result.RejectMessage is null)
        {
            if (Environment.TickCount64 - started > timeoutMs)
            {
                result.Dispose();
                throw new TimeoutException("Timed out waiting for pairing.");
            }
            Thread.Sleep(10);
        }

        if (!result.Paired)
        {
            var message = result.RejectMessage ?? "Pairing failed.";
            result.Dispose();
            throw new InvalidOperationException(message);
        }

        return result;
    }

    public VideoMessage? WaitForVideo(int timeoutMs)
    {
        var started = Environment.TickCount64;
        // Polls every 5 ms and returns the oldest queued video, or null once timeoutMs passes with
        // none queued. A timeout of zero or less returns null without looking at the queue.
        while (Environment.TickCount64 - started < timeoutMs)
        {
            lock (_gate)
            {
                if (_videos.Count > 0)
                    return _videos.Dequeue();
            }
            Thread.Sleep(5);
        }
        return null;
    }

    public AudioMessage? WaitForAudio(int timeoutMs)
    {
        // Polls the same way as WaitForVideo, measured against an absolute deadline.
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            lock (_gate)
            {
                if (_audios.Count > 0)
                    return _audios.Dequeue();
            }
            Thread.Sleep(5);
        }
        return null;
    }

    public void SendClockPing()
    {
        var sequence = ++_pingSequence;
        Send(MessageType.ClockPing, MessageCodec.EncodeClockPing(new ClockPingMessage(sequence, unchecked((ulong)ServerClock.NowNs()))));
    }

    public bool WaitForClock(int timeoutMs)
    {
        var started = Environment.TickCount64;
        // The ping goes out before the wait. Any observation already in Clock, including one from
        // an earlier ping, makes this return true at once.
        SendClockPing();
        while (Environment.TickCount64 - started < timeoutMs)
        {
            if (Clock.Count > 0)
                return true;
            Thread.Sleep(10);
        }
        return Clock.Count > 0;
    }

    public void RequestKeyframe(uint lastFrame = 0)
        => Send(MessageType.KeyframeRequest, MessageCodec.EncodeKeyframeRequest(new KeyframeRequestMessage(lastFrame, KeyframeReason.Stall)));

    public void SendLatency(LatencyReportMessage report)
        => Send(MessageType.LatencyReport, MessageCodec.EncodeLatencyReport(report));

    public void Dispose()
    {
        try
        {
            // Goodbye is best effort: a failed send, such as on a connection that is already
            // closed, is ignored so the socket is still released.
            Send(MessageType.Goodbye, MessageCodec.EncodeGoodbye(new GoodbyeMessage(0, "bye")));
        }
        catch
        {
        }
        // Cancelling stops ReadLoop's loop check, and disposing the client closes the stream its
        // blocking Read waits on; ReadLoop swallows the exception that follows.
        _cts.Cancel();
        _client.Dispose();
    }

    private void Send(MessageType type, byte[] payload)
    {
        var frame = MessageCodec.Pack(type, payload);
        // Holding _gate stops frames sent from different threads from interleaving on the stream;
        // the same lock guards the media queues.
        lock (_gate)
            _stream.Write(frame, 0, frame.Length);
    }

    private void ReadLoop()
    {
        var chunk = new byte[64 * 1024];
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var count = _stream.Read(chunk, 0, chunk.Length);
                if (count <= 0)
                    break;
                lock (_incoming)
                {
                    for (var i = 0; i < count; i++)
                        _incoming.Add(chunk[i]);
                    // Repeats until TryTakeFrame reports false, so several frames that arrive in
                    // one read are all handled before the next read.
                    while (MessageCodec.TryTakeFrame(_incoming, out var type, out var payload))
                        Handle(type, payload);
                }
            }
        }
        catch
        {
        }
    }

    private void Handle(MessageType type, byte[] payload)
    {
        switch (type)
        {
            case MessageType.Hello:
                Hello = MessageCodec.DecodeHello(payload);
                break;
            case MessageType.PairAccept:
                var accept = MessageCodec.DecodePairAccept(payload);
                SessionToken = accept.Token;
                Paired = true;
                break;
            case MessageType.PairReject:
                RejectMessage = MessageCodec.DecodePairReject(payload).Message;
                break;
            case MessageType.StreamConfig:
                Config = MessageCodec.DecodeStreamConfig(payload);
                break;
            case MessageType.Video:
                var video = MessageCodec.DecodeVideo(payload);
                lock (_gate)
                {
                    // Keeps at most nine videos. With nine queued, the oldest is dropped before
                    // the new one is added, so a slow consumer still gets recent frames.
                    if (_videos.Count > 8)
                        _videos.Dequeue();
                    _videos.Enqueue(video);
                }
                break;
            case MessageType.Audio:
                var audio = MessageCodec.DecodeAudio(payload);
                lock (_gate)
                    _audios.Enqueue(audio);
                break;
            case MessageType.ClockPong:
                var pong = MessageCodec.DecodeClockPong(payload);
                // Read right after decoding, so T3 is the receive time on the same clock that
                // stamped T0 in SendClockPing.
                var t3 = ServerClock.NowNs();
                Clock.Add(new ClockObservation(
                    pong.Sequence,
                    unchecked((long)pong.T0ClientNs),
                    unchecked((long)pong.T1ServerRecvNs),
                    unchecked((long)pong.T2ServerSendNs),
                    t3));
                break;
        }
    }
}
