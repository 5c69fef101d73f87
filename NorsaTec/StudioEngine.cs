/*
 * Coordinates one streaming session for the UI. It turns AppSettings into capture requests for
 * CapturePipeline, runs a CamServer and ServiceAdvertiser when video goes to an iPad, and drives
 * an OverlayController when the picture is shown on the desktop. Preview and live sending share
 * the one pipeline, so Start and StartScreen release any preview before reusing it. Stop tears
 * everything down with each step guarded, so one failure does not skip the rest. Encoded frames
 * pass through OnVideo to the server, which also feeds the bitrate and frame-rate figures. Pairing
 * is decided by a PairingAuthority built over the settings' PIN and the PairedStore.
 */
using System.Diagnostics;
using NorsaTec.Protocol;

namespace NorsaTec;

internal sealed class StudioEngine : IDisposable
{
    /// <summary>
    /// Carries the overlay's new move-mode flag, read from the overlay at the moment it changes.
    /// </summary>
    public event Action<bool>? MoveModeChanged;
    public event Action? PreviewTick;

    private readonly AppSettings _settings;
    private readonly CapturePipeline _capture = new();
    private readonly OverlayController _overlay = new();
    private readonly PairedStore _paired;
    private readonly PairingAuthority _authority;
    private CamServer? _server;
    private ServiceAdvertiser? _advertiser;
    private LoopbackAudio? _gameAudio;
    /// <summary>
    /// Set by TellClientEncoderFailed; while it is set, a newly accepted client gets a goodbye
    /// carrying _encoderMessage instead of a keyframe request.
    /// </summary>
    private bool _encoderDown;
    private string _encoderMessage = LiveLink.EncoderStopped;
    /// <summary>
    /// Names what the running preview shows (camera link, size and rate, or screen target), so a
    /// repeat call with the same settings can return early; null when nothing previews.
    /// </summary>
    private string? _previewKey;

    private readonly object _statsGate = new();
    /// <summary>
    /// Stopwatch timestamp and size of each encoded frame from about the last second; OnVideo trims
    /// and sums it for the bitrate.
    /// </summary>
    private readonly Queue<(long Ticks, int Bytes)> _bytes = new();
    /// <summary>
    /// Frames counted since _fpsWindowStart, copied to FramesPerSecond once a full second has
    /// passed.
    /// </summary>
    private int _framesInSecond;
    /// <summary>
    /// Stopwatch timestamp that opens the current frame-rate window; 0 means no frame has been seen
    /// yet.
    /// </summary>
    private long _fpsWindowStart;

    public string DiscoveryStatus { get; private set; } = "";
    public string GameAudioStatus { get; private set; } = "";

    public StudioEngine(AppSettings settings, PairedStore? pairedStore = null)
    {
        _settings = settings;
        // Runs first, so the authority built below always has a valid 4-digit code to compare
        // against.
        _settings.EnsurePairingCode();
        // Without an injected store, pairings are kept at the default path with a
        // DpapiTokenProtector guarding the tokens.
        _paired = pairedStore ?? new PairedStore(PairedStore.DefaultPath, new DpapiTokenProtector(), AppLog.Write);
        // Runs before the authority exists, so its first decision already sees imported clients.
        MigrateLegacyPairings();
        // The PIN is read through a lambda, so a code changed later by SetPin applies to the next
        // request without rebuilding the authority.
        _authority = new PairingAuthority(() => _settings.PairingCode, _paired);
        _authority.Paired += () => PairedChanged?.Invoke();

        _capture.Failed += message => StatusChanged?.Invoke(message);
        // An encoder failure does more than update the status line: it marks the encoder down and
        // sends the connected iPad a goodbye.
        _capture.EncoderFailed += TellClientEncoderFailed;
        _capture.Notice += message => StatusChanged?.Invoke(message);
        _capture.ModeReady += () => StatsChanged?.Invoke();
        _overlay.MoveModeChanged += () => MoveModeChanged?.Invoke(_overlay.MoveMode);
    }

    /// <summary>
    /// Empty when no code is set.
    /// </summary>
    public string Pin => _settings.PairingCode ?? "";

    public event Action? PairedChanged;

    public IReadOnlyList<PairedDevice> PairedDevices() => _paired.Devices();

    public string EncoderName => _capture.EncoderName;
    public string ActiveMode => _capture.ActiveMode;
    public string? ErrorDetails => _capture.ErrorDetails;
    public bool Running { get; private set; }
    public bool Previewing { get; private set; }
    public string? ClientName { get; private set; }
    public double MegabitsPerSecond { get; private set; }
    public double FramesPerSecond { get; private set; }
    public double ReportedLatencyMs { get; private set; }

    public bool ScreenMode => _settings.Source == CaptureSource.Screen;
    public IReadOnlyList<ScreenTarget> ScreenTargetList() => ScreenTargets.List();

    public event Action<string>? StatusChanged;
    public event Action? StatsChanged;

    public IReadOnlyList<CameraChoice> Cameras() => CapturePipeline.ListCameras();
    /// <summary>
    /// A blank link returns an empty list rather than querying the pipeline.
    /// </summary>
    public IReadOnlyList<VideoModeChoice> Modes(string? link)
        => string.IsNullOrWhiteSpace(link) ? new List<VideoModeChoice>() : CapturePipeline.ListModes(link);

    public Nv12Frame? LatestFrame() => _capture.Latest();

    public void RegeneratePin()
    {
        // The random code is saved at once; the authority reads it on its next decision.
        SetPin(PairingCode.Random());
    }

    /// <summary>Sets a PIN the user typed. Returns a problem for them, or null once it is saved.</summary>
    public string? TrySetPin(string? code)
    {
        // A non-null result is the message shown to the user, and nothing is saved in that case.
        var problem = PairingCode.Problem(code);
        if (problem is not null)
        {
            return problem;
        }

        SetPin(code);
        return null;
    }

    private void SetPin(string? code)
    {
        // No checks happen here; RegeneratePin and TrySetPin supply codes that are already valid.
        _settings.PairingCode = code;
        _settings.Save();
    }

    public void ForgetPaired(string clientId)
    {
        if (_paired.Forget(clientId))
        {
            AppLog.Write("Forgot a paired iPad.");
        }
        // Raised even when the id was not found, so the list refreshes either way.
        PairedChanged?.Invoke();
    }

    public void ForgetAllPaired()
    {
        var count = _paired.ForgetAll();
        AppLog.Write($"Forgot all paired iPads ({count}).");
        PairedChanged?.Invoke();
    }

    private void MigrateLegacyPairings()
    {
        try
        {
            if (_settings.PairedClients.Count == 0)
            {
                return;
            }

            // Each legacy record becomes an (Id, Name, Token) tuple for Import.
            _paired.Import(_settings.PairedClients.Select(client =>
                ((string Id, string Name, string Token))(client.ClientId, client.Name, client.Token)));
            // Only forget what from now only actually sits encrypted in the store, and only once, so
            // a machine where the store cannot be written never loses a pairing.
            if (!_settings.PairedClients.All(client =>
                string.IsNullOrWhiteSpace(client.Token) || _paired.Find(client.ClientId) is not null))
            {
                return;
            }
            // Entries with blank tokens are cleared too, since they hold nothing to move into the
            // store.
            _settings.PairedClients.Clear();
            _settings.Save();
            AppLog.Write("Moved saved iPad pairings into the encrypted store.");
        }
        catch (Exception ex)
        {
            // Any failure, including one inside Import, leaves PairedClients and the settings file
            // as they were.
            AppLog.Write("Could not encrypt saved pairings (they stay as they were): " + ex.Message);
        }
    }

    public void StartPreview()
    {
        // Screen preview has its own path and skips the camera checks below.
        if (ScreenMode)
        {
            StartScreenPreview();
            return;
        }

        // Nothing previews while live, without a chosen camera, or while no mode is picked (width
        // 0 or less).
        if (Running || string.IsNullOrWhiteSpace(_settings.CameraSymbolicLink) || _settings.Width <= 0)
        {
            return;
        }

        // Example: camera link L at 1280x720 and 30 fps gives "L|1280x720@30"; calling again with
        // those settings while previewing returns early, while a changed mode falls through to a
        // new Start.
        var key = $"{_settings.CameraSymbolicLink}|{_settings.Width}x{_settings.Height}@{_settings.Fps}";
        if (Previewing && _previewKey == key)
        {
            return;
        }

        _capture.ClearError();
        StatusChanged?.Invoke("Starting the camera…");
        // Encode = false asks for raw frames only, and each frame just raises PreviewTick; the
        // picture itself is read through LatestFrame.
        _capture.Start(new CaptureRequest
        {
            CameraSymbolicLink = _settings.CameraSymbolicLink,
            CameraName = _settings.CameraName,
            Width = _settings.Width,
            Height = _settings.Height,
            Fps = _settings.Fps,
            Encode = false
        }, frame => PreviewTick?.Invoke());
        Previewing = true;
        _previewKey = key;
        StatsChanged?.Invoke();
    }

    public bool ScreenPreviewLive => _capture.ScreenPreviewActive;

    private void StartScreenPreview()
    {
        if (Running)
        {
            return;
        }

        var key = "screen|" + _settings.ScreenTargetId;
        // The ScreenPreviewActive check lets a preview of the same target start again once it is
        // no longer active.
        if (Previewing && _previewKey == key && _capture.ScreenPreviewActive)
        {
            return;
        }

        // Null means the saved id matches no current display or window, so any old preview is
        // stopped and the user is asked to pick one.
        var target = ScreenTargets.Resolve(_settings.ScreenTargetId);
        if (target is null)
        {
            StopPreview();
            StatusChanged?.Invoke("Pick a display or window to preview.");
            return;
        }

        _capture.ClearError();
        StatusChanged?.Invoke("Starting the screen preview…");
        _capture.StartScreenPreview(target, frame => PreviewTick?.Invoke());
        Previewing = true;
        _previewKey = key;
        StatsChanged?.Invoke();
    }

    public void StopPreview()
    {
        // Live sending owns the capture, so this does nothing while Running; Stop handles that
        // case.
        if (Running || !Previewing)
        {
            return;
        }

        _capture.Stop();
        Previewing = false;
        _previewKey = null;
        StatsChanged?.Invoke();
    }

    public void Start()
    {
        if (Running)
        {
            return;
        }

        if (ScreenMode)
        {
            StartScreen();
            return;
        }

        // The preview owns the camera until someone hits Start, so release it first.
        Previewing = false;
        _previewKey = null;

        // Wifi and Both send to the iPad; the overlay starts only in Overlay mode.
        var sendsToIpad = _settings.Mode != OutputMode.Overlay;
        var overlayOn = _settings.Mode == OutputMode.Overlay;

        if (sendsToIpad)
        {
            // The server starts before capture because OnConfig publishes through _server, and a
            // config arriving while it is null would be dropped.
            StartServer();
        }

        _capture.ClearError();
        StatusChanged?.Invoke(sendsToIpad ? "Waiting for an iPad" : "Overlay is on");

        // Without an iPad the request skips encoding and passes no video or config handlers, so
        // only preview ticks come back.
        _capture.Start(new CaptureRequest
        {
            CameraSymbolicLink = _settings.CameraSymbolicLink,
            CameraName = _settings.CameraName,
            Width = _settings.Width,
            Height = _settings.Height,
            Fps = _settings.Fps,
            Hevc = _settings.Codec == VideoCodecChoice.Hevc,
            BitrateBps = _settings.BitrateBps,
            GopSeconds = _settings.GopSeconds,
            LowDelayVbr = _settings.RateControl == RateControlChoice.LowDelayVbr,
            Encode = sendsToIpad,
            MirrorStream = _settings.MirrorStream
        },
        frame => PreviewTick?.Invoke(),
        sendsToIpad ? OnVideo : null,
        sendsToIpad ? OnConfig : null);

        if (overlayOn)
        {
            // The overlay takes frames from the same pipeline and its placement from the settings.
            _overlay.Start(_capture, _settings);
        }

        Running = true;
    }

    private void StartScreen()
    {
        // A running preview holds the capture, so release it before sending the screen.
        if (Previewing)
        {
            _capture.Stop();
            Previewing = false;
            _previewKey = null;
        }

        // Throws rather than returning, so the caller can show the message; no server or capture
        // has been started at this point.
        var target = ScreenTargets.Resolve(_settings.ScreenTargetId)
            ?? throw new InvalidOperationException("Pick a display or window to send.");

        // Screen mode always sends to an iPad; the output mode and overlay do not apply.
        StartServer();
        _capture.ClearError();
        StatusChanged?.Invoke("Waiting for an iPad");

        var hevc = _settings.ScreenCodec == VideoCodecChoice.Hevc;
        // Fps goes through ScreenPlan.ClampFps, and a saved bitrate of zero or less falls back to
        // the default for the chosen codec.
        _capture.StartScreen(new ScreenRequest
        {
            Target = target,
            Fps = ScreenPlan.ClampFps(_settings.ScreenFps),
            Height = _settings.ScreenHeight,
            Hevc = hevc,
            BitrateBps = _settings.ScreenBitrateBps > 0 ? _settings.ScreenBitrateBps : ScreenPlan.DefaultBitrate(hevc)
        }, frame => PreviewTick?.Invoke(), OnVideo, OnScreenConfig);

        GameAudioStatus = "";
        if (_settings.ScreenAudio)
        {
            try
            {
                // Each audio message goes to whichever server exists when it arrives; with none,
                // it is dropped.
                _gameAudio = new LoopbackAudio(message => _server?.PublishAudio(message));
                _gameAudio.Notice += message =>
                {
                    GameAudioStatus = message;
                    StatusChanged?.Invoke(message);
                };
                _gameAudio.Start();
                GameAudioStatus = "Game audio: " + _gameAudio.DeviceName;
            }
            catch (Exception ex)
            {
                AppLog.Write("Game audio failed: " + ex);
                GameAudioStatus = "Game audio is off: " + ex.Message;
                // The half-built capture is disposed before it is dropped, and the video keeps
                // running without audio.
                _gameAudio?.Dispose();
                _gameAudio = null;
            }
        }

        Running = true;
        StatsChanged?.Invoke();
    }

    /// <summary>The session the iPad is connecting to must advertise game audio before it sends any.</summary>
    private void OnScreenConfig(StreamConfigMessage config)
    {
        // Example: with ScreenAudio on, the pipeline's config is copied with Opus,
        // ProtocolConstants.OpusSampleRate, 2 channels and 128000 bps; with it off, the config
        // goes out unchanged.
        var toSend = !_settings.ScreenAudio ? config : config with
        {
            AudioCodec = AudioCodec.Opus,
            AudioSampleRate = ProtocolConstants.OpusSampleRate,
            AudioChannels = 2,
            AudioBitrateBps = 128000
        };

        _server?.PublishStreamConfig(toSend);
    }

    public void ResizeOverlay(double factor)
    {
        _overlay.ResizeBy(factor);
    }

    public void Stop()
    {
        try
        {
            // Teardown order is audio, overlay, capture, advertiser, then server; each step has
            // its own try, so a failure is logged and the later steps still run.
            _gameAudio?.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Write("Game audio stop failed: " + ex);
        }

        // Cleared even if Dispose threw, so a later start builds a fresh capture.
        _gameAudio = null;
        GameAudioStatus = "";

        try
        {
            _overlay.Stop();
        }
        catch (Exception ex)
        {
            AppLog.Write("Overlay stop failed: " + ex);
        }

        try
        {
            _capture.Stop();
        }
        catch (Exception ex)
        {
            AppLog.Write("Capture stop failed: " + ex);
        }

        try
        {
            _advertiser?.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Write("Advertiser stop failed: " + ex);
        }

        _advertiser = null;

        try
        {
            _server?.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Write("Server stop failed: " + ex);
        }

        _server = null;

        // State is reset whatever mode was active, so Stop also ends a preview begun by
        // StartPreview.
        Running = false;
        Previewing = false;
        _previewKey = null;
        ClientName = null;
        StatusChanged?.Invoke("Stopped");
        StatsChanged?.Invoke();
    }

    public void ShowOverlay() => _overlay.SetVisible(true);
    public void HideOverlay() => _overlay.SetVisible(false);
    public void ToggleMove() => _overlay.ToggleMoveMode();
    public void EndMove() => _overlay.EndMoveMode();

    public void Dispose()
    {
        // Stop leaves the overlay and capture objects in place for reuse; only Dispose releases
        // them.
        Stop();
        _overlay.Dispose();
        _capture.Dispose();
    }

    private void StartServer()
    {
        // Authorize hands each connection's pairing decision to the authority, and the same
        // DeviceIdBytes value is later advertised in hex.
        _server = new CamServer(new CamServerOptions
        {
            Port = _settings.ListenPort,
            PcName = Environment.MachineName,
            DeviceId = _settings.DeviceIdBytes(),
            Capabilities = FeatureNegotiation.ServerV2,
            Authorize = _authority.Decide
        });
        _server.Faulted += ex => AppLog.Write(ex.ToString());

        _server.ClientAccepted += client =>
        {
            try
            {
                ClientName = client.ClientName;
                // After an encoder failure, a new client receives the saved goodbye at once
                // instead of waiting for video that will not come.
                if (_encoderDown)
                {
                    _server.PublishGoodbye(_encoderMessage);
                    StatusChanged?.Invoke(_encoderMessage);
                    StatsChanged?.Invoke();
                    return;
                }

                // A newly joined decoder needs a keyframe before it can show a picture, so one is
                // requested right away.
                _capture.RequestKeyframe();
                // A client without Opus still gets the picture, and only the status text warns
                // about it.
                if (ScreenMode && _settings.ScreenAudio &&
                    !client.Capabilities.HasFlag(Capabilities.Opus))
                {
                    GameAudioStatus = "Game audio needs the latest CydaZa on the iPad. The picture still works.";
                }
                StatusChanged?.Invoke("Live");
                StatsChanged?.Invoke();
            }
            catch (Exception ex)
            {
                // Runs on a connection thread, so a failure here is logged and reported instead of thrown.
                AppLog.Write(ex.ToString());
                // The failure is turned into the encoder-down state, so this client and later ones
                // are told the stream has stopped.
                TellClientEncoderFailed(LiveLink.EncoderStopped);
            }
        };

        _server.ClientLeft += () =>
        {
            ClientName = null;
            // The status depends on Running because the server can report a departure while the
            // session is still live.
            StatusChanged?.Invoke(Running ? "Waiting for an iPad" : "Stopped");
            StatsChanged?.Invoke();
        };

        // The request's argument is ignored; any keyframe request from the iPad triggers one.
        _server.KeyframeRequested += _ => _capture.RequestKeyframe();
        _server.LatencyReported += report =>
        {
            // Microseconds become milliseconds: 45000 µs shows as 45.0 ms.
            ReportedLatencyMs = report.SmoothedEndToEndUs / 1000.0;
            StatsChanged?.Invoke();
        };

        _server.Start();
        // Writes the port the server reports as bound back into the settings object; nothing is
        // saved here.
        _settings.ListenPort = _server.BoundPort;

        _advertiser = new ServiceAdvertiser();
        _advertiser.Start(Environment.MachineName, _server.BoundPort, Convert.ToHexString(_settings.DeviceIdBytes()));
        // A null advertiser status becomes an empty string for the UI.
        DiscoveryStatus = _advertiser.Status ?? "";
    }

    private void TellClientEncoderFailed(string message)
    {
        _encoderDown = true;
        // A blank message falls back to LiveLink.EncoderStopped, so the iPad and the status line
        // always get some text.
        _encoderMessage = string.IsNullOrWhiteSpace(message)
            ? LiveLink.EncoderStopped
            : message;

        AppLog.Write(_encoderMessage);

        try
        {
            // Any exception from PublishGoodbye is logged, so the status events below still fire.
            _server?.PublishGoodbye(_encoderMessage);
        }
        catch (Exception ex)
        {
            AppLog.Write(ex.ToString());
        }

        StatusChanged?.Invoke(_encoderMessage);
        StatsChanged?.Invoke();
    }

    private void OnConfig(StreamConfigMessage config)
    {
        _server?.PublishStreamConfig(config);
    }

    private void OnVideo(VideoMessage video)
    {
        // The frame is published before the statistics are updated, so counting never delays
        // sending.
        _server?.PublishVideo(video);

        var now = Stopwatch.GetTimestamp();
        lock (_statsGate)
        {
            _bytes.Enqueue((now, video.AccessUnit.Length));
            _framesInSecond++;

            var second = Stopwatch.Frequency;
            // Drops entries older than Stopwatch.Frequency ticks, leaving a sliding window of
            // about one second.
            while (_bytes.Count > 0 && now - _bytes.Peek().Ticks > second)
            {
                _bytes.Dequeue();
            }

            var totalBytes = _bytes.Sum(item => (long)item.Bytes);
            // Example: 30 frames of 33,000 bytes in the window sum to 990,000 bytes, which gives
            // 7.92 Mbps.
            MegabitsPerSecond = (totalBytes * 8.0) / 1_000_000.0;

            if (_fpsWindowStart == 0)
            {
                _fpsWindowStart = now;
            }

            // The frame rate is refreshed only when a window of at least a second closes, so it
            // lags by up to a second and keeps its last value once frames stop.
            if (now - _fpsWindowStart >= second)
            {
                FramesPerSecond = _framesInSecond;
                _framesInSecond = 0;
                _fpsWindowStart = now;
            }
        }

        // Raised for every frame and outside the lock, so handlers cannot block other OnVideo
        // calls on _statsGate.
        StatsChanged?.Invoke();
    }
}
