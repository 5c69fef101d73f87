using System.Runtime.InteropServices;
using NorsaTec.Capture;
using NorsaTec.Protocol;
using static NorsaTec.Capture.MediaFoundation;

namespace NorsaTec;

/// <summary>
/// The camera through a Media Foundation source reader, or a display or window through
/// <see cref="ScreenCaptureSource"/>, delivered as NV12 frames and, when asked, encoded to H.264
/// or HEVC by an encoder MFT. One source at a time; Start after Stop opens it again.
/// </summary>
internal sealed class CapturePipeline : IDisposable
{
    private const string CameraLost = "The camera stopped. Check that it is connected and that no other app is using it.";

    private static readonly Lazy<int> Startup = new(() => MFStartup(MediaFoundation.Version, 0));

    private readonly object _gate = new();
    private Nv12Frame? _latest;
    private ScreenCaptureSource? _screen;
    private Encoder? _encoder;
    private Thread? _thread;
    private volatile bool _running;
    private volatile bool _screenPreviewActive;

    /// <summary>The capture stopped by itself; the text is one sentence for the status line.</summary>
    public event Action<string>? Failed;

    /// <summary>The encoder could not start or stopped; the picture goes on.</summary>
    public event Action<string>? EncoderFailed;

    /// <summary>Something a person should know that is no failure.</summary>
    public event Action<string>? Notice;

    /// <summary>ActiveMode is set.</summary>
    public event Action? ModeReady;

    public string EncoderName { get; private set; } = "";
    public string ActiveMode { get; private set; } = "";
    public string? ErrorDetails { get; private set; }
    public bool ScreenPreviewActive => _screenPreviewActive;

    public void ClearError() => ErrorDetails = null;

    /// <summary>The newest frame, or null before the first one and after Stop.</summary>
    public Nv12Frame? Latest()
    {
        lock (_gate) return _latest;
    }

    public static IReadOnlyList<CameraChoice> ListCameras()
    {
        EnsureStarted();
        MFCreateAttributes(out var attributes, 1);
        SetGuid(attributes, SourceType, SourceTypeVideoCapture);
        MFEnumDeviceSources(attributes, out var array, out var count);
        var cameras = new List<CameraChoice>();
        foreach (var activate in TakeActivates(array, count))
        {
            cameras.Add(new CameraChoice { Name = GetString(activate, FriendlyName), SymbolicLink = GetString(activate, MediaFoundation.SymbolicLink) });
            Marshal.ReleaseComObject(activate);
        }
        return cameras;
    }

    /// <summary>The camera's native modes, each size and rate once, largest first.</summary>
    public static IReadOnlyList<VideoModeChoice> ListModes(string link)
    {
        EnsureStarted();
        var reader = OpenReader(link);
        try
        {
            return new CameraFormatReader(reader).NativeTypes
                .Where(mode => mode.Width > 0 && mode.Height > 0 && mode.Fps > 0)
                .Select(mode => (mode.Width, mode.Height, mode.Fps))
                .Distinct()
                .OrderByDescending(mode => mode.Width * mode.Height)
                .ThenByDescending(mode => mode.Fps)
                .Select(mode => new VideoModeChoice { Width = mode.Width, Height = mode.Height, Fps = mode.Fps })
                .ToList();
        }
        finally { Marshal.FinalReleaseComObject(reader); }
    }

    /// <summary>
    /// Opens the camera in the native mode nearest the request and reads it on a background
    /// thread. Throws <see cref="CameraStartException"/> when the camera will not start.
    /// </summary>
    public void Start(CaptureRequest request, Action<Nv12Frame> onFrame,
        Action<VideoMessage>? onVideo = null, Action<StreamConfigMessage>? onConfig = null)
    {
        Stop();
        // The reader and the encoders are made and used on the camera thread, which COM treats
        // as multithreaded, since the caller may be the window's thread; it hands back the mode.
        var started = new TaskCompletionSource<NativeVideoMode>();
        _running = true;
        _thread = new Thread(() => RunCamera(request, onFrame, onVideo, onConfig, started))
        {
            IsBackground = true,
            Name = "CydaZa Cam camera",
        };
        _thread.Start();
        NativeVideoMode mode;
        try
        {
            mode = started.Task.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _running = false;
            var failure = new CameraStartException(
                $"{request.CameraName} ({request.CameraSymbolicLink}) at {request.Width}x{request.Height} @ {request.Fps}: {ex}", ex);
            ErrorDetails = failure.Details;
            AppLog.Write("Camera start failed: " + failure.Details);
            throw failure;
        }

        ActiveMode = mode.Describe();
        ModeReady?.Invoke();
    }

    /// <summary>Sends a display or window: captured, made NV12 on the GPU, and encoded.</summary>
    public void StartScreen(ScreenRequest request, Action<Nv12Frame> onFrame,
        Action<VideoMessage> onVideo, Action<StreamConfigMessage> onConfig)
    {
        Stop();
        var fps = ScreenPlan.ClampFps(request.Fps);
        StartScreenCapture(request.Target, fps, (w, h) => ScreenPlan.OutputSize(w, h, request.Height), onFrame,
            (w, h) => new EncoderSettings(w, h, fps, request.Hevc, request.BitrateBps, ScreenPlan.GopFrames(fps), false,
                ScreenPlan.VbvBits(request.BitrateBps, fps) / 8, SourceKind.Screen, request.Target.Label),
            onVideo, onConfig);
    }

    /// <summary>The same capture without the encoder, small and at the preview rate.</summary>
    public void StartScreenPreview(ScreenTarget target, Action<Nv12Frame> onFrame)
    {
        Stop();
        // Set before the thread starts, which sets it false when it ends, at once or later.
        _screenPreviewActive = true;
        StartScreenCapture(target, ScreenPlan.PreviewFps, ScreenPlan.PreviewSize, onFrame, null, null, null);
    }

    /// <summary>The next frame the encoder takes is a keyframe.</summary>
    public void RequestKeyframe() => _encoder?.RequestKeyframe();

    /// <summary>Ends the camera or screen capture and the encoder; Latest() is null afterwards.</summary>
    public void Stop()
    {
        _running = false;
        _screenPreviewActive = false;
        var thread = _thread;
        _thread = null;
        // The camera thread releases its reader as it ends, in time or not.
        var ended = thread == null || thread == Thread.CurrentThread || thread.Join(3000);
        if (!ended) AppLog.Write("Capture thread did not stop in time.");
        _screen?.Dispose();
        _screen = null;
        _encoder?.Dispose();
        _encoder = null;
        EncoderName = "";
        ActiveMode = "";
        lock (_gate) _latest = null;
    }

    public void Dispose() => Stop();

    private static void EnsureStarted()
    {
        if (Startup.Value < 0) Marshal.ThrowExceptionForHR(Startup.Value);
    }

    private static IMFSourceReader OpenReader(string link)
    {
        MFCreateAttributes(out var device, 2);
        SetGuid(device, SourceType, SourceTypeVideoCapture);
        var linkKey = MediaFoundation.SymbolicLink;
        device.SetString(ref linkKey, link);
        MFCreateDeviceSource(device, out var source);
        MFCreateAttributes(out var readerAttributes, 1);
        SetUInt32(readerAttributes, AdvancedVideoProcessing, 1);
        MFCreateSourceReaderFromMediaSource(source, readerAttributes, out var reader);
        return reader;
    }

    /// <summary>
    /// The camera thread: opens the reader in the mode nearest the request and starts the
    /// encoder, hands the mode or the failure to Start, reads, and releases the reader.
    /// </summary>
    private void RunCamera(CaptureRequest request, Action<Nv12Frame> onFrame, Action<VideoMessage>? onVideo,
        Action<StreamConfigMessage>? onConfig, TaskCompletionSource<NativeVideoMode> started)
    {
        IMFSourceReader? reader = null;
        try
        {
            NativeVideoMode mode;
            int width, height;
            try
            {
                EnsureStarted();
                reader = OpenReader(request.CameraSymbolicLink ?? throw new InvalidOperationException("No camera is chosen."));
                mode = VideoCaptureSession.Open(new CameraFormatReader(reader), request.Width, request.Height, request.Fps);

                // The reader decodes MJPG and converts YUY2 to NV12 at the native size.
                MFCreateMediaType(out var output);
                SetGuid(output, MajorType, VideoMajorType);
                SetGuid(output, Subtype, VideoCapturePlan.Nv12);
                SetPair(output, FrameSize, mode.Width, mode.Height);
                Marshal.ThrowExceptionForHR(reader.SetCurrentMediaType(VideoCapturePlan.FirstVideoStream, 0, output));
                reader.GetCurrentMediaType(VideoCapturePlan.FirstVideoStream, out var current);
                (width, height) = GetPair(current, FrameSize);
                if (request.Encode)
                {
                    var fps = mode.Fps > 0 ? mode.Fps : request.Fps;
                    StartEncoder(new EncoderSettings(width, height, fps, request.Hevc, request.BitrateBps,
                        Math.Max(1, request.GopSeconds) * fps, request.LowDelayVbr, 0, SourceKind.Webcam,
                        request.CameraName ?? "Camera"), onVideo, onConfig);
                }
            }
            catch (Exception ex)
            {
                started.SetException(ex);
                return;
            }
            started.SetResult(mode);
            ReadCamera(reader, width, height, request.MirrorStream, onFrame);
        }
        finally
        {
            try { if (reader != null) Marshal.FinalReleaseComObject(reader); }
            catch (Exception ex) { AppLog.Write("Camera close failed: " + ex); }
        }
    }

    private void ReadCamera(IMFSourceReader reader, int width, int height, bool mirror, Action<Nv12Frame> onFrame)
    {
        try
        {
            while (_running)
            {
                var hr = reader.ReadSample(VideoCapturePlan.FirstVideoStream, 0, out _, out var flags, out _, out var sample);
                if (!_running)
                {
                    if (sample != null) Marshal.ReleaseComObject(sample);
                    break;
                }
                if (hr < 0 || (flags & (ReaderError | ReaderEndOfStream)) != 0)
                {
                    ErrorDetails = $"The camera's source reader ended: HRESULT 0x{hr:X8}, flags 0x{flags:X}.";
                    AppLog.Write(ErrorDetails);
                    Failed?.Invoke(CameraLost);
                    break;
                }
                // A stream tick carries no sample.
                if (sample == null) continue;

                var captureNs = ServerClock.NowNs();
                byte[]? data;
                try { data = CopyNv12(sample, width, height); }
                finally { Marshal.ReleaseComObject(sample); }
                if (data == null) continue;
                var deliverNs = ServerClock.NowNs();
                Nv12Frame Frame(byte[] bytes) => new()
                {
                    Data = bytes,
                    Width = width,
                    Height = height,
                    Stride = width,
                    LimitedRange = true,
                    CaptureNs = captureNs,
                    DeliverNs = deliverNs,
                };
                // Only the encoder's copy is mirrored, so the preview and the overlay keep the picture.
                Nv12Frame? mirrored = null;
                if (mirror && _encoder != null)
                {
                    var bytes = (byte[])data.Clone();
                    MirrorNv12(bytes, width, height);
                    mirrored = Frame(bytes);
                }
                Deliver(Frame(data), onFrame, mirrored);
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Camera read failed: " + ex);
            ErrorDetails = ex.ToString();
            if (_running) Failed?.Invoke(CameraLost);
        }
    }

    /// <summary>
    /// The sample's NV12 bytes with rows packed at the frame's width. A buffer's rows may be
    /// padded, so its stride is worked out from its length: 1920x1080 in 3,317,760 bytes has a
    /// stride of 2048. A buffer too short for the frame gives null.
    /// </summary>
    private static byte[]? CopyNv12(IMFSample sample, int width, int height)
    {
        sample.ConvertToContiguousBuffer(out var buffer);
        try
        {
            buffer.Lock(out var pointer, out _, out var length);
            try
            {
                var stride = height > 0 ? length * 2 / (height * 3) : 0;
                if (stride < width) return null;
                var data = new byte[width * height * 3 / 2];
                // The interleaved U,V rows follow the Y rows, so both are height * 3 / 2 rows.
                for (var row = 0; row < height * 3 / 2; row++)
                {
                    Marshal.Copy(pointer + row * stride, data, row * width, width);
                }
                return data;
            }
            finally { buffer.Unlock(); }
        }
        finally { Marshal.ReleaseComObject(buffer); }
    }

    /// <summary>Left to right: Y bytes reverse in each row, U,V pairs reverse as pairs.</summary>
    private static void MirrorNv12(byte[] data, int width, int height)
    {
        for (var row = 0; row < height; row++)
        {
            Array.Reverse(data, row * width, width);
        }
        var chroma = MemoryMarshal.Cast<byte, ushort>(data.AsSpan(width * height));
        for (var row = 0; row < height / 2; row++)
        {
            chroma.Slice(row * width / 2, width / 2).Reverse();
        }
    }

    private void Deliver(Nv12Frame frame, Action<Nv12Frame> onFrame, Nv12Frame? encoderCopy = null)
    {
        lock (_gate) _latest = frame;
        onFrame(frame);
        _encoder?.Encode(encoderCopy ?? frame);
    }

    private void StartScreenCapture(ScreenTarget target, int fps, Func<int, int, (int Width, int Height)> outputSize,
        Action<Nv12Frame> onFrame, Func<int, int, EncoderSettings>? encoderSettings,
        Action<VideoMessage>? onVideo, Action<StreamConfigMessage>? onConfig)
    {
        var source = ScreenCaptureSource.Start(target);
        source.Lost += message =>
        {
            // A source that has been replaced already has nothing to stop.
            if (_screen != source) return;
            _screenPreviewActive = false;
            _running = false;
            Failed?.Invoke(message);
        };
        _screen = source;
        _running = true;
        _thread = new Thread(() => ReadScreen(source, fps, outputSize, onFrame, encoderSettings, onVideo, onConfig))
        {
            IsBackground = true,
            Name = "CydaZa Cam screen frames",
        };
        _thread.Start();
    }

    /// <summary>
    /// Takes the newest captured texture at the request's rate, a frame that has not changed
    /// included, so a still screen keeps sending and a new iPad gets its keyframe.
    /// </summary>
    private void ReadScreen(ScreenCaptureSource source, int fps, Func<int, int, (int Width, int Height)> outputSize,
        Action<Nv12Frame> onFrame, Func<int, int, EncoderSettings>? encoderSettings,
        Action<VideoMessage>? onVideo, Action<StreamConfigMessage>? onConfig)
    {
        GpuNv12Converter? converter = null;
        (int Width, int Height)? size = null;
        var announced = false;
        var interval = 1_000_000_000L / fps;
        var due = ServerClock.NowNs();
        try
        {
            while (_running)
            {
                var now = ServerClock.NowNs();
                if (now < due)
                {
                    Thread.Sleep((int)Math.Max(1, (due - now) / 1_000_000));
                    continue;
                }
                (due, _) = ScreenPlan.NextTick(due, now, interval);

                // The texture is the source's and may be replaced at any moment, so it is taken
                // and read under the lock.
                var data = Array.Empty<byte>();
                var converted = false;
                long captureNs = 0;
                var fresh = false;
                lock (source.GpuLock)
                {
                    if (source.Device == null || source.Context == null) break;
                    if (source.TryTakeLatest(out var texture, out var width, out var height, out captureNs, out fresh) && texture != null)
                    {
                        size ??= outputSize(width, height);
                        converter ??= new GpuNv12Converter(source.Device, source.Context);
                        converted = converter.Convert(texture, size.Value.Width, size.Value.Height, ref data);
                    }
                }
                if (!converted || converter == null || size == null) continue;

                if (!announced)
                {
                    announced = true;
                    ActiveMode = $"{source.Method}, {size.Value.Width}×{size.Value.Height}";
                    ModeReady?.Invoke();
                    // A Stop that came meanwhile has already released the encoder.
                    if (encoderSettings != null && _running)
                    {
                        StartEncoder(encoderSettings(size.Value.Width, size.Value.Height), onVideo, onConfig);
                    }
                }

                Deliver(new Nv12Frame
                {
                    Data = data,
                    Width = converter.Width,
                    Height = converter.Height,
                    Stride = converter.Width,
                    LimitedRange = true,
                    // A repeated frame is stamped now, so it does not read as late.
                    CaptureNs = fresh ? captureNs : ServerClock.NowNs(),
                    DeliverNs = ServerClock.NowNs(),
                }, onFrame);
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Screen frames failed: " + ex);
            ErrorDetails = ex.ToString();
            if (_running) Failed?.Invoke("Screen capture stopped.");
        }
        finally
        {
            _screenPreviewActive = false;
            lock (source.GpuLock) converter?.Dispose();
        }
    }

    /// <summary>
    /// Tries each encoder that enumeration finds: hardware first, in EncoderRanking's order, then
    /// the software ones. None that starts raises EncoderFailed.
    /// </summary>
    private void StartEncoder(EncoderSettings settings, Action<VideoMessage>? onVideo, Action<StreamConfigMessage>? onConfig)
    {
        var candidates = new List<(IMFActivate Activate, string Name, bool Hardware)>();
        var errors = new List<string>();
        try
        {
            candidates.AddRange(FindEncoders(settings.Hevc, EnumHardware | EnumSortAndFilter, true));
            candidates.AddRange(FindEncoders(settings.Hevc, EnumSync | EnumLocal | EnumSortAndFilter, false));
        }
        catch (Exception ex)
        {
            errors.Add("Encoder enumeration: " + ex);
        }

        foreach (var (activate, name, hardware) in candidates)
        {
            if (_encoder == null)
            {
                try
                {
                    _encoder = new Encoder(activate, settings, onVideo, onConfig, OnEncoderStopped);
                    EncoderName = EncoderRanking.Friendly(name);
                    if (!hardware)
                    {
                        Notice?.Invoke("No hardware encoder started, so the " + EncoderName + " is in use.");
                    }
                    continue;
                }
                catch (Exception ex)
                {
                    errors.Add(name + ": " + ex);
                    try { activate.ShutdownObject(); } catch { }
                }
            }
            Marshal.ReleaseComObject(activate);
        }

        if (_encoder == null)
        {
            ErrorDetails = errors.Count > 0 ? string.Join(Environment.NewLine, errors) : "No H.264 or HEVC encoder was found.";
            AppLog.Write("No encoder started: " + ErrorDetails);
            EncoderFailed?.Invoke(LiveLink.EncoderStopped);
        }
    }

    private void OnEncoderStopped(Exception ex)
    {
        ErrorDetails = ex.ToString();
        AppLog.Write("Encoder failed: " + ex);
        EncoderFailed?.Invoke(LiveLink.EncoderStopped);
    }

    private static IEnumerable<(IMFActivate Activate, string Name, bool Hardware)> FindEncoders(bool hevc, uint flags, bool hardware)
    {
        var input = new RegisterTypeInfo { MajorType = VideoMajorType, Subtype = VideoCapturePlan.Nv12 };
        var output = new RegisterTypeInfo { MajorType = VideoMajorType, Subtype = hevc ? MediaFoundation.Hevc : H264 };
        MFTEnumEx(VideoEncoderCategory, flags, ref input, ref output, out var array, out var count);
        var found = TakeActivates(array, count).Select(activate => (Activate: activate, Name: GetString(activate, TransformFriendlyName))).ToList();
        var order = EncoderRanking.Order(found.Select(item => item.Name)).ToList();
        return found.OrderBy(item => order.IndexOf(item.Name)).Select(item => (item.Activate, item.Name, hardware));
    }

    /// <summary>What one encoder session is set up with.</summary>
    private sealed record EncoderSettings(int Width, int Height, int Fps, bool Hevc, int BitrateBps, int GopFrames,
        bool LowDelayVbr, uint BufferBytes, SourceKind Source, string Label);

    /// <summary>
    /// The camera's view of its reader: the native types, and the type a mode names set on the
    /// device.
    /// </summary>
    private sealed class CameraFormatReader : ICameraFormatReader
    {
        private readonly IMFSourceReader _reader;
        private readonly List<IMFMediaType> _types = [];

        public CameraFormatReader(IMFSourceReader reader)
        {
            _reader = reader;
            var modes = new List<NativeVideoMode>();
            for (var index = 0; reader.GetNativeMediaType(VideoCapturePlan.FirstVideoStream, index, out var type) >= 0; index++)
            {
                _types.Add(type);
                var subtype = GetGuid(type, Subtype);
                var (width, height) = GetPair(type, FrameSize);
                var (numerator, denominator) = GetPair(type, FrameRate);
                modes.Add(new NativeVideoMode
                {
                    TypeIndex = index,
                    Width = width,
                    Height = height,
                    // For example, 30000/1001 is 30.
                    Fps = denominator > 0 ? (int)Math.Round((double)numerator / denominator) : 0,
                    Subtype = VideoCapturePlan.Classify(subtype),
                    FourCc = VideoCapturePlan.FourCc(subtype),
                });
            }
            NativeTypes = modes;
        }

        public IReadOnlyList<NativeVideoMode> NativeTypes { get; }

        public bool TryApply(NativeVideoMode mode, int streamIndex)
            => _reader.SetCurrentMediaType(streamIndex, 0, _types[mode.TypeIndex]) >= 0;
    }

    /// <summary>
    /// One encoder MFT on its own thread. An asynchronous one is driven by its events through
    /// AsyncEncoderDriver; a synchronous one takes each frame and is drained at once.
    /// </summary>
    private sealed class Encoder : IDisposable
    {
        private readonly IMFActivate _activate;
        private readonly EncoderSettings _settings;
        private readonly Action<VideoMessage>? _onVideo;
        private readonly Action<StreamConfigMessage>? _onConfig;
        private readonly Action<Exception> _onStopped;
        private readonly AutoResetEvent _inputArrived = new(false);
        private readonly ManualResetEventSlim _started = new(false);
        private readonly Thread _thread;
        private IMFTransform? _transform;
        private Exception? _startFailure;
        private bool _async;
        private int _inputId;
        private int _outputId;
        private volatile bool _running = true;
        private volatile bool _keyframeRequested;
        private Nv12Frame? _pending;
        private int _needInput;
        private string? _configKey;
        private uint _frameIndex;

        /// <summary>Throws when the encoder cannot be made or set up.</summary>
        public Encoder(IMFActivate activate, EncoderSettings settings, Action<VideoMessage>? onVideo,
            Action<StreamConfigMessage>? onConfig, Action<Exception> onStopped)
        {
            _activate = activate;
            _settings = settings;
            _onVideo = onVideo;
            _onConfig = onConfig;
            _onStopped = onStopped;
            // The encoder is made, driven and released on its own thread, which COM treats as
            // multithreaded, so no call of the encoder has to pass through the window's thread.
            _thread = new Thread(Drive) { IsBackground = true, Name = "CydaZa Cam encoder" };
            _thread.Start();
            _started.Wait();
            if (_startFailure != null)
            {
                _thread.Join();
                _inputArrived.Dispose();
                throw _startFailure;
            }
        }

        private IMFTransform Transform => _transform!;

        /// <summary>Hands a frame over; a frame the encoder has not taken yet is replaced.</summary>
        public void Encode(Nv12Frame frame)
        {
            if (frame.Width != _settings.Width || frame.Height != _settings.Height) return;
            Volatile.Write(ref _pending, frame);
            _inputArrived.Set();
        }

        public void RequestKeyframe() => _keyframeRequested = true;

        public void Dispose()
        {
            _running = false;
            _inputArrived.Set();
            if (_thread.Join(3000)) _inputArrived.Dispose();
            else AppLog.Write("Encoder thread did not stop in time.");
        }

        private void Drive()
        {
            try
            {
                var iid = TransformIid;
                _activate.ActivateObject(ref iid, out var instance);
                _transform = (IMFTransform)instance;
                // A synchronous encoder may have no attributes at all.
                _async = Transform.GetAttributes(out var attributes) >= 0 && attributes != null
                    && GetUInt32(attributes, TransformAsync) != 0;
                int[] inputIds = [0], outputIds = [0];
                (_inputId, _outputId) = MftStreamIds.FromResult(Transform.GetStreamIDs(1, inputIds, 1, outputIds), inputIds, outputIds);
                foreach (var command in AsyncEncoderDriver.Startup) Run(command);
            }
            catch (Exception ex)
            {
                _startFailure = ex;
                if (_transform != null) Marshal.FinalReleaseComObject(_transform);
                _started.Set();
                return;
            }

            _started.Set();
            try
            {
                if (_async) DriveAsync();
                else DriveSync();
            }
            finally
            {
                try
                {
                    Transform.ProcessMessage(MessageEndOfStream, 0);
                    Transform.ProcessMessage(MessageEndStreaming, 0);
                }
                catch (Exception ex) { AppLog.Write("Encoder end of stream: " + ex.Message); }
                // Hardware encoders are released through their activation object.
                try { _activate.ShutdownObject(); } catch (Exception ex) { AppLog.Write("Encoder shutdown: " + ex.Message); }
                Marshal.FinalReleaseComObject(Transform);
                Marshal.FinalReleaseComObject(_activate);
            }
        }

        private void DriveSync()
        {
            try
            {
                while (_running)
                {
                    _inputArrived.WaitOne(100);
                    if (!_running || Volatile.Read(ref _pending) == null) continue;
                    // A synchronous encoder takes input whenever its output is drained.
                    foreach (var command in AsyncEncoderDriver.OnEvent(EncoderSignal.NeedInput, true, _keyframeRequested))
                    {
                        Run(command);
                    }
                    OutputKind kind;
                    do
                    {
                        kind = ProcessOutputOnce();
                        if (kind == OutputKind.StreamChange) Run(EncoderCommand.RenegotiateOutput);
                    }
                    while (_running && kind is OutputKind.Sample or OutputKind.StreamChange);
                }
            }
            catch (Exception ex) when (_running)
            {
                _onStopped(ex);
            }
        }

        private void DriveAsync()
        {
            try
            {
                var events = (IMFMediaEventGenerator)Transform;
                while (_running)
                {
                    var hr = events.GetEvent(EventNoWait, out var mediaEvent);
                    if (hr == EncoderHresults.NoEvents)
                    {
                        // A NEED_INPUT that came before any frame is answered once one arrives.
                        if (_needInput > 0 && Volatile.Read(ref _pending) != null)
                        {
                            _needInput--;
                            Handle(EncoderSignal.NeedInput);
                        }
                        else
                        {
                            _inputArrived.WaitOne(1);
                        }
                        continue;
                    }
                    Marshal.ThrowExceptionForHR(hr);
                    mediaEvent.GetType(out var type);
                    Marshal.ReleaseComObject(mediaEvent);
                    if (type == TransformNeedInput)
                    {
                        if (Volatile.Read(ref _pending) == null) _needInput++;
                        else Handle(EncoderSignal.NeedInput);
                    }
                    else if (type == TransformHaveOutput)
                    {
                        Handle(EncoderSignal.HaveOutput);
                    }
                }
            }
            catch (Exception ex) when (_running)
            {
                _onStopped(ex);
            }
        }

        private void Handle(EncoderSignal signal)
        {
            foreach (var command in AsyncEncoderDriver.OnEvent(signal, Volatile.Read(ref _pending) != null, _keyframeRequested))
            {
                if (command != EncoderCommand.ProcessOutputOnce)
                {
                    Run(command);
                }
                // A changed output stream is renegotiated, then drained, as the driver says.
                else if (ProcessOutputOnce() == OutputKind.StreamChange)
                {
                    Handle(EncoderSignal.StreamChange);
                    return;
                }
            }
        }

        private void Run(EncoderCommand command)
        {
            switch (command)
            {
                case EncoderCommand.UnlockAsync:
                    if (_async)
                    {
                        Marshal.ThrowExceptionForHR(Transform.GetAttributes(out var attributes));
                        SetUInt32(attributes!, TransformAsyncUnlock, 1);
                    }
                    break;
                case EncoderCommand.SetOutputType:
                    Transform.SetOutputType(_outputId, VideoType(_settings.Hevc ? MediaFoundation.Hevc : H264), 0);
                    break;
                case EncoderCommand.SetInputType:
                    Transform.SetInputType(_inputId, VideoType(VideoCapturePlan.Nv12), 0);
                    break;
                case EncoderCommand.SetCodecApi:
                    SetCodecValue(RateControl, CodecVariant.FromUInt32(_settings.LowDelayVbr ? RateControlLowDelayVbr : RateControlCbr));
                    SetCodecValue(MeanBitRate, CodecVariant.FromUInt32((uint)_settings.BitrateBps));
                    SetCodecValue(GopSize, CodecVariant.FromUInt32((uint)_settings.GopFrames));
                    SetCodecValue(LowLatencyMode, CodecVariant.FromBool(true));
                    // The HRD buffer is given in bytes.
                    if (_settings.BufferBytes > 0) SetCodecValue(BufferSize, CodecVariant.FromUInt32(_settings.BufferBytes));
                    break;
                case EncoderCommand.BeginStreaming:
                    Transform.ProcessMessage(MessageBeginStreaming, 0);
                    break;
                case EncoderCommand.StartOfStream:
                    Transform.ProcessMessage(MessageStartOfStream, 0);
                    break;
                case EncoderCommand.ForceKeyframe:
                    SetCodecValue(ForceKeyFrame, CodecVariant.FromUInt32(1));
                    _keyframeRequested = false;
                    break;
                case EncoderCommand.SubmitInput:
                    SubmitInput();
                    break;
                case EncoderCommand.RenegotiateOutput:
                    Marshal.ThrowExceptionForHR(Transform.GetOutputAvailableType(_outputId, 0, out var type));
                    Transform.SetOutputType(_outputId, type, 0);
                    break;
            }
        }

        /// <summary>An encoder that lacks a property keeps its own default, so a refusal is only logged.</summary>
        private void SetCodecValue(Guid property, CodecVariant value)
        {
            if (Transform is not ICodecApi api) return;
            var hr = api.SetValue(ref property, ref value);
            if (hr < 0) AppLog.Write($"Encoder property {property} refused: 0x{hr:X8}");
        }

        private IMFMediaType VideoType(Guid subtype)
        {
            MFCreateMediaType(out var type);
            SetGuid(type, MajorType, VideoMajorType);
            SetGuid(type, Subtype, subtype);
            SetPair(type, FrameSize, _settings.Width, _settings.Height);
            SetPair(type, FrameRate, _settings.Fps, 1);
            SetPair(type, PixelAspectRatio, 1, 1);
            SetUInt32(type, InterlaceMode, 2);  // MFVideoInterlace_Progressive
            if (subtype != VideoCapturePlan.Nv12)
            {
                SetUInt32(type, AverageBitrate, (uint)_settings.BitrateBps);
                // eAVEncH264VProfile_High is 100; eAVEncH265VProfile_Main_420_8 is 1.
                SetUInt32(type, Profile, _settings.Hevc ? 1u : 100u);
            }
            return type;
        }

        private void SubmitInput()
        {
            var frame = Interlocked.Exchange(ref _pending, null);
            if (frame == null) return;
            MFCreateMemoryBuffer(frame.Data.Length, out var buffer);
            MFCreateSample(out var sample);
            try
            {
                buffer.Lock(out var pointer, out _, out _);
                Marshal.Copy(frame.Data, 0, pointer, frame.Data.Length);
                buffer.Unlock();
                buffer.SetCurrentLength(frame.Data.Length);
                sample.AddBuffer(buffer);
                // Sample times count 100 ns, and carry the capture time through to the output.
                sample.SetSampleTime(frame.CaptureNs / 100);
                sample.SetSampleDuration(10_000_000L / _settings.Fps);
                var hr = Transform.ProcessInput(_inputId, sample, 0);
                if (hr < 0 && hr != NotAccepting) Marshal.ThrowExceptionForHR(hr);
            }
            finally
            {
                Marshal.ReleaseComObject(sample);
                Marshal.ReleaseComObject(buffer);
            }
        }

        private OutputKind ProcessOutputOnce()
        {
            Transform.GetOutputStreamInfo(_outputId, out var info);
            IMFSample? ours = null;
            nint oursPointer = 0;
            if ((info.Flags & (ProvidesSamples | CanProvideSamples)) == 0)
            {
                MFCreateSample(out ours);
                MFCreateMemoryBuffer(info.Size > 0 ? info.Size : _settings.Width * _settings.Height * 3 / 2, out var buffer);
                ours.AddBuffer(buffer);
                Marshal.ReleaseComObject(buffer);
                oursPointer = Marshal.GetComInterfaceForObject(ours, typeof(IMFSample));
            }

            var output = new OutputDataBuffer { StreamId = _outputId, Sample = oursPointer };
            var hr = Transform.ProcessOutput(0, 1, ref output, out _);
            try
            {
                var kind = EncoderHresults.Classify(hr);
                if (kind == OutputKind.Failed) Marshal.ThrowExceptionForHR(hr == 0 ? EncoderHresults.Unexpected : hr);
                var produced = output.Sample != 0 ? output.Sample : oursPointer;
                if (kind == OutputKind.Sample && produced != 0) Publish(produced);
                return kind;
            }
            finally
            {
                // The encoder may hand back the sample it was given, which is released once.
                if (oursPointer != 0) Marshal.Release(oursPointer);
                if (ComPointer.ShouldReleaseSecond(oursPointer, output.Sample)) Marshal.Release(output.Sample);
                if (output.Events != 0) Marshal.Release(output.Events);
                if (ours != null) Marshal.ReleaseComObject(ours);
            }
        }

        /// <summary>
        /// Sends the encoder's output sample, one picture however many slices it holds, as one
        /// access unit; a StreamConfig goes out first, and again whenever the parameter sets
        /// change. Units before the first parameter sets cannot be decoded and are dropped.
        /// </summary>
        private void Publish(nint samplePointer)
        {
            var sample = (IMFSample)Marshal.GetObjectForIUnknown(samplePointer);
            byte[] bytes;
            long time;
            try
            {
                sample.GetSampleTime(out time);
                sample.ConvertToContiguousBuffer(out var buffer);
                buffer.Lock(out var pointer, out _, out var length);
                bytes = new byte[length];
                Marshal.Copy(pointer, bytes, 0, length);
                buffer.Unlock();
                Marshal.ReleaseComObject(buffer);
            }
            finally { Marshal.ReleaseComObject(sample); }

            var hevc = _settings.Hevc;
            var unit = NalUtil.BuildLengthPrefixed(NalUtil.SplitAnnexB(bytes));
            var vps = new List<ParameterSet>();
            var sps = new List<ParameterSet>();
            var pps = new List<ParameterSet>();
            NalUtil.CollectParameterSets(unit, hevc, new HashSet<string>(), new HashSet<string>(), new HashSet<string>(), vps, sps, pps);
            if (sps.Count > 0 && pps.Count > 0 && (!hevc || vps.Count > 0))
            {
                var key = string.Join(",", vps.Concat(sps).Concat(pps).Select(set => Convert.ToHexString(set.Bytes)));
                if (key != _configKey)
                {
                    _configKey = key;
                    _onConfig?.Invoke(Config(vps, sps, pps));
                }
            }
            if (_configKey == null) return;

            _onVideo?.Invoke(new VideoMessage(
                (ulong)ServerClock.From100Ns(time),
                (ulong)ServerClock.NowNs(),
                _frameIndex++,
                NalUtil.AccessUnitIsKeyframe(unit, hevc) ? VideoFlags.Keyframe : VideoFlags.None,
                (uint)(10_000_000 / _settings.Fps),
                unit));
        }

        private StreamConfigMessage Config(List<ParameterSet> vps, List<ParameterSet> sps, List<ParameterSet> pps)
        {
            var (profile, level) = ProfileAndLevel(sps[0].Bytes, _settings.Hevc);
            return new StreamConfigMessage(
                _settings.Hevc ? VideoCodec.Hevc : VideoCodec.H264, profile, level, 4,
                (ushort)_settings.Width, (ushort)_settings.Height, (uint)_settings.Fps, 1,
                (uint)_settings.BitrateBps, (ushort)Math.Min(_settings.GopFrames, ushort.MaxValue),
                _settings.LowDelayVbr ? RateControlMode.LowDelayVbr : RateControlMode.Cbr,
                AudioCodec.None, 0, 0, 0, vps, sps, pps, [])
            {
                SourceKind = _settings.Source,
                SourceLabel = _settings.Label,
            };
        }

        /// <summary>
        /// An H.264 SPS holds profile_idc and level_idc in its bytes 1 and 3. An HEVC SPS holds
        /// them in its profile_tier_level, after emulation prevention bytes are taken out: for
        /// example 42 01 01 01 60 00 00 03 00 ... gives the Main profile (1).
        /// </summary>
        private static (byte Profile, byte Level) ProfileAndLevel(byte[] sps, bool hevc)
        {
            if (!hevc) return sps.Length >= 4 ? (sps[1], sps[3]) : ((byte)0, (byte)0);
            var payload = new List<byte>();
            var zeros = 0;
            for (var i = 2; i < sps.Length && payload.Count < 13; i++)
            {
                if (zeros >= 2 && sps[i] == 3)
                {
                    zeros = 0;
                    continue;
                }
                zeros = sps[i] == 0 ? zeros + 1 : 0;
                payload.Add(sps[i]);
            }
            // Byte 0: VPS id and sub-layers; byte 1: profile space, tier and profile; bytes 2-11:
            // compatibility and constraint flags; byte 12: level.
            return payload.Count >= 13 ? ((byte)(payload[1] & 0x1F), payload[12]) : ((byte)0, (byte)0);
        }
    }
}
