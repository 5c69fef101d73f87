using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using NorsaTec.Protocol;

namespace NorsaTec;

/// <summary>
/// Captures the desktop. Two backends, with capabilities probed rather than
/// assumed: the modern Windows.Graphics.Capture pipeline when the runtime
/// supports it — display or window — and classic Desktop Duplication as the
/// fallback for whole displays.
///
/// Frames land as GPU textures with no CPU round trip; <see cref="GpuNv12Converter"/>
/// turns them into NV12 and that is all that ever crosses to system memory.
/// </summary>
internal sealed partial class ScreenCaptureSource : IDisposable
{
    private readonly ScreenTarget _target;
    private readonly TimeSpan _minInterval;
    private long _lastStoredTick;

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private ID3D11Texture2D? _latest;       // last captured frame, on the GPU
    private int _latestW, _latestH;
    private long _latestCaptureNs;          // capture time in nanoseconds
    private long _frameSerial;              // bumped per capture; 0 = nothing yet
    private long _takenSerial;
    private volatile bool _running;
    private int _disposed;

    // Windows.Graphics.Capture state.
    private global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice? _winrtDevice;
    private global::Windows.Graphics.Capture.GraphicsCaptureItem? _item;
    private global::Windows.Graphics.Capture.Direct3D11CaptureFramePool? _pool;
    private global::Windows.Graphics.Capture.GraphicsCaptureSession? _session;
    private global::Windows.Graphics.SizeInt32 _poolSize;

    // Desktop Duplication state.
    private Thread? _dupThread;

    // Everything that touches the device or context takes this lock: the two
    // backends run on their own threads.
    public object GpuLock { get; } = new();

    public ID3D11Device? Device => _device;
    public ID3D11DeviceContext? Context => _context;
    public string Method { get; private set; } = "";
    public string Label => _target.Label;

    /// <summary>The capture target is gone (window closed, display unplugged).</summary>
    public event Action<string>? Lost;

    private ScreenCaptureSource(ScreenTarget target, TimeSpan minInterval)
    {
        _target = target;
        _minInterval = minInterval;
    }

    /// <summary>Start capturing. Throws when neither backend can take the target.</summary>
    public static ScreenCaptureSource Start(ScreenTarget target, TimeSpan minInterval = default)
    {
        // A failed start disposes whatever was half created before rethrowing.
        var source = new ScreenCaptureSource(target, minInterval);
        try
        {
            source.StartAny();
            return source;
        }
        catch
        {
            source.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The most recent captured frame, without blocking; <paramref name="fresh"/>
    /// tells whether it is new since the last call. The texture is owned by the
    /// source and valid under <see cref="GpuLock"/>.
    /// </summary>
    public bool TryTakeLatest(out ID3D11Texture2D? texture, out int width, out int height,
        out long captureNs, out bool fresh)
    {
        // Read without the lock, so the texture may only be used under GpuLock. Only one caller
        // can see fresh=true per frame, because _takenSerial is shared. Before the first frame the
        // serial is 0 and this returns false.
        texture = _latest;
        width = _latestW;
        height = _latestH;
        captureNs = _latestCaptureNs;
        var serial = Interlocked.Read(ref _frameSerial);
        fresh = serial != _takenSerial;
        _takenSerial = serial;
        return _latest != null && serial > 0;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cleared first so frame callbacks and the duplication loop stop storing frames during
        // teardown.
        _running = false;
        try { _session?.Dispose(); } catch (Exception ex) { AppLog.Write("Capture session close: " + ex.Message); }
        _session = null;
        try
        {
            if (_pool != null)
            {
                _pool.FrameArrived -= OnFrameArrived;
                _pool.Dispose();
            }
        }
        catch (Exception ex) { AppLog.Write("Capture pool close: " + ex.Message); }
        _pool = null;
        if (_item != null)
        {
            try { _item.Closed -= OnItemClosed; } catch { }
        }
        _item = null;
        try { _winrtDevice?.Dispose(); } catch { }
        _winrtDevice = null;
        // The loop wakes at least every 500 ms to check _running, so it normally ends within this
        // wait.
        _dupThread?.Join(1000);
        _dupThread = null;
        // Taken under the lock because StoreFrame and the converter may be using _latest at the
        // same moment.
        lock (GpuLock)
        {
            _latest?.Dispose();
            _latest = null;
        }
        // The device and context go last, after everything that could still use them.
        _context?.Dispose();
        _context = null;
        _device?.Dispose();
        _device = null;
    }

    // ---------------------------------------------------------------- startup

    private void StartAny()
    {
        // Must be true before either backend starts; both stop work as soon as it is false.
        _running = true;
        Exception? wgcFailure = null;

        if (global::Windows.Graphics.Capture.GraphicsCaptureSession.IsSupported())
        {
            try
            {
                CreateDevice(default);
                StartGraphicsCapture();
                Method = "Windows Graphics Capture";
                return;
            }
            catch (Exception ex)
            {
                wgcFailure = ex;
                AppLog.Write("Windows Graphics Capture did not start: " + ex);
                // Undoes everything the failed attempt built, so Desktop Duplication starts from
                // no device and creates its own.
                ReleaseGraphicsCapture();
                _context?.Dispose();
                _context = null;
                _device?.Dispose();
                _device = null;
            }
        }

        // Desktop Duplication is display-only; a window with no WGC support is
        // an honest "can't".
        if (_target.IsWindow)
        {
            // The WGC failure is kept as the inner exception so the log shows why.
            throw new InvalidOperationException(
                "This window can't be captured on this PC. Pick a display instead.", wgcFailure);
        }

        StartDesktopDuplication();
        Method = "Desktop Duplication";
    }

    private void StartGraphicsCapture()
    {
        // Wraps the same D3D11 device, so pool frames live on it and StoreFrame can copy them
        // directly.
        _winrtDevice = CaptureInterop.CreateWinRtDevice(_device!);
        _item = _target.IsWindow
            ? CaptureInterop.ItemForWindow(_target.Handle)
            : CaptureInterop.ItemForMonitor(_target.Handle);
        _item.Closed += OnItemClosed;

        _poolSize = _item.Size;
        // Free-threaded pool: FrameArrived fires on a worker thread, which is why StoreFrame
        // locks. Two buffers.
        _pool = global::Windows.Graphics.Capture.Direct3D11CaptureFramePool.CreateFreeThreaded(
            _winrtDevice,
            global::Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
            2, _poolSize);
        _pool.FrameArrived += OnFrameArrived;
        _session = _pool.CreateCaptureSession(_item);

        // Cursor and border settings are optional. A failure is logged and capture continues.
        // IsBorderRequired is probed first because not every Windows build has it.
        SetOptional(() => _session.IsCursorCaptureEnabled = true, "cursor");
        if (global::Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(
            "Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired"))
        {
            SetOptional(() => _session.IsBorderRequired = false, "border");
        }
        _session.StartCapture();
    }

    private static void SetOptional(Action set, string what)
    {
        try { set(); }
        catch (Exception ex) { AppLog.Write("Capture option " + what + " not applied: " + ex.Message); }
    }

    private void OnItemClosed(global::Windows.Graphics.Capture.GraphicsCaptureItem sender, object args)
    {
        // Raised on a WinRT thread, not the caller's thread.
        Lost?.Invoke(_target.IsWindow ? "The captured window closed." : "The captured display went away.");
    }

    private void OnFrameArrived(
        global::Windows.Graphics.Capture.Direct3D11CaptureFramePool sender, object args)
    {
        if (!_running) return;
        try
        {
            using var frame = sender.TryGetNextFrame();
            if (frame == null) return;

            // Follow the target when it is resized (a window maximizing, a
            // monitor's mode changing): the pool is recreated at the new size
            // and this frame is skipped.
            var content = frame.ContentSize;
            // _poolSize is updated before Recreate so later frames at the new size are accepted.
            if (content.Width != _poolSize.Width || content.Height != _poolSize.Height)
            {
                _poolSize = content;
                sender.Recreate(_winrtDevice!,
                    global::Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
                    2, content);
                return;
            }

            // Frames arriving faster than the minimum interval are dropped.
            if (_minInterval > TimeSpan.Zero)
            {
                // Millisecond clock. For example, a 33 ms interval stores about 30 frames a
                // second. The default interval of zero stores every frame.
                long now = Environment.TickCount64;
                if (now - _lastStoredTick < (long)_minInterval.TotalMilliseconds) return;
                _lastStoredTick = now;
            }

            // The frame's own time stamp (100 ns ticks) is used when it lies
            // within two seconds of now; otherwise the current time is taken.
            long nowNs = ServerClock.NowNs();
            // SystemRelativeTime is in 100 ns ticks. If it differs from ServerClock by 2 s or more,
            // the arrival time is used instead.
            long sinceBootNs = ServerClock.From100Ns(frame.SystemRelativeTime.Ticks);
            long captureNs = Math.Abs(sinceBootNs - nowNs) < 2_000_000_000
                ? sinceBootNs : nowNs;

            // Only the wrapper is released here. StoreFrame has already queued the copy, and the
            // frame itself goes back to the pool when disposed.
            using var texture = CaptureInterop.TextureFromSurface(frame.Surface);
            StoreFrame(texture, captureNs);
        }
        // Logged, not rethrown: this runs on the capture thread.
        catch (Exception ex) { AppLog.Write("Screen frame failed: " + ex.Message); }
    }

    private void ReleaseGraphicsCapture()
    {
        try { _session?.Dispose(); } catch { }
        _session = null;
        try { _pool?.Dispose(); } catch { }
        _pool = null;
        _item = null;
        try { _winrtDevice?.Dispose(); } catch { }
        _winrtDevice = null;
    }

    private void StartDesktopDuplication()
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
        {
            using (adapter)
            {
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                {
                    using (output)
                    {
                        // Desktop Duplication finds the display by matching the DXGI output's
                        // monitor handle against the target handle.
                        if (output.Description.Monitor != _target.Handle) continue;

                        // The device must belong to the adapter the output
                        // hangs off.
                        CreateDevice(adapter.NativePointer);
                        // The thread owns this reference and disposes it when it ends. The
                        // enumerated output is released by the using block.
                        var output1 = output.QueryInterface<IDXGIOutput1>();
                        // A background thread does not keep the process alive.
                        _dupThread = new Thread(() => DuplicationLoop(output1))
                        {
                            IsBackground = true,
                            Name = "CydaZa Cam screen",
                        };
                        _dupThread.Start();
                        return;
                    }
                }
            }
        }
        throw new InvalidOperationException("That display is not available for capture.");
    }

    private void DuplicationLoop(IDXGIOutput1 output)
    {
        // Access is lost on mode switches; the duplication object is recreated
        // and capture carries on.
        IDXGIOutputDuplication? dup = null;
        long lastStore = 0;
        try
        {
            while (_running)
            {
                if (dup == null)
                {
                    // Creating the duplication can fail for a while. It is retried every 500 ms
                    // until it succeeds or capture stops.
                    try { dup = output.DuplicateOutput(_device); }
                    catch (Exception ex)
                    {
                        AppLog.Write("Desktop Duplication not ready: " + ex.Message);
                        Thread.Sleep(500);
                        continue;
                    }
                }

                var acquire = dup.AcquireNextFrame(100, out var info, out var resource);
                // A 100 ms timeout lets the loop re-check _running.
                if (acquire == Vortice.DXGI.ResultCode.WaitTimeout) continue;
                if (acquire == Vortice.DXGI.ResultCode.AccessLost)
                {
                    dup.Dispose();
                    dup = null;
                    continue;
                }
                // Pauses briefly on other failures so the loop does not spin.
                if (acquire.Failure || resource == null) { Thread.Sleep(5); continue; }

                try
                {
                    using (resource)
                    using (var texture = resource.QueryInterface<ID3D11Texture2D>())
                    {
                        long now = Environment.TickCount64;
                        // lastStore is local to this thread, so no lock is needed for throttling.
                        if (_minInterval <= TimeSpan.Zero ||
                            now - lastStore >= (long)_minInterval.TotalMilliseconds)
                        {
                            StoreFrame(texture, ServerClock.NowNs());
                            lastStore = now;
                        }
                    }
                }
                finally { dup.ReleaseFrame(); }
            }
        }
        catch (Exception ex)
        {
            // Any exception here ends capture for good and reports it through Lost.
            AppLog.Write("Desktop Duplication stopped: " + ex);
            Lost?.Invoke("Screen capture stopped.");
        }
        finally
        {
            dup?.Dispose();
            output.Dispose();
        }
    }

    /// <summary>
    /// Copy one captured BGRA frame into the device the converter reads. Runs on
    /// a WinRT or duplication thread, always under <see cref="GpuLock"/>.
    /// </summary>
    private void StoreFrame(ID3D11Texture2D captured, long captureNs)
    {
        // After Dispose the device is gone, so late frames are dropped inside the lock.
        var desc = captured.Description;
        lock (GpuLock)
        {
            if (_device == null || _context == null) return;
            // CopyResource needs matching dimensions, so the copy target follows the captured
            // size. It is always BGRA with a shader-resource binding so the converter can sample
            // it.
            if (_latest == null || _latestW != (int)desc.Width || _latestH != (int)desc.Height)
            {
                // Replacing the texture makes GpuNv12Converter.EnsureSource rebuild its view on
                // the next Convert.
                _latest?.Dispose();
                _latest = _device.CreateTexture2D(new Texture2DDescription
                {
                    Width = desc.Width,
                    Height = desc.Height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    BindFlags = BindFlags.ShaderResource,
                    Usage = ResourceUsage.Default,
                });
                _latestW = (int)desc.Width;
                _latestH = (int)desc.Height;
            }
            _context.CopyResource(_latest, captured);
            _latestCaptureNs = captureNs;
            // Bumped only after the copy is queued and the timestamp set, so a fresh frame is
            // never half updated.
            Interlocked.Increment(ref _frameSerial);
        }
    }
}

/// <summary>
/// What the user can point the feed at: a whole display or an application
/// window. Only ever one of the two — "whole desktop" is just a display.
/// </summary>
internal sealed class ScreenTarget
{
    public bool IsWindow { get; init; }
    /// <summary>
    /// A monitor handle when IsWindow is false, because it is matched against DXGI outputs.
    /// Otherwise it is a window handle.
    /// </summary>
    public nint Handle { get; init; }
    /// <summary>Tag identifying the target.</summary>
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    public bool Primary { get; init; }
    public override string ToString() => Label;
}

/// <summary>
/// The WinRT screen-capture handshake. Desktop apps have no projected C#
/// activation factory, so an IGraphicsCaptureItem is created through its native
/// activation factories.
/// </summary>
internal static partial class CaptureInterop
{
    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int RoGetActivationFactory(IntPtr activatableClassId, ref Guid iid, out IntPtr factory);

    [DllImport("combase.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string source, uint length, out IntPtr hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int WindowsDeleteString(IntPtr hstring);

    private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid ItemInteropIid = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid DxgiInterfaceAccessIid = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");

    public static global::Windows.Graphics.Capture.GraphicsCaptureItem ItemForMonitor(IntPtr monitor)
        => CreateItem(monitor, isWindow: false);

    public static global::Windows.Graphics.Capture.GraphicsCaptureItem ItemForWindow(IntPtr window)
        => CreateItem(window, isWindow: true);

    public static global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice CreateWinRtDevice(
        ID3D11Device device)
    {
        using var dxgi = device.QueryInterface<IDXGIDevice>();
        // Throws on a failing HRESULT, so inspectable is valid below.
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var inspectable));
        try
        {
            // The projected object keeps its own reference, so the one returned by the native call
            // is released here.
            return WinRT.MarshalInterface<global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>
                .FromAbi(inspectable);
        }
        finally { Marshal.Release(inspectable); }
    }
}
