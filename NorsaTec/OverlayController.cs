/*
 * Shows the latest camera frame in a borderless, always-on-top popup window and lets the user move
 * it, resize it and round its corners with the mouse. Start creates the window on the calling
 * thread, whose window procedure handles the edit input. It also starts a background render loop
 * that polls the capture pipeline and draws each new NV12 frame through the Direct3D 11 GpuOverlay
 * or, once that fails, through a software path that builds a premultiplied bitmap for
 * UpdateLayeredWindow. The two threads share the edit state under _editGate and the visibility and
 * move flags as volatile fields. Each finished move, resize or corner change is written back to
 * the settings for the monitor the window is on.
 */
using System.IO;
using System.Runtime.InteropServices;
using NorsaTec.Protocol;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace NorsaTec;

internal sealed class OverlayController : IDisposable
{
    /// <summary>
    /// Zero until CreateWindow succeeds and again after Dispose; most methods return early while it
    /// is zero.
    /// </summary>
    private nint _hwnd;
    private bool _classReady;
    private Thread? _thread;
    /// <summary>
    /// These are volatile because the render thread reads them while the window thread and public
    /// callers set them.
    /// </summary>
    private volatile bool _running;
    private volatile bool _moveMode;
    private volatile bool _visible;
    private CapturePipeline? _pipeline;
    private GpuOverlay? _gpu;
    private AppSettings? _settings;
    private Color4 _borderColor;
    /// <summary>
    /// The handle grabbed at mouse down, or None when no drag is under way; the render loop also
    /// reads it to keep redrawing during a drag.
    /// </summary>
    private OverlayHandle _drag;
    /// <summary>
    /// Together with _dragRect, this records the cursor in screen coordinates and the window
    /// rectangle at mouse down, so each drag step is computed from the start rather than added to
    /// the previous step.
    /// </summary>
    private Win32.Point _dragStart;
    private PixelRect _dragRect;
    /// <summary>
    /// Set at the start of each drag: true unless Shift is held at that moment.
    /// </summary>
    private bool _keepAspect = true;
    /// <summary>
    /// Kept in a field so the delegate given to the window class stays reachable for as long as the
    /// native window can call it.
    /// </summary>
    private readonly Win32.WndProc _wndProc;
    /// <summary>
    /// Once true, frames are drawn by DrawGdi for the rest of the controller's life; nothing sets
    /// it back to false.
    /// </summary>
    private bool _gdi;
    private nint _lastForeground;
    /// <summary>
    /// Guards _editing, _moveMode and _lastInputMs together. The window thread starts editing and
    /// refreshes the timer, while the render thread may end editing in CurrentChrome.
    /// </summary>
    private readonly object _editGate = new();
    private long _lastInputMs;
    private bool _editing;
    /// <summary>
    /// The corner radius in DIPs, converted to pixels with the window's current DPI at each draw.
    /// </summary>
    private double _radiusDips = OverlayEdit.DefaultRadiusDips;
    /// <summary>
    /// The chrome alpha of the last frame drawn. Starting at -1 makes the first comparison with any
    /// real alpha (0 to 1) fail, which forces a first draw.
    /// </summary>
    private float _drawnChrome = -1f;
    public event Action? MoveModeChanged;
    public bool MoveMode => _moveMode;

    public OverlayController()
    {
        // Binds the method to a delegate once; CreateWindow registers this same instance with the
        // window class.
        _wndProc = WndProc;
    }

    /// <summary>
    /// The window is created only on the first call. Later calls reuse it and start a new render
    /// thread, which reads the pipeline and settings stored here.
    /// </summary>
    public void Start(CapturePipeline pipeline, AppSettings settings)
    {
        _pipeline = pipeline;
        _settings = settings;
        // Parsed once here, not for every frame drawn.
        _borderColor = GpuOverlay.ParseColor(settings.BorderColor);
        if (_hwnd == nint.Zero)
        {
            CreateWindow(settings);
        }
        _visible = true;
        _running = true;
        _editing = false;
        // 8 is the value SetVisible uses to show the window. ApplyWindowStyle then sets the
        // extended style for the current drawing path.
        Win32.ShowWindow(_hwnd, 8);
        ApplyWindowStyle();
        // A background thread, so it does not keep the process alive.
        _thread = new Thread(RenderLoop) { IsBackground = true, Name = "CydaZa Cam overlay" };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        // Waits at most 500 ms for the loop to see _running turn false before the window is
        // hidden.
        _thread?.Join(500);
        _thread = null;
        if (_hwnd != nint.Zero)
        {
            Win32.ShowWindow(_hwnd, 0);
        }
        _visible = false;
    }

    public void SetVisible(bool visible)
    {
        _visible = visible;
        if (_hwnd != nint.Zero)
        {
            Win32.ShowWindow(_hwnd, visible ? 8 : 0);
        }
    }

    public void ToggleMoveMode()
    {
        if (_editing)
        {
            // EndEdit raises MoveModeChanged itself.
            EndEdit();
            return;
        }
        else
        {
            // BeginEdit already sets _moveMode; the assignment below mirrors _editing so that
            // MoveMode is current before listeners are told.
            BeginEdit();
        }
        _moveMode = _editing;
        MoveModeChanged?.Invoke();
    }

    public void EndMoveMode()
    {
        EndEdit();
    }

    public void Dispose()
    {
        // Stop comes first, so the render loop is asked to end before the Direct3D objects it
        // draws with are released.
        Stop();
        _gpu?.Dispose();
        if (_hwnd != nint.Zero)
        {
            Win32.DestroyWindow(_hwnd);
        }
        _hwnd = nint.Zero;
    }

    private void CreateWindow(AppSettings settings)
    {
        nint instance = Win32.GetModuleHandle(null);
        // The class is registered at most once per controller, because a window created after
        // Dispose reuses it.
        if (!_classReady)
        {
            var wc = new Win32.WndClassEx
            {
                Size = (uint)Marshal.SizeOf<Win32.WndClassEx>(),
                WndProc = _wndProc,
                Instance = instance,
                ClassName = "NorsaTecOverlay",
                Cursor = Win32.LoadCursor(nint.Zero, Win32.IdcArrow)
            };
            Win32.RegisterClassEx(ref wc);
            _classReady = true;
        }
        MonitorRect monitor = ChooseMonitor(settings);
        // The default placement is used when this monitor has no saved entry.
        PixelRect video = OverlayLayout.DefaultPlacement(monitor, 0.22);
        if (settings.Placements.TryGetValue(monitor.DeviceName, out OverlayPlacement? saved))
        {
            // A saved entry was stored by SavePlacement through OverlayEdit.Remember and is turned
            // back into a pixel rectangle on this monitor; its corner radius is restored with it,
            // or the default radius is used when none was saved.
            video = OverlayLayout.FromRelative(monitor, new RelativePlacement(saved.X, saved.Y, saved.Width, saved.Height));
            _radiusDips = saved.CornerRadius ?? OverlayEdit.DefaultRadiusDips;
        }
        PixelRect outer = Outer(video);
        // The style constant is above int.MaxValue, hence the unchecked cast. The window starts at
        // the rectangle from Outer, which equals the video rectangle.
        _hwnd = Win32.CreateWindowEx(
            OverlayChrome.ExStyle | 0x00200000,
            "NorsaTecOverlay", "CydaZa Cam", unchecked((int)0x90000000u),
            outer.X, outer.Y, outer.Width, outer.Height, nint.Zero, nint.Zero, instance, nint.Zero);
        if (_hwnd == nint.Zero)
        {
            throw new InvalidOperationException("Could not create the overlay window.");
        }
        // -1 as the insert-after window puts the overlay in the topmost band, the same call
        // ReassertTopmost repeats later; position and size are left as created.
        Win32.SetWindowPos(_hwnd, -1, 0, 0, 0, 0, Win32.SwpNoMove | Win32.SwpNoSize | Win32.SwpNoActivate | 0x0040u);
    }

    /// <summary>
    /// Runs on the thread that created the window. A left press starts both editing and a drag,
    /// mouse moves refresh the idle timer only while editing, a release ends any drag and saves,
    /// the wheel resizes only in edit mode, a right release opens the corner menu and Escape ends
    /// editing. Other messages go to DefWindowProc.
    /// </summary>
    private nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case 0x0021:
                return 3;
            case Win32.WmSetCursor:
                // The low word of lParam is the hit-test code. Only over the client area is the
                // cursor chosen from the handle under it; returning 1 stops the default handling
                // from setting it back.
                if ((lParam.ToInt64() & 0xffff) == Win32.HtClient)
                {
                    Win32.SetCursor(CursorFor(HitAtCursor()));
                    return 1;
                }
                break;
            case Win32.WmLButtonDown:
            case 0x0203:
                // Any click enters edit mode before the hit test, so a click on the video both
                // shows the chrome and starts a move or resize.
                BeginEdit();
                BeginDrag(lParam);
                return nint.Zero;
            case Win32.WmMouseMove:
                if (_editing)
                {
                    NoteInput();
                }
                if (_drag != OverlayHandle.None)
                {
                    Drag(lParam);
                }
                return nint.Zero;
            case Win32.WmLButtonUp:
                _drag = OverlayHandle.None;
                Win32.ReleaseCapture();
                // Saved on every release, including a click that moved nothing.
                SavePlacement();
                return nint.Zero;
            case Win32.WmMouseWheel:
                if (_editing)
                {
                    // The wheel delta is the signed high word of wParam. Turning up grows the
                    // window by 8% and turning down shrinks it by 8%, both around its centre.
                    short delta = (short)((wParam.ToInt64() >> 16) & 0xffff);
                    ResizeBy(delta > 0 ? 1.08 : 0.92);
                    NoteInput();
                }
                return nint.Zero;
            case Win32.WmRButtonUp:
                BeginEdit();
                ShowRadiusMenu();
                return nint.Zero;
            case Win32.WmKeyDown:
                if (wParam.ToInt32() == Win32.VkEscape)
                {
                    EndEdit();
                    return nint.Zero;
                }
                break;
        }
        return Win32.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private void BeginEdit()
    {
        lock (_editGate)
        {
            _editing = true;
            _moveMode = true;
            // Restarting the idle timer brings the chrome back to full opacity on the next
            // CurrentChrome call.
            _lastInputMs = Environment.TickCount64;
        }
    }

    private void NoteInput()
    {
        lock (_editGate)
        {
            _lastInputMs = Environment.TickCount64;
        }
    }

    private void EndEdit()
    {
        bool was;
        lock (_editGate)
        {
            // This records whether edit or move mode was on, so the event is raised only on a real
            // change; the placement is saved either way.
            was = _editing || _moveMode;
            _editing = false;
            _moveMode = false;
        }
        SavePlacement();
        if (was)
        {
            MoveModeChanged?.Invoke();
        }
    }

    /// <summary>
    /// Called once per render-loop pass. It turns the time since the last input into the chrome's
    /// opacity through OverlayEdit.ChromeAlpha. When that reaches zero, editing and move mode end
    /// here on the render thread, and MoveModeChanged is raised on that thread.
    /// </summary>
    private float CurrentChrome()
    {
        lock (_editGate)
        {
            if (!_editing)
            {
                return 0f;
            }
            double alpha = OverlayEdit.ChromeAlpha(Environment.TickCount64 - _lastInputMs, OverlayEdit.HideAfterMs, OverlayEdit.FadeMs);
            if (alpha > 0)
            {
                return (float)alpha;
            }
            _editing = false;
            _moveMode = false;
        }
        // Raised outside the lock, as EndEdit does, so the window lets go of Escape.
        MoveModeChanged?.Invoke();
        return 0f;
    }

    /// <summary>
    /// Public entry for resizing by a factor. It enters edit mode, scales around the window centre
    /// and clamps to the monitor under that centre with the camera aspect kept. For example,
    /// 400×225 at factor 1.08 asks for 432×243 before clamping, and the window moves 16 pixels left
    /// and 9 pixels up so the centre stays in place.
    /// </summary>
    public void ResizeBy(double factor)
    {
        if (_hwnd == nint.Zero)
        {
            return;
        }
        BeginEdit();
        Win32.GetWindowRect(_hwnd, out Win32.Rect rect);
        MonitorRect monitor = MonitorAt(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
        double aspect = CameraAspect(rect.Width, rect.Height);
        (int width, int height) = OverlayEdit.ClampSize(
            (int)Math.Round(rect.Width * factor),
            (int)Math.Round(rect.Height * factor),
            monitor.Width,
            monitor.Height,
            true,
            aspect);
        int x = rect.Left + (rect.Width - width) / 2;
        int y = rect.Top + (rect.Height - height) / 2;
        Win32.SetWindowPos(_hwnd, -1, x, y, width, height, Win32.SwpNoActivate);
        SavePlacement();
    }

    /// <summary>
    /// Width-to-height ratio of what the camera shows, or of the given size when no frame is available.
    /// </summary>
    private double CameraAspect(int fallbackWidth, int fallbackHeight)
    {
        Nv12Frame? frame = _pipeline?.Latest();
        if (frame is not null && frame.Height > 0)
        {
            return (double)frame.Width / frame.Height;
        }
        // Math.Max keeps a zero height from dividing by zero.
        return (double)fallbackWidth / Math.Max(1, fallbackHeight);
    }

    /// <summary>
    /// Builds a popup menu of four fixed radii and checks the item within half a DIP of the current
    /// radius. TrackPopupMenu's result is used as the chosen item's id. The id maps back to a
    /// radius, and 0 keeps the radius and skips saving.
    /// </summary>
    private void ShowRadiusMenu()
    {
        nint menu = Win32.CreatePopupMenu();
        // The local function captures menu and is only called after the zero check below.
        void Add(uint id, string text, double dips)
        {
            uint flags = Win32.MfString | (Math.Abs(_radiusDips - dips) < 0.5 ? Win32.MfChecked : 0u);
            Win32.AppendMenu(menu, flags, id, text);
        }
        if (menu == nint.Zero)
        {
            return;
        }
        Add(1, "Square", 0);
        Add(2, "Small corners", 8);
        Add(3, "Medium corners", 16);
        Add(4, "Large corners", 32);
        Win32.GetCursorPos(out Win32.Point point);
        int choice = Win32.TrackPopupMenu(menu, 0x0100u | 0x0080u, point.X, point.Y, 0, _hwnd, nint.Zero);
        Win32.DestroyMenu(menu);
        _radiusDips = choice switch
        {
            1 => 0,
            2 => 8,
            3 => 16,
            4 => 32,
            _ => _radiusDips
        };
        if (choice != 0)
        {
            SavePlacement();
        }
    }

    private OverlayHandle HitAtCursor()
    {
        Win32.GetCursorPos(out Win32.Point point);
        Win32.ScreenToClient(_hwnd, ref point);
        Win32.GetClientRect(_hwnd, out Win32.Rect client);
        // The grip width is 10 DIPs scaled to the window's DPI, but never less than 10 pixels.
        int grip = Math.Max(10, OverlayEdit.RadiusPixels(10, Dpi()));
        return OverlayLayout.HitTest(point.X, point.Y, client.Width, client.Height, 0, grip);
    }

    private static nint CursorFor(OverlayHandle handle)
    {
        // Opposite edges share one sizing cursor and opposite corners share another; any handle
        // not listed gets the arrow.
        int id = handle switch
        {
            OverlayHandle.Move => 32646,
            OverlayHandle.West => Win32.IdcSizeWE,
            OverlayHandle.East => Win32.IdcSizeWE,
            OverlayHandle.North => Win32.IdcSizeNS,
            OverlayHandle.South => Win32.IdcSizeNS,
            OverlayHandle.NorthWest => Win32.IdcSizeNWSE,
            OverlayHandle.SouthEast => Win32.IdcSizeNWSE,
            OverlayHandle.NorthEast => Win32.IdcSizeNESW,
            OverlayHandle.SouthWest => Win32.IdcSizeNESW,
            _ => Win32.IdcArrow
        };
        return Win32.LoadCursor(nint.Zero, id);
    }

    /// <summary>
    /// lParam holds client-relative coordinates, tested against the window size. The Done handle
    /// ends edit mode instead of dragging, and None starts nothing.
    /// </summary>
    private void BeginDrag(nint lParam)
    {
        // Signed extraction keeps positions left of or above the window negative.
        var point = new Win32.Point { X = SignedLow(lParam), Y = SignedHigh(lParam) };
        Win32.GetWindowRect(_hwnd, out Win32.Rect rect);
        int grip = Math.Max(10, OverlayEdit.RadiusPixels(10, Dpi()));
        OverlayHandle handle = OverlayLayout.HitTest(point.X, point.Y, rect.Width, rect.Height, 0, grip);
        if (handle == OverlayHandle.Done)
        {
            EndMoveMode();
            return;
        }
        if (handle == OverlayHandle.None)
        {
            return;
        }
        _drag = handle;
        Win32.GetCursorPos(out _dragStart);
        _dragRect = new PixelRect(rect.Left, rect.Top, rect.Width, rect.Height);
        // The high bit of GetAsyncKeyState means the key is down now, so holding Shift at the
        // press frees the aspect ratio for this drag.
        _keepAspect = (Win32.GetAsyncKeyState(Win32.VkShift) & 0x8000) == 0;
        // Capture keeps mouse messages coming to this window while the cursor is outside it during
        // the drag.
        Win32.SetCapture(_hwnd);
    }

    private void Drag(nint lParam)
    {
        if (_drag == OverlayHandle.None)
        {
            return;
        }
        // The screen cursor position is used rather than lParam, giving the total offset since
        // mouse down, and the result is clamped to the monitor under the cursor.
        Win32.GetCursorPos(out Win32.Point point);
        int dx = point.X - _dragStart.X;
        int dy = point.Y - _dragStart.Y;
        MonitorRect monitor = MonitorAt(point.X, point.Y);
        OverlayBox box;
        if (_drag == OverlayHandle.Move)
        {
            box = OverlayEdit.Move(new OverlayBox(_dragRect.X, _dragRect.Y, _dragRect.Width, _dragRect.Height), dx, dy);
        }
        else
        {
            Axes(_drag, out bool moveLeft, out bool moveTop, out bool affectX, out bool affectY);
            Nv12Frame? frame = _pipeline?.Latest();
            // The aspect comes from the current camera frame, or from the rectangle at drag start
            // when there is no usable frame.
            double aspect = frame is null || frame.Height == 0
                ? (double)_dragRect.Width / Math.Max(1, _dragRect.Height)
                : (double)frame.Width / frame.Height;
            box = OverlayEdit.Resize(
                new OverlayBox(_dragRect.X, _dragRect.Y, _dragRect.Width, _dragRect.Height),
                moveLeft, moveTop, affectX, affectY, dx, dy, _keepAspect, aspect, monitor.Width, monitor.Height);
        }
        Win32.SetWindowPos(_hwnd, -1, box.X, box.Y, box.Width, box.Height, 0x0004u | Win32.SwpNoActivate);
    }

    /// <summary>
    /// moveLeft and moveTop say whether the left or top edge follows the cursor; affectX and
    /// affectY say which dimensions change. For example, North gives only moveTop and affectY, and
    /// NorthEast gives moveTop, affectX and affectY.
    /// </summary>
    private static void Axes(OverlayHandle handle, out bool moveLeft, out bool moveTop, out bool affectX, out bool affectY)
    {
        moveLeft = handle is OverlayHandle.West or OverlayHandle.NorthWest or OverlayHandle.SouthWest;
        moveTop = handle is OverlayHandle.North or OverlayHandle.NorthWest or OverlayHandle.NorthEast;
        affectX = handle is OverlayHandle.West or OverlayHandle.East or OverlayHandle.NorthWest or OverlayHandle.NorthEast or OverlayHandle.SouthWest or OverlayHandle.SouthEast;
        affectY = handle is OverlayHandle.North or OverlayHandle.South or OverlayHandle.NorthWest or OverlayHandle.NorthEast or OverlayHandle.SouthWest or OverlayHandle.SouthEast;
    }

    /// <summary>
    /// Does nothing before Start or without a window. The entry is stored under the monitor that
    /// contains the window centre, and that monitor is recorded as the last one used, so
    /// ChooseMonitor picks it the next time a window is created.
    /// </summary>
    private void SavePlacement()
    {
        if (_settings is null || _hwnd == nint.Zero)
        {
            return;
        }
        Win32.GetWindowRect(_hwnd, out Win32.Rect rect);
        MonitorRect monitor = MonitorAt(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
        OverlayMemory memory = OverlayEdit.Remember(rect.Left, rect.Top, rect.Width, rect.Height,
            monitor.X, monitor.Y, monitor.Width, monitor.Height, _radiusDips);
        _settings.Placements[monitor.DeviceName] = new OverlayPlacement
        {
            X = memory.X, Y = memory.Y, Width = memory.Width, Height = memory.Height, CornerRadius = _radiusDips
        };
        _settings.MonitorDeviceName = monitor.DeviceName;
        _settings.Save();
    }

    /// <summary>
    /// Falls back to the first monitor in the list when the saved name matches none.
    /// </summary>
    private MonitorRect ChooseMonitor(AppSettings settings)
    {
        List<MonitorRect> all = Win32.Monitors();
        foreach (MonitorRect monitor in all)
        {
            if (monitor.DeviceName == settings.MonitorDeviceName)
            {
                return monitor;
            }
        }
        return all[0];
    }

    private static MonitorRect MonitorAt(int x, int y)
    {
        foreach (MonitorRect monitor in Win32.Monitors())
        {
            // The bounds are half-open, so a point on the right or bottom edge belongs to the next
            // monitor. A point outside every monitor falls back to the first one.
            if (x >= monitor.X && y >= monitor.Y && x < monitor.X + monitor.Width && y < monitor.Y + monitor.Height)
            {
                return monitor;
            }
        }
        return Win32.Monitors()[0];
    }

    private static PixelRect Outer(PixelRect video)
    {
        return new PixelRect(video.X, video.Y, video.Width, video.Height);
    }

    /// <summary>
    /// The word is cut out and cast to short, so 0xFFFF becomes -1.
    /// </summary>
    private static int SignedLow(nint value) => (short)((long)value & 0xffff);
    private static int SignedHigh(nint value) => (short)(((long)value >> 16) & 0xffff);

    /// <summary>
    /// The GPU renderer is created on this thread, and if that fails, drawing switches to GDI. Each
    /// pass reasserts the topmost position, reads the latest frame and chrome opacity, and draws
    /// only when something visible changed.
    /// </summary>
    private void RenderLoop()
    {
        try
        {
            _gpu ??= GpuOverlay.Create(_hwnd);
        }
        catch (Exception ex)
        {
            AppLog.Write($"GPU overlay failed, using a simple window: {ex.Message}");
            _gdi = true;
            ApplyWindowStyle();
        }
        // -1 ensures the first frame always differs from it and is drawn.
        long lastCapture = -1;
        while (_running)
        {
            ReassertTopmost();
            Nv12Frame? frame = _pipeline?.Latest();
            float chrome = CurrentChrome();
            bool dragging = _drag != OverlayHandle.None;
            if (frame is null || !_visible)
            {
                // With nothing to draw, the loop polls about every 16 ms.
                Thread.Sleep(16);
                continue;
            }
            // Redraw when the picture changes, or while the chrome fades, or during a drag.
            bool chromeSettled = Math.Abs(chrome - _drawnChrome) < 0.01f;
            // For example, with the same capture time, a chrome alpha within 0.01 of the drawn
            // value and no drag, nothing is drawn and the loop waits 8 ms.
            if (frame.CaptureNs == lastCapture && chromeSettled && !dragging)
            {
                Thread.Sleep(8);
                continue;
            }
            lastCapture = frame.CaptureNs;
            _drawnChrome = chrome;
            try
            {
                int radiusPx = OverlayEdit.RadiusPixels(_radiusDips, Dpi());
                if (_gdi)
                {
                    DrawGdi(frame, radiusPx, chrome);
                }
                else
                {
                    _gpu!.Draw(_hwnd, frame, radiusPx, chrome);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write($"Overlay present failed: {ex.Message}");
                // A failed GPU draw switches permanently to the GDI path and restyles the window
                // for it.
                if (!_gdi)
                {
                    _gdi = true;
                    ApplyWindowStyle();
                }
                Thread.Sleep(30);
            }
            if (chrome > 0 || dragging)
            {
                // The shorter wait while the chrome shows or a drag runs keeps the fade and the
                // window movement smooth.
                Thread.Sleep(1);
            }
        }
    }

    /// <summary>DPI of the screen the overlay is on; the corner radius is given in DIPs.</summary>
    private int Dpi()
    {
        if (_hwnd == nint.Zero)
        {
            // 96 is the baseline DPI at which one DIP is one pixel; it is used when there is no
            // window or the call returns 0.
            return 96;
        }
        uint dpi = Win32.GetDpiForWindow(_hwnd);
        return dpi == 0 ? 96 : (int)dpi;
    }

    /// <summary>
    /// Builds a BGRA buffer the size of the client area. For each pixel it samples the nearest
    /// source pixel from a centred crop, converts it to RGB and masks it with the rounded shape,
    /// the border ring and the corner handles. It then copies the buffer into a top-down DIB and
    /// passes it to UpdateLayeredWindow with per-pixel alpha.
    /// </summary>
    private void DrawGdi(Nv12Frame frame, int radius, float chrome)
    {
        Win32.GetClientRect(_hwnd, out Win32.Rect client);
        int width = Math.Max(1, client.Width);
        int height = Math.Max(1, client.Height);
        byte[] pixels = new byte[width * height * 4];
        // The look chosen in the window: a zoom of 2 shows the middle half of the picture in each
        // direction; the border width is in DIPs, as the radius is, and 0 draws no ring.
        double zoom = Math.Max(1, _settings?.Zoom ?? 1);
        bool mirror = _settings?.MirrorOverlay ?? false;
        int border = OverlayEdit.RadiusPixels(_settings?.BorderWidth ?? 0, Dpi());
        // For example, a 1920×1080 frame at zoom 2 gives a 960×540 crop starting at 480,270; for a
        // 480-pixel-wide window, sx is 480 + 2x.
        int cropWidth = Math.Max(1, (int)(frame.Width / zoom));
        int cropHeight = Math.Max(1, (int)(frame.Height / zoom));
        int cropX = (frame.Width - cropWidth) / 2;
        int cropY = (frame.Height - cropHeight) / 2;
        for (int y = 0; y < height; y++)
        {
            int sy = cropY + y * cropHeight / height;
            for (int x = 0; x < width; x++)
            {
                // Mirroring reverses the column index before it is scaled into the crop.
                int sx = cropX + (mirror ? width - 1 - x : x) * cropWidth / width;
                byte yv = frame.Data[sy * frame.Stride + Math.Min(sx, frame.Width - 1)];
                // The chroma plane starts after Stride×Height luma bytes. Each of its rows serves
                // two luma rows and each U,V pair two columns, so sx is rounded down to even.
                // Chroma past the end of the data falls back to 128, the neutral value.
                int uvOffset = frame.Stride * frame.Height + (sy / 2) * frame.Stride + (sx & ~1);
                byte u = uvOffset + 1 < frame.Data.Length ? frame.Data[uvOffset] : (byte)128;
                byte v = uvOffset + 1 < frame.Data.Length ? frame.Data[uvOffset + 1] : (byte)128;
                int offset = (y * width + x) * 4;
                // Sampling at pixel centres (+0.5) gives the edge a one-pixel antialiased falloff.
                double cover = Coverage(x + 0.5, y + 0.5, width, height, radius);
                // The ring is what the same rounded shape, drawn border pixels further in, leaves
                // uncovered.
                double ring = border > 0
                    ? 1 - Coverage(x + 0.5 - border, y + 0.5 - border, width - 2 * border, height - 2 * border, Math.Max(0, radius - border))
                    : 0;
                Yuv(yv, u, v, pixels, offset, cover, chrome, x, y, width, height, ring, _borderColor);
            }
        }
        var info = new Win32.BitmapInfo();
        info.Header.Size = (uint)Marshal.SizeOf<Win32.BitmapInfoHeader>();
        info.Header.Width = width;
        // A negative height makes the DIB top-down, matching the row order of pixels.
        info.Header.Height = -height;
        info.Header.Planes = 1;
        info.Header.BitCount = 32;
        nint screen = Win32.GetDC(nint.Zero);
        nint memory = Win32.CreateCompatibleDC(screen);
        nint bitmap = Win32.CreateDIBSection(screen, ref info, 0, out nint bits, nint.Zero, 0);
        try
        {
            Marshal.Copy(pixels, 0, bits, pixels.Length);
            nint old = Win32.SelectObject(memory, bitmap);
            var source = new Win32.Point();
            var size = new Win32.Size { Cx = width, Cy = height };
            var blend = new Win32.BlendFunction { SourceConstantAlpha = 255, AlphaFormat = Win32.AcSrcAlpha };
            // With source alpha, UpdateLayeredWindow expects premultiplied colours, which Yuv
            // writes.
            Win32.UpdateLayeredWindow(_hwnd, screen, nint.Zero, ref size, memory, ref source, 0, ref blend, Win32.UlwAlpha);
            Win32.SelectObject(memory, old);
        }
        finally
        {
            // The bitmap and both device contexts are released even if the copy throws.
            Win32.DeleteObject(bitmap);
            Win32.DeleteDC(memory);
            Win32.ReleaseDC(nint.Zero, screen);
        }
    }

    /// <summary>
    /// Converts one sample with BT.709 coefficients, treating luma as full range. It blends toward
    /// the ring colour by the ring fraction, paints handle dots while the chrome shows, then
    /// premultiplies. For example, cover 0.5 and r 200 store 100 in the red byte and 127 as alpha.
    /// </summary>
    private static void Yuv(byte yb, byte ub, byte vb, byte[] pixels, int offset, double cover, float chrome, int x, int y, int width, int height, double ring, Color4 ringColor)
    {
        double yy = yb / 255.0;
        double u = (ub / 255.0) - 0.5;
        double v = (vb / 255.0) - 0.5;
        double r = Math.Clamp((yy + 1.5748 * v) * 255, 0, 255);
        double g = Math.Clamp((yy - 0.1873 * u - 0.4681 * v) * 255, 0, 255);
        double b = Math.Clamp((yy + 1.8556 * u) * 255, 0, 255);
        // The border ring covers the picture, softened at its inner edge.
        r += (ringColor.R * 255 - r) * ring;
        g += (ringColor.G * 255 - g) * ring;
        b += (ringColor.B * 255 - b) * ring;
        if (chrome > 0.02 && CornerHandle(x, y, width, height))
        {
            // These values are the GPU path's handle colour (0.239, 0.863, 0.592) times 255.
            // Raising cover to chrome makes the dots fade with the chrome even where the corner
            // mask hides the video.
            r = 61; g = 220; b = 151; cover = Math.Max(cover, chrome);
        }
        double alpha = Math.Clamp(cover, 0, 1);
        pixels[offset] = (byte)(b * alpha);
        pixels[offset + 1] = (byte)(g * alpha);
        pixels[offset + 2] = (byte)(r * alpha);
        pixels[offset + 3] = (byte)(alpha * 255);
    }

    /// <summary>
    /// Returns the coverage from the signed distance to a rounded rectangle. For 100×60 with radius
    /// 10, the centre gives -29.5 and coverage 1, the corner pixel (0.5,0.5) gives about 3.4 and
    /// coverage 0, and the top-edge pixel (50.5,0.5) gives -0.5 and coverage 1.
    /// </summary>
    private static double Coverage(double x, double y, int width, int height, int radius)
    {
        double half = width / 2.0;
        double halfy = height / 2.0;
        // A radius above half the shorter side is capped there, which gives a pill shape.
        double r = Math.Min(radius, Math.Min(half, halfy));
        double qx = Math.Abs(x - half) - (half - r);
        double qy = Math.Abs(y - halfy) - (halfy - r);
        double distance = Math.Sqrt(Math.Pow(Math.Max(qx, 0), 2) + Math.Pow(Math.Max(qy, 0), 2)) + Math.Min(Math.Max(qx, qy), 0) - r;
        return Math.Clamp(0.5 - distance, 0, 1);
    }

    /// <summary>
    /// Marks dots of radius 8 pixels centred 8 pixels in from each corner; these sizes are not
    /// scaled by DPI.
    /// </summary>
    private static bool CornerHandle(int x, int y, int width, int height)
    {
        const int grip = 8;
        bool Near(int px, int py) => (x - px) * (x - px) + (y - py) * (y - py) <= grip * grip;
        return Near(grip, grip) || Near(width - grip, grip) || Near(grip, height - grip) || Near(width - grip, height - grip);
    }

    /// <summary>
    /// A Direct3D 11 renderer for the overlay. Create builds the fixed device objects once, while
    /// the swap chain, render target and textures are made lazily and remade when their size
    /// changes. Draw uploads the Y and UV planes as two textures and draws a full-window quad with
    /// the embedded shaders, using per-frame values in a constant buffer.
    /// </summary>
    private sealed class GpuOverlay : IDisposable
    {
        private readonly ID3D11Device _device;
        private readonly ID3D11DeviceContext _context;
        private readonly ID3D11VertexShader _vs;
        private readonly ID3D11PixelShader _ps;
        private readonly ID3D11InputLayout _layout;
        private readonly ID3D11Buffer _vertices;
        private readonly ID3D11Buffer _constants;
        private readonly ID3D11SamplerState _sampler;
        private readonly ID3D11BlendState _blend;
        private readonly ID3D11RasterizerState _raster;
        private IDXGISwapChain1? _swap;
        private ID3D11RenderTargetView? _rtv;
        private ID3D11Texture2D? _y;
        private ID3D11Texture2D? _uv;
        private ID3D11ShaderResourceView? _yView;
        private ID3D11ShaderResourceView? _uvView;
        private int _texW;
        private int _texH;
        private int _backW;
        private int _backH;

        private GpuOverlay(ID3D11Device device, ID3D11DeviceContext context, ID3D11VertexShader vs, ID3D11PixelShader ps, ID3D11InputLayout layout, ID3D11Buffer vertices, ID3D11Buffer constants, ID3D11SamplerState sampler, ID3D11BlendState blend, ID3D11RasterizerState raster)
        {
            _device = device;
            _context = context;
            _vs = vs;
            _ps = ps;
            _layout = layout;
            _vertices = vertices;
            _constants = constants;
            _sampler = sampler;
            _blend = blend;
            _raster = raster;
        }

        public static GpuOverlay Create(nint hwnd)
        {
            // The shaders are read first, so a missing one leaves no device behind.
            byte[] vsBytes = ShaderBytes("NorsaTec.Assets.OverlayVs.cso");
            byte[] psBytes = ShaderBytes("NorsaTec.Assets.OverlayPs.cso");
            // The device asks for BGRA support and feature level 11_0; a failure throws through
            // CheckError before any other object exists.
            D3D11.D3D11CreateDevice(nint.Zero, DriverType.Hardware, DeviceCreationFlags.BgraSupport, new[] { FeatureLevel.Level_11_0 }, out ID3D11Device device, out _, out ID3D11DeviceContext context).CheckError();
            ID3D11VertexShader vs = device.CreateVertexShader(vsBytes);
            ID3D11PixelShader ps = device.CreatePixelShader(psBytes);
            ID3D11InputLayout layout = device.CreateInputLayout(new[]
            {
                new InputElementDescription("POSITION", 0, Format.R32G32_Float, 0, 0),
                new InputElementDescription("TEXCOORD", 0, Format.R32G32_Float, 8, 0)
            }, vsBytes);
            // Each vertex is a clip-space x,y followed by a texture u,v. As a triangle strip, the
            // four vertices cover the whole target with the texture origin at the top left. The
            // 16-byte stride matches TEXCOORD's 8-byte offset.
            float[] quad =
            {
                -1, 1, 0, 0,
                -1, -1, 0, 1,
                1, 1, 1, 0,
                1, -1, 1, 1
            };
            ID3D11Buffer vertices = device.CreateBuffer(quad, new BufferDescription((uint)(quad.Length * 4), BindFlags.VertexBuffer, ResourceUsage.Immutable));
            // 256 bytes; Draw fills the first 32 floats (128 bytes) each frame with WriteDiscard.
            var constants = new BufferDescription(256, BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write);
            ID3D11Buffer cbuffer = device.CreateBuffer(constants);
            var sampler = device.CreateSamplerState(new SamplerDescription(Filter.MinMagMipLinear, TextureAddressMode.Clamp, TextureAddressMode.Clamp, TextureAddressMode.Clamp, 0, 1, ComparisonFunction.Never, float.MinValue, float.MaxValue));
            var blend = BlendDescription.NonPremultiplied;
            // A source factor of One on top of the NonPremultiplied preset makes the blend expect
            // premultiplied colour, matching the swap chain's premultiplied alpha mode.
            blend.RenderTarget[0].SourceBlend = Blend.One;
            blend.RenderTarget[0].SourceBlendAlpha = Blend.One;
            ID3D11BlendState blendState = device.CreateBlendState(blend);
            ID3D11RasterizerState raster = device.CreateRasterizerState(new RasterizerDescription(CullMode.None, FillMode.Solid));
            var overlay = new GpuOverlay(device, context, vs, ps, layout, vertices, cbuffer, sampler, blendState, raster);
            try
            {
                overlay.EnsureSwap(hwnd);
            }
            catch
            {
                // Nothing keeps a failed overlay, so its device and resources are released here.
                overlay.Dispose();
                throw;
            }
            return overlay;
        }

        public void Draw(nint hwnd, Nv12Frame frame, int radiusPx, float chrome)
        {
            // The order matters: the swap chain and textures must exist before Upload writes to
            // them, and the render target must match the client size before it is bound.
            EnsureSwap(hwnd);
            EnsureTextures(frame);
            Upload(frame);
            Win32.GetClientRect(hwnd, out Win32.Rect client);
            if (client.Width != _backW || client.Height != _backH)
            {
                // The buffer follows the window's client area. ClearState unbinds the old target
                // first, since ResizeBuffers fails while a view of a buffer is still bound.
                _context.ClearState();
                _rtv?.Dispose();
                _swap!.ResizeBuffers(0, (uint)Math.Max(1, client.Width), (uint)Math.Max(1, client.Height), Format.Unknown, SwapChainFlags.None);
                using ID3D11Texture2D back = _swap.GetBuffer<ID3D11Texture2D>(0);
                _rtv = _device.CreateRenderTargetView(back);
                _backW = client.Width;
                _backH = client.Height;
            }
            // Slots not set below stay zero.
            float[] data = new float[32];
            // viewport x, y, w, h
            data[0] = 0;
            data[1] = 0;
            data[2] = Math.Max(1, client.Width);
            data[3] = Math.Max(1, client.Height);
            data[8] = 1;
            data[9] = radiusPx;
            data[10] = 2;
            // limited range, chrome
            data[12] = frame.LimitedRange ? 1f : 0f;
            data[13] = chrome;
            // handle colour
            data[16] = 0.239f;
            data[17] = 0.863f;
            data[18] = 0.592f;
            // buffer size in pixels
            data[20] = client.Width;
            data[21] = client.Height;
            MappedSubresource mapped = _context.Map(_constants, MapMode.WriteDiscard);
            Marshal.Copy(data, 0, mapped.DataPointer, data.Length);
            _context.Unmap(_constants, 0);
            _context.OMSetRenderTargets(_rtv!);
            _context.RSSetViewport(0, 0, client.Width, client.Height);
            _context.ClearRenderTargetView(_rtv!, new Color4(0, 0, 0, 0));
            _context.IASetInputLayout(_layout);
            _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
            _context.IASetVertexBuffer(0, _vertices, 16, 0);
            _context.VSSetShader(_vs);
            _context.PSSetShader(_ps);
            _context.PSSetConstantBuffer(0, _constants);
            _context.PSSetSampler(0, _sampler);
            _context.PSSetShaderResource(0, _yView);
            _context.PSSetShaderResource(1, _uvView);
            _context.OMSetBlendState(_blend);
            _context.RSSetState(_raster);
            _context.Draw(4, 0);
            // A sync interval of 0 presents without waiting for the vertical blank.
            _swap!.Present(0, PresentFlags.None);
        }

        public void Dispose()
        {
            // Views go before the resources they refer to, and the context and device last.
            _rtv?.Dispose();
            _swap?.Dispose();
            _yView?.Dispose();
            _uvView?.Dispose();
            _y?.Dispose();
            _uv?.Dispose();
            _raster.Dispose();
            _blend.Dispose();
            _sampler.Dispose();
            _constants.Dispose();
            _vertices.Dispose();
            _layout.Dispose();
            _ps.Dispose();
            _vs.Dispose();
            _context.Dispose();
            _device.Dispose();
        }

        /// <summary>
        /// Creates the swap chain only on the first call, sized to the client area but at least
        /// 1×1, as a flip-discard chain with premultiplied alpha, and makes the first render target
        /// view.
        /// </summary>
        private void EnsureSwap(nint hwnd)
        {
            if (_swap is not null)
            {
                return;
            }
            Win32.GetClientRect(hwnd, out Win32.Rect client);
            _backW = Math.Max(1, client.Width);
            _backH = Math.Max(1, client.Height);
            using IDXGIFactory2 factory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
            var desc = new SwapChainDescription1
            {
                Width = (uint)_backW,
                Height = (uint)_backH,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                BufferUsage = Usage.RenderTargetOutput,
                BufferCount = 2,
                Scaling = Scaling.Stretch,
                SwapEffect = SwapEffect.FlipDiscard,
                AlphaMode = AlphaMode.Premultiplied
            };
            _swap = factory.CreateSwapChainForHwnd(_device, hwnd, desc);
            using ID3D11Texture2D back = _swap.GetBuffer<ID3D11Texture2D>(0);
            _rtv = _device.CreateRenderTargetView(back);
        }

        /// <summary>
        /// Both textures are remade together when the frame size changes. The UV texture has half
        /// the width and height, with two channels per texel.
        /// </summary>
        private void EnsureTextures(Nv12Frame frame)
        {
            if (_y is not null && _texW == frame.Width && _texH == frame.Height)
            {
                return;
            }
            _yView?.Dispose();
            _uvView?.Dispose();
            _y?.Dispose();
            _uv?.Dispose();
            _texW = frame.Width;
            _texH = frame.Height;
            _y = _device.CreateTexture2D(new Texture2DDescription { Width = (uint)frame.Width, Height = (uint)frame.Height, MipLevels = 1, ArraySize = 1, Format = Format.R8_UNorm, SampleDescription = new SampleDescription(1, 0), BindFlags = BindFlags.ShaderResource, Usage = ResourceUsage.Default });
            _uv = _device.CreateTexture2D(new Texture2DDescription { Width = (uint)Math.Max(1, frame.Width / 2), Height = (uint)Math.Max(1, frame.Height / 2), MipLevels = 1, ArraySize = 1, Format = Format.R8G8_UNorm, SampleDescription = new SampleDescription(1, 0), BindFlags = BindFlags.ShaderResource, Usage = ResourceUsage.Default });
            _yView = _device.CreateShaderResourceView(_y);
            _uvView = _device.CreateShaderResourceView(_uv);
        }

        /// <summary>
        /// Strips the row padding by copying Width bytes from each Stride-long row. A UV row is
        /// also Width bytes, that is Width/2 pairs, so both uploads use Width as the row pitch. For
        /// example, 1280×720 with stride 1536 gives a 921600-byte Y plane and a 460800-byte UV
        /// plane read from offset 1105920.
        /// </summary>
        private void Upload(Nv12Frame frame)
        {
            byte[] yPlane = new byte[frame.Width * frame.Height];
            for (int row = 0; row < frame.Height; row++)
            {
                Buffer.BlockCopy(frame.Data, row * frame.Stride, yPlane, row * frame.Width, frame.Width);
            }
            int chromaRows = frame.Height / 2;
            int srcStride = frame.Stride;
            int srcBase = frame.Stride * frame.Height;
            var uvPlane = new byte[frame.Width * chromaRows];
            for (int row = 0; row < chromaRows; row++)
            {
                Buffer.BlockCopy(frame.Data, srcBase + row * srcStride, uvPlane, row * frame.Width, frame.Width);
            }
            _context.UpdateSubresource<byte>(yPlane, _y!, 0, (uint)frame.Width);
            _context.UpdateSubresource<byte>(uvPlane, _uv!, 0, (uint)frame.Width);
        }

        private static byte[] ShaderBytes(string name)
        {
            using Stream stream = typeof(GpuOverlay).Assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException("Missing embedded shader " + name);
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }

        /// <summary>"#RRGGBB" as a colour; an unreadable value keeps the default border colour, #F4F6FB.</summary>
        public static Color4 ParseColor(string text)
        {
            try
            {
                // For example, "#FF8000" parses to R 1, G 128/255 and B 0. A wrong length or any
                // parse exception falls through to the default.
                string hex = text.Trim().TrimStart('#');
                if (hex.Length == 6)
                {
                    int value = Convert.ToInt32(hex, 16);
                    return new Color4(((value >> 16) & 0xff) / 255f, ((value >> 8) & 0xff) / 255f, (value & 0xff) / 255f, 1f);
                }
            }
            catch
            {
            }
            return new Color4(0xF4 / 255f, 0xF6 / 255f, 0xFB / 255f, 1f);
        }
    }

    /// <summary>
    /// Runs on every loop pass but calls SetWindowPos only when the foreground window changes, and
    /// on every pass while no window has the foreground.
    /// </summary>
    private void ReassertTopmost()
    {
        if (_hwnd == nint.Zero)
        {
            return;
        }
        // Put the overlay back on top whenever another window takes the foreground.
        nint foreground = Win32.GetForegroundWindow();
        if (foreground == _lastForeground && foreground != nint.Zero)
        {
            return;
        }
        _lastForeground = foreground;
        Win32.SetWindowPos(_hwnd, -1, 0, 0, 0, 0, Win32.SwpNoMove | Win32.SwpNoSize | Win32.SwpNoActivate);
    }

    /// <summary>
    /// The GPU path adds the 0x00200000 bit to OverlayChrome.ExStyle and the GDI path leaves it
    /// off. CreateWindow creates the window with the GPU style, so a fallback must call this to
    /// drop the bit.
    /// </summary>
    private void ApplyWindowStyle()
    {
        if (_hwnd == nint.Zero)
        {
            return;
        }
        int style = OverlayChrome.ExStyle;
        if (!_gdi)
        {
            style |= 0x00200000;
        }
        Win32.SetWindowLong(_hwnd, Win32.GwlExStyle, style);
        Win32.SetWindowPos(_hwnd, -1, 0, 0, 0, 0, Win32.SwpNoMove | Win32.SwpNoSize | Win32.SwpNoActivate | 0x0040u);
    }

}
