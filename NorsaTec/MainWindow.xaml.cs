/*
 * Hosts the main window: it builds the settings, engine and view model, relays engine events onto
 * the UI thread, and runs a camera preview only while the window is on screen and the engine is
 * not streaming. A 33 ms timer takes the engine's latest NV12 frame, scales it to 640 pixels wide
 * and converts it to BGRA in a reused WriteableBitmap. Closing hides the window to a tray icon;
 * only the tray's Exit disposes the engine and saves settings. Global hotkeys are registered on
 * the window handle once it is loaded and handled in a WndProc hook that calls overlay actions on
 * the engine.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace NorsaTec;

public partial class MainWindow : Window
{
    private readonly AppSettings _settings;
    private readonly StudioEngine _engine;
    private readonly EventWaitHandle _showEvent;
    private readonly DispatcherTimer _previewTimer;
    private readonly DispatcherTimer _showTimer;
    /// <summary>
    /// Debounce timer: each SchedulePreview restarts it, so several selection changes in quick
    /// succession lead to a single SyncPreviewCamera.
    /// </summary>
    private readonly DispatcherTimer _previewRestart;
    private readonly MainViewModel _model;
    private NotifyIcon? _tray;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// The frame object last converted, compared by reference so an unchanged frame is not
    /// converted again on every tick.
    /// </summary>
    private Nv12Frame? _lastDrawn;
    private HwndSource? _source;
    /// <summary>
    /// Hotkey id for Escape while the overlay is being moved; it must differ from the ids 1 to 6
    /// used in RegisterHotkeys.
    /// </summary>
    private int _escapeHotkey = 50;
    /// <summary>
    /// Set only by the tray's Exit item; while false, OnClosing cancels the close and hides the
    /// window instead.
    /// </summary>
    private bool _allowClose;

    public MainWindow(bool startMinimized, EventWaitHandle showEvent)
    {
        InitializeComponent();
        AboutVersionRun.Text = AppInfo.AboutText + " · ";

        _settings = AppSettings.Load();
        _engine = new StudioEngine(_settings);
        _showEvent = showEvent;
        _model = new MainViewModel(_settings, _engine);
        DataContext = _model;

        // Marshal every engine event onto the UI dispatcher.
        _engine.StatusChanged += status => Dispatcher.Invoke(() =>
        {
            if (!string.IsNullOrEmpty(status)) _model.StatusText = status;
            _model.ErrorDetails = _engine.ErrorDetails;
        });
        // Invoke blocks the raising thread until the UI has handled the event; PairedChanged below
        // uses BeginInvoke and is only queued.
        _engine.StatsChanged += () => Dispatcher.Invoke(_model.RefreshStats);
        _engine.PairedChanged += () => Dispatcher.BeginInvoke(_model.RefreshPaired);
        _engine.MoveModeChanged += moving => Dispatcher.Invoke(() =>
        {
            _model.MoveMode = moving;
            UpdateEscapeHotkey();
        });

        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _previewTimer.Tick += (_, _) => DrawPreview();

        _previewRestart = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _previewRestart.Tick += (_, _) => { _previewRestart.Stop(); SyncPreviewCamera(); };

        _showTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // WaitOne(0) polls the shared event without blocking; the window is shown from the tray
        // only once it has been signaled.
        _showTimer.Tick += (_, _) => { if (_showEvent.WaitOne(0)) ShowFromTray(); };

        Loaded += OnLoaded;
        Closing += OnClosing;
        // The camera is only open while the window is actually on screen.
        IsVisibleChanged += (_, _) => SyncPreviewCamera();
        StateChanged += (_, _) => SyncPreviewCamera();
        // ScreenSource is written to settings at once; the four source selections also schedule a
        // preview restart, so the preview follows the current choice.
        _model.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(MainViewModel.ScreenSource))
                _model.WriteSettings();
            if (args.PropertyName is nameof(MainViewModel.SelectedCamera)
                or nameof(MainViewModel.SelectedMode) or nameof(MainViewModel.ScreenSource)
                or nameof(MainViewModel.SelectedTarget))
                SchedulePreview();
        };

        // This handler is added after OnLoaded, so the window hides only once the handle hook,
        // hotkeys and tray are in place, and the hide then stops the preview camera.
        if (startMinimized)
            Loaded += (_, _) => Hide();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var handle = new WindowInteropHelper(this).Handle;
        Win32.UseDarkTitleBar(handle);
        // The handle exists only once the window is loaded; _source must be set before
        // RegisterHotkeys, which does nothing while it is null.
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(WndProc);
        RegisterHotkeys();
        SetupTray();
        _previewTimer.Start();
        _showTimer.Start();
        _model.LoadDevices();
        // Runs the same path as the Start button, so settings are written before the engine
        // starts.
        if (_settings.StartWhenOpened) StartClicked(this, new RoutedEventArgs());
        if (!string.IsNullOrEmpty(AppLog.UnexpectedCloseDetails))
        {
            _model.ErrorDetails = AppLog.UnexpectedCloseDetails;
            _model.StatusText = "CydaZa Cam closed unexpectedly last time.";
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Only the tray's Exit gets here; the engine is disposed before settings are written and
        // saved.
        if (_allowClose)
        {
            _engine.Dispose();
            _tray?.Dispose();
            // What was chosen since the last Start is kept, "Start with Windows" included.
            _model.WriteSettings();
            _settings.Save();
            return;
        }
        // Any other close, including the title-bar button, is cancelled and the app keeps running
        // in the tray.
        e.Cancel = true;
        Hide();
        SyncPreviewCamera();    // the camera closes with the window
    }

    private void OpenSourceLicensesClicked(object sender, RoutedEventArgs e)
        => LicensesWindow.ShowNotices(this);

    private void StartClicked(object sender, RoutedEventArgs e)
    {
        // The button toggles: while running it stops, and even a failed stop resets the button to
        // Start and resyncs the preview.
        if (_engine.Running)
        {
            try { _engine.Stop(); }
            catch (Exception ex)
            {
                AppLog.Write("Stop failed: " + ex);
                _model.ErrorDetails = ex.ToString();
                _model.StatusText = "CydaZa Cam could not stop cleanly.";
            }
            StartButton.Content = "Start";
            _model.RefreshStats();
            SyncPreviewCamera();
            return;
        }

        // Selections are written to settings before Start, so the engine runs with what is shown
        // in the window.
        _model.WriteSettings();
        try
        {
            _engine.Start();
            StartButton.Content = "Stop";
            _model.StatusText = _settings.Mode == OutputMode.Overlay && !_engine.ScreenMode ? "Overlay is on" : "Waiting for an iPad";
        }
        catch (Exception ex)
        {
            // The server started before the capture failed; stopping frees its port for the next Start.
            _engine.Stop();
            AppLog.Write(ex.ToString());
            _model.ErrorDetails = ex.ToString();
            // Failures whose text contains an HRESULT get the capture plan's friendly message;
            // other failures show the exception message.
            _model.StatusText = ex.ToString().Contains("HRESULT", StringComparison.OrdinalIgnoreCase)
                ? VideoCapturePlan.FriendlyFailure
                : ex.Message;
        }
    }

    /// <summary>
    /// Example: choosing a camera and then a mode 50 ms apart gives one preview restart 200 ms
    /// after the mode change.
    /// </summary>
    private void SchedulePreview()
    {
        _previewRestart.Stop();
        _previewRestart.Start();
    }

    private bool IsWindowShown() => IsVisible && WindowState != WindowState.Minimized;

    private void SyncPreviewCamera()
    {
        // While streaming, the preview is left alone; it is synced again after Stop.
        if (_engine.Running) return;            // the encoder thread owns the camera
        // In screen mode a target is needed; in camera mode both a camera and a mode are needed.
        bool noSource = _model.ScreenSource
            ? _model.SelectedTarget is null
            : _model.SelectedCamera is null || _model.SelectedMode is null;
        // A hidden or minimized window, or an incomplete source, closes the camera and clears the
        // cached bitmap and frame.
        if (!IsWindowShown() || noSource)
        {
            _engine.StopPreview();
            PreviewImage.Source = null;
            _bitmap = null;
            _lastDrawn = null;
            _model.RefreshStats();
            return;
        }
        _model.WriteSettings();
        _engine.StartPreview();
        _model.RefreshStats();
    }

    private const int PreviewWidth = 640;

    private void DrawPreview()
    {
        if (!IsVisible) return;
        var frame = _engine.LatestFrame();
        if (frame is null)
        {
            // With no frame the last image is kept while streaming or previewing; it is cleared
            // only when neither is active.
            if (!_engine.Running && !_engine.Previewing)
            {
                PreviewImage.Source = null;
                _bitmap = null;
                _lastDrawn = null;
            }
            return;
        }
        if (ReferenceEquals(frame, _lastDrawn) && _bitmap is not null) return;

        int width = PreviewWidth;
        // Height keeps the frame's aspect ratio: a 1920x1080 frame gives 640*1080/1920 = 360; the
        // Max calls keep both sides at least 1.
        int height = Math.Max(1, width * frame.Height / Math.Max(1, frame.Width));
        if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
            _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            PreviewImage.Source = _bitmap;
        }

        // Each pixel is picked by nearest-neighbor: for a 1080-row frame drawn 360 rows high,
        // preview row 1 reads source row 1*1080/360 = 3.
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            int srcY = y * frame.Height / height;
            for (int x = 0; x < width; x++)
            {
                int srcX = x * frame.Width / width;
                byte yy = frame.Data[srcY * frame.Stride + srcX];
                // NV12 layout: the Y plane takes Stride*Height bytes, then an interleaved UV plane
                // with one row per two source rows; srcX & ~1 rounds to the even byte of the U,V
                // pair, so srcX 7 reads the pair at 6.
                int uvIndex = (frame.Stride * frame.Height) + (srcY / 2) * frame.Stride + (srcX & ~1);
                // A UV index past the end of the buffer falls back to 128, neutral chroma, which
                // draws the pixel gray.
                byte u = uvIndex + 1 < frame.Data.Length ? frame.Data[uvIndex] : (byte)128;
                byte v = uvIndex + 1 < frame.Data.Length ? frame.Data[uvIndex + 1] : (byte)128;
                YuvToBgra(yy, u, v, frame.LimitedRange, pixels, (y * width + x) * 4);
            }
        }
        // All rows are written at once from one buffer with a stride of width*4 bytes.
        _bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
        _lastDrawn = frame;
    }

    private static void YuvToBgra(byte yb, byte ub, byte vb, bool limited, byte[] pixels, int offset)
    {
        // Each component is first scaled to 0..1.
        double yv = yb / 255.0, uv = ub / 255.0, vv = vb / 255.0;
        if (limited)
        {
            // Limited range expands luma 16..235 and chroma 16..240 to 0..1: Y 16 becomes 0, Y 235
            // becomes 1, and chroma 128 becomes exactly 0.5.
            yv = Math.Clamp((yv - (16 / 255.0)) * (255.0 / 219.0), 0, 1);
            uv = Math.Clamp((uv - (16 / 255.0)) * (255.0 / 224.0), 0, 1);
            vv = Math.Clamp((vv - (16 / 255.0)) * (255.0 / 224.0), 0, 1);
        }
        // Chroma is centered on zero before the fixed color coefficients are applied; each result
        // is clamped to 0..255.
        uv -= 0.5; vv -= 0.5;
        int r = (int)Math.Clamp((yv + 1.5748 * vv) * 255, 0, 255);
        int g = (int)Math.Clamp((yv - 0.1873 * uv - 0.4681 * vv) * 255, 0, 255);
        int bl = (int)Math.Clamp((yv + 1.8556 * uv) * 255, 0, 255);
        // Bytes are stored blue, green, red, alpha to match the bitmap's Bgra32 format, with alpha
        // always opaque.
        pixels[offset + 0] = (byte)bl;
        pixels[offset + 1] = (byte)g;
        pixels[offset + 2] = (byte)r;
        pixels[offset + 3] = 255;
    }

    private void SetupTray()
    {
        // The tray uses the executable's own icon when one can be extracted, else the generic
        // application icon.
        var icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "");
        _tray = new NotifyIcon
        {
            Icon = icon ?? SystemIcons.Application,
            Text = "CydaZa Cam",
            Visible = true
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open CydaZa Cam", null, (_, _) => ShowFromTray());
        menu.Items.Add("Start / Stop", null, (_, _) => Dispatcher.Invoke(() => StartClicked(this, new RoutedEventArgs())));
        menu.Items.Add("Move overlay", null, (_, _) => Dispatcher.Invoke(() => _model.MoveCommand.Execute(null)));
        menu.Items.Add("Show overlay", null, (_, _) => _engine.ShowOverlay());
        menu.Items.Add("Hide overlay", null, (_, _) => _engine.HideOverlay());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open source licenses", null, (_, _) => Dispatcher.Invoke(() => LicensesWindow.ShowNotices(IsVisible ? this : null)));
        // Setting _allowClose before Close lets OnClosing dispose the engine and save settings
        // instead of hiding.
        menu.Items.Add("Exit", null, (_, _) => { _allowClose = true; Close(); });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => Dispatcher.Invoke(ShowFromTray);
    }

    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        SyncPreviewCamera();
    }

    /// <summary>
    /// Only the text is computed here; the UI is updated through BeginInvoke, so the call returns
    /// without waiting for the UI thread.
    /// </summary>
    public void ReportCrash(Exception exception)
    {
        // The encoder-stopped message is shown as it is; any other exception gets a general
        // message, with full details kept in ErrorDetails.
        string status = exception.Message == LiveLink.EncoderStopped
            ? exception.Message
            : "CydaZa Cam hit a problem and stopped.";
        Dispatcher.BeginInvoke(() =>
        {
            _model.ErrorDetails = exception.ToString();
            _model.StatusText = status;
            // The button names what a click does now, so a crash that stopped the engine shows Start.
            StartButton.Content = _engine.Running ? "Stop" : "Start";
        });
    }

    private void RegisterHotkeys()
    {
        if (_source is null) return;
        var hwnd = _source.Handle;
        // Ids: 1 show, 2 hide, 3 toggle, 4 move, 5 and 6 numpad resize; WndProc dispatches on
        // these same numbers.
        Register(_settings.Hotkeys.Show, 1, hwnd, _settings.Hotkeys.Show.VirtualKey);
        Register(_settings.Hotkeys.Hide, 2, hwnd, _settings.Hotkeys.Hide.VirtualKey);
        Register(_settings.Hotkeys.Toggle, 3, hwnd, _settings.Hotkeys.Toggle.VirtualKey);
        if (_settings.Hotkeys.UseNumpadForShowHide)
        {
            // The numpad keys are registered with no modifier, so while held by this app they act
            // globally.
            if (!TryRegister(hwnd, 5, Win32.MOD_NOREPEAT, Win32.VK_ADD))
                AppLog.Write("Numpad + (resize the overlay larger) is already in use.");
            if (!TryRegister(hwnd, 6, Win32.MOD_NOREPEAT, Win32.VK_SUBTRACT))
                AppLog.Write("Numpad − (resize the overlay smaller) is already in use.");
        }
        _model.MoveCombo = RegisterMove(hwnd);
    }

    // The configured combo first; if another app already owns it, fall back so the show can't
    // easily end up with no hotkey at all. The combo actually in use is what gets displayed.
    private string RegisterMove(nint hwnd)
    {
        var binding = _settings.Hotkeys.Move;
        string desc = Describe(binding, binding.VirtualKey);
        // Every attempt uses id 4, so whichever combo succeeds reaches the move branch in WndProc.
        if (TryRegister(hwnd, 4, Mods(binding), (uint)binding.VirtualKey)) return desc;
        AppLog.Write("Move overlay (" + desc + ") is already in use.");
        var fallbacks = new[]
        {
            (Win32.MOD_CONTROL | Win32.MOD_ALT | Win32.MOD_SHIFT | Win32.MOD_NOREPEAT, (uint)Win32.VK_M, "Ctrl+Alt+Shift+M"),
            (Win32.MOD_CONTROL | Win32.MOD_SHIFT | Win32.MOD_NOREPEAT, (uint)Win32.VK_M, "Ctrl+Shift+M"),
            (Win32.MOD_CONTROL | Win32.MOD_ALT | Win32.MOD_NOREPEAT, (uint)Win32.VK_O, "Ctrl+Alt+O"),
        };
        foreach (var (mods, key, combo) in fallbacks)
        {
            if (TryRegister(hwnd, 4, mods, key))
            {
                AppLog.Write($"Move overlay is using {combo} because {desc} is already in use.");
                return combo;
            }
        }
        AppLog.Write("Move overlay has no hotkey. Ctrl+Alt+M and the fallbacks are already in use.");
        return "no hotkey";
    }

    /// <summary>
    /// A taken combo is logged rather than thrown, so one conflict does not stop the other hotkeys
    /// from registering.
    /// </summary>
    private void Register(HotkeyBinding binding, int id, nint hwnd, int key)
    {
        string what = id switch { 1 => "Show overlay", 2 => "Hide overlay", 3 => "Toggle overlay", _ => "Hotkey " + id };
        if (!TryRegister(hwnd, id, Mods(binding), (uint)key))
            AppLog.Write(what + " (" + Describe(binding, key) + ") is already in use.");
    }

    private static bool TryRegister(nint hwnd, int id, uint mods, uint key)
        => Win32.RegisterHotKey(hwnd, id, mods, key);

    private static uint Mods(HotkeyBinding binding)
    {
        // MOD_NOREPEAT is always set, so holding a combo sends one WM_HOTKEY instead of a stream
        // of repeats.
        uint value = Win32.MOD_NOREPEAT;
        if (binding.Ctrl) value |= Win32.MOD_CONTROL;
        if (binding.Alt) value |= Win32.MOD_ALT;
        if (binding.Shift) value |= Win32.MOD_SHIFT;
        if (binding.Win) value |= Win32.MOD_WIN;
        return value;
    }

    /// <summary>
    /// Modifiers come in a fixed order before the key name, e.g. Ctrl and Alt with VK_M give
    /// "Ctrl+Alt+M".
    /// </summary>
    private static string Describe(HotkeyBinding binding, int key)
    {
        var parts = new List<string>();
        if (binding.Ctrl) parts.Add("Ctrl");
        if (binding.Alt) parts.Add("Alt");
        if (binding.Shift) parts.Add("Shift");
        if (binding.Win) parts.Add("Win");
        parts.Add(KeyName(key));
        return string.Join("+", parts);
    }

    /// <summary>
    /// Keys without a name show their code in hex, e.g. 112 becomes "key 70".
    /// </summary>
    private static string KeyName(int key) => key switch
    {
        Win32.VK_ADD => "Num+",
        Win32.VK_SUBTRACT => "Num−",
        Win32.VK_NUMPAD0 => "Num0",
        Win32.VK_M => "M",
        Win32.VK_O => "O",
        187 => "=",
        189 => "-",
        48 => "0",
        _ => "key " + key.ToString("X")
    };

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == Win32.WM_HOTKEY)
        {
            int id = wParam.ToInt32();
            if (id == 1) _engine.ShowOverlay();
            else if (id == 2) _engine.HideOverlay();
            else if (id == 5) _engine.ResizeOverlay(1.12);
            else if (id == 6) _engine.ResizeOverlay(0.89);
            else if (id == 3)
            {
                // Toggle only shows the overlay; hiding it is the Hide hotkey's job, and
                // streaming is switched on or off by Start/Stop, not by a keystroke.
                if (_engine.Running && _settings.Source != CaptureSource.Screen) _engine.ShowOverlay();
            }
            else if (id == 4 || id == _escapeHotkey)
            {
                // Escape only ends the move; the move hotkey flips it on or off.
                if (id == _escapeHotkey) _engine.EndMove(); else _engine.ToggleMove();
            }
            // After the move hotkey the Escape registration is brought in line with the new move
            // mode.
            if (id == 4) UpdateEscapeHotkey();
            // Only WM_HOTKEY is marked handled; every other message passes on to WPF.
            handled = true;
        }
        return 0;
    }

    private void UpdateEscapeHotkey()
    {
        if (_source is null) return;
        // The Escape id is always released first, so Escape is held globally only while move mode
        // is on.
        Win32.UnregisterHotKey(_source.Handle, _escapeHotkey);
        if (_model.MoveMode)
            Win32.RegisterHotKey(_source.Handle, _escapeHotkey, 0, Win32.VkEscape);
    }
}
