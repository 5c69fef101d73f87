using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace NorsaTec.Protocol;

/// <summary>
/// The Windows side of the link.
///
/// Accepts one iPad at a time, authorises it, then pushes video and audio - and answers
/// its clock probes, which is what gives both machines one measure of time.
///
/// Only one iPad is ever paired. A camera feeds one application, so a second pairing
/// has nowhere to go; rather than guess, the second attempt is refused and the first
/// stays exactly as it was.
/// </summary>
public sealed class CamServer : IDisposable
{
    /// <summary>
    /// Options are read for the server's lifetime; only DeviceId, Port, PcName, Capabilities and
    /// Authorize are used here.
    /// </summary>
    private readonly CamServerOptions _options;
    private readonly byte[] _deviceId;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    private readonly object _gate = new();
    private Session? _session;
    /// <summary>Every open connection, paired or not, so Dispose can close them all.</summary>
    private readonly List<Session> _open = new();
    private StreamConfigMessage? _config;
    private int _boundPort;

    public CamServer(CamServerOptions options)
    {
        _options = options;
        // Used only if exactly 16 bytes long; otherwise a new random id is made per server
        // instance, so it changes across restarts unless supplied.
        _deviceId = options.DeviceId is { Length: 16 } id ? id : RandomNumberGenerator.GetBytes(16);
    }

    public int BoundPort => _boundPort;
    public byte[] DeviceId => _deviceId;

    public bool HasClient
    {
        // Read the field once so the check sees one session even if another thread swaps it.
        get { var s = _session; return s is { Paired: true }; }
    }

    public ConnectedClient? Client { get; private set; }

    /// <summary>Whether the current iPad is sent Opus audio.</summary>
    public bool ClientAcceptsOpus
    {
        get { var c = Client; return c != null && FeatureNegotiation.SendsOpus(c.Capabilities); }
    }

    // -----------------------------------------------------------------

    public void Start()
    {
        // Start is a no-op while listening; Dispose clears the listener, so Start can run again
        // afterwards.
        if (_listener != null) return;

        _cts = new CancellationTokenSource();
        var listener = new TcpListener(IPAddress.IPv6Any, _options.Port);
        listener.Server.DualMode = true;     // one socket for IPv4 and IPv6
        listener.Server.NoDelay = true;
        listener.Start();

        _listener = listener;
        // Read after Start so a configured port of 0 reports the port the OS actually chose.
        _boundPort = ((IPEndPoint)listener.LocalEndpoint).Port;

        // Not awaited; the loop ends on its own when Dispose cancels the token or stops the
        // listener.
        _ = AcceptLoopAsync(_cts.Token);
    }

    /// <summary>Record the stream now on offer, and tell the iPad if it is already connected.</summary>
    public void PublishStreamConfig(StreamConfigMessage config)
    {
        lock (_gate) _config = config;
        // Snapshot without the lock; a session replaced meanwhile just misses this one offer.
        var s = _session;
        // Fit the offer to what this iPad says it can take.
        s?.Send(MessageType.StreamConfig,
            MessageCodec.EncodeStreamConfig(FeatureNegotiation.ForClient(config, s.ClientCapabilities)));
    }

    /// <summary>Queue an encoded picture. Newest wins; see <see cref="Session.SendVideo"/>.</summary>
    public void PublishVideo(VideoMessage video)
    {
        var s = _session;
        // With no paired iPad, pictures are dropped rather than buffered.
        if (s is not { Paired: true }) return;
        // Packed here so the session slot holds wire-ready bytes; the keyframe flag decides
        // whether a later delta frame may replace it.
        s.SendVideo(MessageCodec.Pack(MessageType.Video, MessageCodec.EncodeVideo(video)),
                    video.Flags.HasFlag(VideoFlags.Keyframe));
    }

    /// <summary>Queue encoded audio. Dropped for an iPad that does not take Opus.</summary>
    public void PublishAudio(AudioMessage audio)
    {
        var s = _session;
        if (s is not { Paired: true }) return;
        if (!FeatureNegotiation.SendsOpus(s.ClientCapabilities)) return;
        s.Send(MessageType.Audio, MessageCodec.EncodeAudio(audio));
    }

    /// <summary>Tell the iPad the encoder is stopping so its status can say why.</summary>
    public void PublishGoodbye(string message)
    {
        var s = _session;
        if (s is not { Paired: true }) return;
        // Blank or whitespace-only text is replaced so the iPad always has something to show.
        var text = string.IsNullOrWhiteSpace(message) ? "The encoder stopped." : message;
        // Straight to the wire, not through the queue - the link is about to be closed.
        s.SendNow(MessageType.Goodbye, MessageCodec.EncodeGoodbye(new GoodbyeMessage(Reason: 1, Message: text)));
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { /* already cancelled */ }
        // Session.Dispose calls back into OnSessionEnded, which locks _gate again; Monitor locks
        // are reentrant on one thread, so this does not deadlock.
        lock (_gate) { _session?.Dispose(); _session = null; }
        // Connections that never paired are closed too; each one's OnSessionEnded removes it.
        Session[] open;
        lock (_gate) open = _open.ToArray();
        foreach (var s in open) s.Dispose();
        try { _listener?.Stop(); } catch { /* not listening any more */ }
        _listener = null;
        _cts?.Dispose();
        _cts = null;
    }

    // -----------------------------------------------------------------

    private async Task AcceptLoopAsync(CancellationToken cancel)
    {
        // Captured once so Dispose clearing the field cannot affect the loop already running.
        var listener = _listener;
        if (listener == null) return;

        while (!cancel.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Cancellation, a stopped listener or a socket error all end the loop; no more
                // connections are taken until Start runs again.
                client = await listener.AcceptTcpClientAsync(cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException)    { return; }
            catch (SocketException)            { return; }

            client.NoDelay = true;
            // 256 * 1024 = 262,144 bytes each way, room for large keyframes.
            client.ReceiveBufferSize = 256 * 1024;
            client.SendBufferSize = 256 * 1024;

            // Every connection gets a session at once, but only pairing installs it as the current
            // one.
            var session = new Session(client, this);
            lock (_gate) _open.Add(session);
            session.Start();
        }
    }

    /// <summary>Send the greeting as soon as a connection opens, so the iPad knows who it reached.</summary>
    private void OnHelloNeeded(Session session)
    {
        var hello = new HelloMessage(
            ProtocolConstants.ProtocolVersion, ProtocolConstants.MinProtocolVersion, _deviceId, _options.PcName,
            Port: (ushort)Math.Clamp(_boundPort, 0, ushort.MaxValue),
            Capabilities: _options.Capabilities,
            ServerTimeNs: (ulong)ServerClock.NowNs());

        session.Send(MessageType.Hello, MessageCodec.EncodeHello(hello));
    }

    private void OnPair(Session session, ClientHelloMessage hello, PairRequestMessage request)
    {
        // Only versions from MinProtocolVersion to ProtocolVersion, both 1, are accepted.
        if (hello.Version < ProtocolConstants.MinProtocolVersion || hello.Version > ProtocolConstants.ProtocolVersion)
        {
            // SendNow, not Send: Dispose follows at once and stops the writer, so a queued refusal
            // would never go out.
            session.SendNow(MessageType.PairReject, MessageCodec.EncodePairReject(
                new PairRejectMessage(PairRejectReason.Version, "This PC speaks protocol version 1.")));
            session.Dispose();
            return;
        }

        // One at a time. A second iPad is refused outright rather than displacing
        // the one that is already live - see the class comment.
        if (RefuseIfBusy(session, hello.ClientId)) return;

        // Authorize runs outside _gate so a slow decision blocks no other thread; hence the second
        // check below.
        var decision = _options.Authorize?.Invoke(new PairAttempt(hello.ClientId, hello.ClientName, request.Method, request.Secret))
                       ?? PairDecision.Reject(PairRejectReason.BadPin, "Pairing is not configured.");

        // An acceptance without a token is treated as a refusal.
        if (!decision.Accepted || string.IsNullOrEmpty(decision.Token))
        {
            // A Reason of 0 is not a defined PairRejectReason, so BadPin stands in.
            session.SendNow(MessageType.PairReject, MessageCodec.EncodePairReject(
                new PairRejectMessage(decision.Reason == default ? PairRejectReason.BadPin : decision.Reason,
                                      decision.Message)));
            session.Dispose();
            return;
        }

        // A fresh number for this session.
        uint sessionId = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4));

        Session? old;
        lock (_gate)
        {
            // Another iPad may have paired while this one was being authorised.
            if (RefuseIfBusy(session, hello.ClientId)) return;

            // Replace a connection from the very same iPad, once this one has been authorised.
            old = _session;
            // The new session takes the slot before the old one is disposed, so the old one's
            // OnSessionEnded finds it is no longer current and raises no ClientLeft.
            _session = session;
            // Video, audio and goodbye go only to sessions marked paired. Marked inside the lock,
            // so another iPad authorised at the same moment finds this one busy.
            session.MarkPaired(hello.ClientId, hello.ClientName, sessionId);
        }
        // A session pairing a second time must not dispose itself.
        if (old != null && !ReferenceEquals(old, session))
            old.Dispose();

        // The control queue is first in, first out, so PairAccept reaches the iPad before
        // StreamConfig.
        session.Send(MessageType.PairAccept,
                     MessageCodec.EncodePairAccept(new PairAcceptMessage(decision.Token!, sessionId)));

        StreamConfigMessage? cfg;
        lock (_gate) cfg = _config;
        if (cfg != null) session.Send(MessageType.StreamConfig, MessageCodec.EncodeStreamConfig(FeatureNegotiation.ForClient(cfg, hello.Capabilities)));

        var accepted = new ConnectedClient(hello.ClientId, hello.ClientName, sessionId, hello.Capabilities);
        // Set before ClientAccepted fires so handlers already see the new client.
        Client = accepted;
        // Handler exceptions go to Faulted; thrown on the reader thread, they would end the
        // session.
        try { ClientAccepted?.Invoke(accepted); } catch (Exception ex) { Faulted?.Invoke(ex); }

        // A fresh stream needs a picture to start from; ask the encoder for one rather
        // than waiting for it to notice.
        try { KeyframeRequested?.Invoke(new KeyframeRequestMessage(0, KeyframeReason.Connect)); }
        catch (Exception ex) { Faulted?.Invoke(ex); }
    }

    private bool RefuseIfBusy(Session session, string clientId)
    {
        // Also entered from inside _gate in OnPair; the lock is reentrant.
        lock (_gate)
        {
            // Not busy when nothing is paired or the same ClientId (ordinal compare) reconnects,
            // which then replaces its older connection.
            if (_session is not { Paired: true } other || string.Equals(other.ClientId, clientId, StringComparison.Ordinal))
                return false;

            session.SendNow(MessageType.PairReject, MessageCodec.EncodePairReject(
                new PairRejectMessage(PairRejectReason.Busy, "CydaZa Cam is already paired with another iPad.")));
            session.Dispose();
            return true;
        }
    }

    private void OnSessionEnded(Session session)
    {
        bool wasClient = false;
        lock (_gate)
        {
            _open.Remove(session);
            // Only the current session clears the slot; a replaced or refused one leaves it alone.
            if (ReferenceEquals(_session, session))
            {
                _session = null;
                wasClient = true;
            }
        }

        if (!wasClient) return;            // the rejected duplicate leaving is not news

        // Cleared before ClientLeft so handlers see no client.
        Client = null;
        // This runs on a reader or writer thread, where a handler's exception would end the
        // process; it goes to Faulted instead.
        try { ClientLeft?.Invoke(); } catch (Exception ex) { Faulted?.Invoke(ex); }
    }

    private void OnKeyframe(KeyframeRequestMessage message) => KeyframeRequested?.Invoke(message);

    private void OnLatency(LatencyReportMessage message) => LatencyReported?.Invoke(message);

    public event Action<ConnectedClient>? ClientAccepted;
    public event Action? ClientLeft;
    public event Action<KeyframeRequestMessage>? KeyframeRequested;
    public event Action<LatencyReportMessage>? LatencyReported;
    public event Action<Exception>? Faulted;

    // -----------------------------------------------------------------

    /// <summary>
    /// One connection to an iPad.
    ///
    /// Everything bound for the iPad passes through here so that bytes never interleave.
    /// Video is the exception that makes this an interesting structure: it is queued
    /// single-slot, and a fresh frame replaces a stale one rather than waiting behind it.
    /// A frame the network could not carry would only arrive after its successor, which
    /// is waste - and behind it the next one is already waiting to go.
    /// </summary>
    private sealed class Session : IDisposable
    {
        private readonly TcpClient _client;
        private readonly CamServer _server;
        private readonly NetworkStream _stream;

        public string ClientId { get; private set; } = "";

        public Session(TcpClient client, CamServer server)
        {
            _client = client;
            _server = server;
            _stream = client.GetStream();
        }

        public bool Paired { get; private set; }
        /// <summary>
        /// None until a ClientHello has arrived.
        /// </summary>
        public Capabilities ClientCapabilities => _hello?.Capabilities ?? Capabilities.None;

        private readonly object _queueGate = new();
        /// <summary>Held for every write to the socket, so a frame sent now never lands inside one being sent.</summary>
        private readonly object _streamGate = new();
        private readonly Queue<byte[]> _control = new();
        private byte[]? _video;                 // the one video frame waiting to go out
        private bool _videoIsKeyframe;
        private readonly AutoResetEvent _wake = new(false);
        private readonly List<byte> _incoming = new();
        private readonly CancellationTokenSource _cts = new();
        private Thread? _reader;
        private Thread? _writer;
        private ClientHelloMessage? _hello;
        /// <summary>
        /// An int so Interlocked.Exchange can make Dispose run once.
        /// </summary>
        private int _disposed;

        public void Start()
        {
            // Queued before the writer exists, so Hello is the first frame out; the reader starts
            // last, so nothing from the iPad is handled before the greeting is queued.
            _server.OnHelloNeeded(this);

            _writer = new Thread(WriteLoop) { IsBackground = true, Name = "CydaZa Cam send" };
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "CydaZa Cam receive" };
            _writer.Start();
            _reader.Start();
        }

        public void MarkPaired(string clientId, string clientName, uint sessionId)
        {
            ClientId = clientId;
            Paired = true;
        }

        public void Send(MessageType type, byte[] payload)
        {
            var framed = MessageCodec.Pack(type, payload);
            EnqueueControl(framed);
        }

        /// <summary>
        /// Bypasses the queue; used where Dispose follows straight away.
        /// </summary>
        public void SendNow(MessageType type, byte[] payload)
        {
            var framed = MessageCodec.Pack(type, payload);
            lock (_streamGate)
            {
                try { _stream.Write(framed, 0, framed.Length); _stream.Flush(); }
                catch { /* the link is going down anyway */ }
            }
        }

        /// <summary>Queue a video frame to replace whatever stale one is still waiting.</summary>
        public void SendVideo(byte[] framed, bool keyframe)
        {
            lock (_queueGate)
            {
                // A keyframe still waiting is not made obsolete by a delta frame; keep it.
                if (_video != null && _videoIsKeyframe && !keyframe)
                    return;
                _video = framed;
                _videoIsKeyframe = keyframe;
            }
            // Set outside the lock; the writer takes the lock itself.
            _wake.Set();
        }

        public void Dispose()
        {
            // Reader, writer and server can all call Dispose; only the first call does the work.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

            try { _cts.Cancel(); } catch { /* already cancelled */ }
            // Closing the socket makes the reader's blocking Read return or throw, ending
            // ReadLoop.
            try { _client.Close(); } catch { /* already closed */ }
            // Wakes the writer so it sees cancellation without waiting out its 1 s timeout.
            _wake.Set();

            _server.OnSessionEnded(this);
            _cts.Dispose();
        }

        private void EnqueueControl(byte[] framed)
        {
            lock (_queueGate) _control.Enqueue(framed);
            _wake.Set();
        }

        /// <summary>
        /// Pump queued data to the socket in order.
        ///
        /// Control traffic is fully drained between video frames, so a pairing reply or a
        /// clock answer is never stuck behind a large keyframe.
        /// </summary>
        private void WriteLoop()
        {
            while (!_cts.IsCancellationRequested)
            {
                // The 1000 ms timeout lets cancellation be noticed even when nothing wakes the
                // writer.
                _wake.WaitOne(1000);

                while (true)
                {
                    byte[]? next = null;
                    lock (_queueGate)
                    {
                        if (_control.Count > 0) next = _control.Dequeue();
                        else if (_video != null) { next = _video; _video = null; }
                    }
                    if (next == null) break;

                    try
                    {
                        // Not under _queueGate, so publishers can replace the waiting frame meanwhile.
                        lock (_streamGate)
                        {
                            _stream.Write(next, 0, next.Length);
                            _stream.Flush();
                        }
                    }
                    catch
                    {
                        // Any write failure ends the whole session.
                        Dispose();
                        return;
                    }
                }
            }
        }

        /// <summary>Read until the connection ends, turning complete frames into events.</summary>
        private void ReadLoop()
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    int n = _stream.Read(buffer, 0, buffer.Length);
                    // 0 means the iPad closed its end.
                    if (n <= 0) break;

                    lock (_incoming)
                        for (int i = 0; i < n; i++) _incoming.Add(buffer[i]);

                    DrainIncoming();
                }
            }
            catch
            {
                // The socket is gone; falling out lets the finally path tidy up.
            }
            finally
            {
                Dispose();
            }
        }

        private void DrainIncoming()
        {
            while (true)
            {
                byte[]? payload;
                MessageType type;

                lock (_incoming)
                {
                    // A partial frame stays in _incoming until more bytes arrive.
                    if (!MessageCodec.TryTakeFrame(_incoming, out type, out payload))
                        break;
                }

                // Handled outside the lock; handlers may take _gate and wait on Authorize.
                Handle(type, payload);
            }
        }

        private void Handle(MessageType type, byte[] payload)
        {
            switch (type)
            {
                case MessageType.ClientHello:
                    // A later ClientHello replaces the earlier one.
                    _hello = MessageCodec.DecodeClientHello(payload);
                    return;

                case MessageType.PairRequest:
                    if (_hello is null) { Dispose(); return; }   // hello first, always
                    // OnPair runs on this reader thread, so further frames wait until pairing is
                    // decided.
                    _server.OnPair(this, _hello, MessageCodec.DecodePairRequest(payload));
                    return;

                case MessageType.ClockPing:
                    // Answered whether or not the iPad is paired.
                    AnswerClockPing(MessageCodec.DecodeClockPing(payload));
                    return;

                case MessageType.KeyframeRequest:
                    _server.OnKeyframe(MessageCodec.DecodeKeyframeRequest(payload));
                    return;

                case MessageType.LatencyReport:
                    _server.OnLatency(MessageCodec.DecodeLatencyReport(payload));
                    return;

                case MessageType.Goodbye:
                    // The iPad is leaving. Closing the connection gives it a definitive
                    // signal, rather than it discovering the silence a few seconds later.
                    Dispose();
                    return;

                case MessageType.KeepAlive:
                    return;

                default:
                    // Nothing here is ours to act on, but it has told the framing where
                    // the message ends, which is the part that had to be right.
                    return;
            }
        }

        /// <summary>
        /// Answer a probe with both clock readings.
        ///
        /// The two readings are taken close together on purpose: the gap between them is
        /// whatever this machine spent answering, and the iPad subtracts it before halving
        /// what remains of the round trip.
        /// </summary>
        private void AnswerClockPing(ClockPingMessage ping)
        {
            ulong t1 = (ulong)ServerClock.NowNs();
            ulong t2 = (ulong)ServerClock.NowNs();

            var pong = new ClockPongMessage(ping.Sequence, ping.T0ClientNs, t1, t2);
            Send(MessageType.ClockPong, MessageCodec.EncodeClockPong(pong));
        }
    }
}
