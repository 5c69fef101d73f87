/*
 * Backs the main window. It holds each value the UI binds to, loads them from AppSettings in the
 * constructor, writes them back in WriteSettings, and mirrors StudioEngine state through
 * RefreshStats. Two flag pairs act like radio buttons: webcam or screen source, and Wi-Fi or
 * overlay output. SetSource and SetMode clear the partner flag under a reentrancy guard, and
 * choosing the screen source forces Wi-Fi output. LoadDevices fills the camera list, and setting
 * SelectedCamera then refills the modes through LoadModes. Commands wrap engine calls for the PIN,
 * pairing, the firewall prompt and moving the overlay.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace NorsaTec;

internal sealed class MainViewModel : Observable
{
    /// <summary>
    /// Names the output flag that SetMode is turning on, so it knows which other flag to clear.
    /// </summary>
    private enum OutputSlot
    {
        Wifi,
        Overlay
    }

    private readonly AppSettings _settings;
    private readonly StudioEngine _engine;

    /// <summary>
    /// Paired with _webcamSource. Turning either one on clears the other, but turning one off does
    /// not turn the other on.
    /// </summary>
    private bool _screenSource;
    public ObservableCollection<ScreenTarget> ScreenTargetList { get; } = [];
    private ScreenTarget? _target;
    /// <summary>
    /// Guard that is true while SetSource clears the partner flag, so the nested setter call does
    /// not act again.
    /// </summary>
    private bool _settingSource;
    private bool _webcamSource = true;
    private string _screenSize = "1080p";
    private string _screenRate = "60 fps";
    private string _screenCodec = "H.264";
    /// <summary>
    /// Megabits per second. The constructor clamps the stored value to 5–50, and the setter rounds
    /// it to whole numbers.
    /// </summary>
    private double _screenBitrate = 25;
    private bool _screenAudio = true;
    private string _gameAudio = "";

    public ObservableCollection<CameraChoice> Cameras { get; } = [];
    public ObservableCollection<VideoModeChoice> Modes { get; } = [];
    public ObservableCollection<AudioChoice> Microphones { get; } = [];

    private CameraChoice? _camera;
    private VideoModeChoice? _mode;
    private AudioChoice? _mic;
    private string _codec = "H.264";
    /// <summary>
    /// Megabits per second. WriteSettings multiplies it by 1,000,000 to store bits per second.
    /// </summary>
    private double _bitrate = 8;
    /// <summary>
    /// This index and the one below are bound selections that WriteSettings does not save.
    /// </summary>
    private int _gop;
    private int _rate;
    private bool _audio;
    private bool _wifi = true;
    private bool _overlay;
    /// <summary>
    /// The constructor replaces this value with the engine's PIN.
    /// </summary>
    private string _pin = "0000";
    private string _pinEntry = "";
    private string _status = "";
    private string _client = "";
    private string _stats = "";
    private string _encoder = "";
    private string _firewall = "";
    private double _opacity = 1;
    private double _radius = 18;
    private double _zoom = 1;
    private double _border = 2;
    private string _borderColor = "#F4F6FB";
    private bool _mirrorOverlay = true;
    private bool _mirrorStream;
    private bool _shadow = true;
    private bool _startWindows;
    private bool _startOpen;
    private bool _numpad;
    /// <summary>
    /// MoveHint compares against this literal to pick its text.
    /// </summary>
    private string _moveCombo = "Ctrl+Alt+M";
    public ObservableCollection<PairedRow> PairedDevices { get; } = [];
    private string? _errorDetails;
    /// <summary>
    /// Reentrancy guard for SetMode, working like _settingSource.
    /// </summary>
    private bool _settingMode;

    /// <summary>
    /// Commands are built first, then most properties are assigned through their setters so
    /// dependent properties are raised. The source flags and screen fields are written straight to
    /// their backing fields, which skips SetSource and its target loading. Wi-Fi output is forced
    /// at the end when the screen source is active.
    /// </summary>
    public MainViewModel(AppSettings settings, StudioEngine engine)
    {
        _settings = settings;
        _engine = engine;
        CopyDetailsCommand = new RelayCommand(() =>
        {
            // There is nothing to copy when no error text is held. Clipboard exceptions are only
            // logged.
            if (string.IsNullOrEmpty(ErrorDetails)) return;
            try { Clipboard.SetText(ErrorDetails); } catch (Exception exception) { AppLog.Write("Clipboard: " + exception); }
        });
        // Both the shown PIN and the entry box take the new engine value. This makes PinEntry
        // equal Pin, which hides the problem text.
        NewPinCommand = new RelayCommand(() => { _engine.RegeneratePin(); Pin = _engine.Pin; PinEntry = Pin; });
        UsePinCommand = new RelayCommand(() =>
        {
            // TrySetPin returns null on success or a problem message. Pin is read back from the
            // engine either way. The entry box is reset only on success, so a rejected entry stays
            // for editing. RaisePinState runs explicitly because neither value may have changed.
            string? problem = _engine.TrySetPin(PinEntry);
            Pin = _engine.Pin;
            if (problem is null) PinEntry = Pin;
            RaisePinState();
        });
        ForgetAllCommand = new RelayCommand(() => _engine.ForgetAllPaired());
        FirewallCommand = new RelayCommand(() =>
        {
            try { FirewallHelper.PromptForPrivateRule(); }
            catch (Exception exception)
            {
                AppLog.Write(exception.ToString());
                ErrorDetails = exception.ToString();
                StatusText = "Windows did not show the firewall prompt.";
            }
        });
        RefreshTargetsCommand = new RelayCommand(LoadScreenTargets);
        MoveCommand = new RelayCommand(() =>
        {
            // Moving needs a running engine in overlay mode; otherwise only a hint is shown.
            // MoveMode is an auto-property, so flipping it raises no change notification.
            if (!_engine.Running || _settings.Mode == OutputMode.Wifi) { StatusText = "Start in Overlay, then move the webcam."; return; }
            _engine.ToggleMove();
            MoveMode = !MoveMode;
        });

        Pin = _engine.Pin;
        PinEntry = Pin;
        RefreshPaired();
        // If the saved mode is Overlay, WifiMode is cleared first, then OverlayMode goes through
        // SetMode. Otherwise WifiMode stays true and OverlayMode is set false.
        WifiMode = settings.Mode != OutputMode.Overlay;
        OverlayMode = settings.Mode == OutputMode.Overlay;
        // Stored bits per second become megabits, for example 8,000,000 → 8.0.
        BitrateMbps = settings.BitrateBps / 1_000_000.0;
        Zoom = settings.Zoom;
        BorderColor = settings.BorderColor;
        BorderWidth = settings.BorderWidth;
        MirrorOverlay = settings.MirrorOverlay;
        MirrorStream = settings.MirrorStream;
        Shadow = settings.Shadow;
        StartWithWindows = settings.StartWithWindows;
        StartWhenOpened = settings.StartWhenOpened;
        NumpadHotkeys = settings.Hotkeys.UseNumpadForShowHide;
        SelectedCodec = settings.Codec == VideoCodecChoice.Hevc ? "HEVC" : "H.264";
        StatusText = "Stopped";
        FirewallText = "";
        Codecs = ["H.264", "HEVC"];
        ScreenSizes = ["Native", "1080p", "720p"];
        ScreenRates = ["60 fps", "30 fps"];
        _screenSource = settings.Source == CaptureSource.Screen;
        _webcamSource = !_screenSource;
        // A height of 0 or below shows as Native, up to 720 shows as 720p, and anything higher,
        // such as 900, shows as 1080p.
        _screenSize = settings.ScreenHeight <= 0 ? "Native" : settings.ScreenHeight <= 720 ? "720p" : "1080p";
        // Rates of 30 or lower show as 30 fps, and all others as 60 fps.
        _screenRate = settings.ScreenFps <= 30 ? "30 fps" : "60 fps";
        _screenCodec = settings.ScreenCodec == VideoCodecChoice.Hevc ? "HEVC" : "H.264";
        // For example, 60,000,000 becomes 60 and clamps to 50, while 3,000,000 clamps to 5. The
        // value is not rounded here, unlike in the setter.
        _screenBitrate = Math.Clamp(settings.ScreenBitrateBps / 1_000_000.0, 5, 50);
        _screenAudio = settings.ScreenAudio;
        // Overlay output is not offered with the screen source, so Wi-Fi output is forced.
        if (_screenSource) { WifiMode = true; OverlayMode = false; }
        RefreshStats();
    }

    public RelayCommand CopyDetailsCommand { get; }
    public RelayCommand NewPinCommand { get; }
    public RelayCommand FirewallCommand { get; }
    public RelayCommand MoveCommand { get; }
    public RelayCommand RefreshTargetsCommand { get; }
    public string[] Codecs { get; }
    public string[] ScreenSizes { get; }
    public string[] ScreenRates { get; }
    public bool WebcamSource { get => _webcamSource; set => SetSource(ref _webcamSource, value, false); }
    public bool ScreenSource { get => _screenSource; set => SetSource(ref _screenSource, value, true); }
    /// <summary>
    /// The camera and screen panels swap on _screenSource alone, and overlay output is allowed only
    /// for the webcam.
    /// </summary>
    public Visibility CameraVisibility => _screenSource ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ScreenVisibility => _screenSource ? Visibility.Visible : Visibility.Collapsed;
    public bool OverlayAllowed => !_screenSource;
    public ScreenTarget? SelectedTarget { get => _target; set => Set(ref _target, value); }
    public string SelectedScreenSize { get => _screenSize; set => Set(ref _screenSize, value); }
    public string SelectedScreenRate { get => _screenRate; set => Set(ref _screenRate, value); }
    public string SelectedScreenCodec
    {
        get => _screenCodec;
        set
        {
            if (!Set(ref _screenCodec, value)) return;
            // Switches to the new codec's default bitrate only when the current value rounds to 25
            // or 20; any other value is kept.
            if (new[] { 25.0, 20.0 }.Contains(Math.Round(_screenBitrate)))
                ScreenBitrateMbps = ScreenPlan.DefaultBitrate(value == "HEVC") / 1_000_000.0;
        }
    }
    /// <summary>
    /// The value is rounded to whole megabits before it is stored, so 12.6 is kept as 13.
    /// ScreenBitrateText is raised only when the rounded value changes.
    /// </summary>
    public double ScreenBitrateMbps { get => _screenBitrate; set { if (Set(ref _screenBitrate, Math.Round(value))) Raise(nameof(ScreenBitrateText)); } }
    public string ScreenBitrateText => $"{_screenBitrate:0} Mb/s";
    public bool ScreenAudio { get => _screenAudio; set => Set(ref _screenAudio, value); }
    public string GameAudioText { get => _gameAudio; set => Set(ref _gameAudio, value); }

    /// <summary>
    /// Acts only when a flag turns on and no SetSource call is already running. Under the guard it
    /// clears the other flag. For the screen source it also forces Wi-Fi output and loads the
    /// targets when the list is empty. Afterwards it raises the visibility properties.
    /// </summary>
    private void SetSource(ref bool field, bool value, bool screen)
    {
        if (!Set(ref field, value) || _settingSource || !value) return;
        _settingSource = true;
        if (screen) { WebcamSource = false; WifiMode = true; if (ScreenTargetList.Count == 0) LoadScreenTargets(); }
        else ScreenSource = false;
        _settingSource = false;
        Raise(nameof(CameraVisibility)); Raise(nameof(ScreenVisibility)); Raise(nameof(OverlayAllowed)); Raise(nameof(ScreenSource));
    }

    /// <summary>
    /// Rebuilds the list from the engine, then picks a selection. It first looks for the target
    /// matching the current or saved Id, ignoring case, then the primary target, then the first
    /// one. An empty list gives null. Exceptions are only logged, leaving the list as far as it
    /// got.
    /// </summary>
    public void LoadScreenTargets()
    {
        try
        {
            // Read before the list is cleared, so the earlier choice survives the rebuild.
            string? keep = SelectedTarget?.Id ?? _settings.ScreenTargetId;
            ScreenTargetList.Clear();
            foreach (ScreenTarget target in _engine.ScreenTargetList()) ScreenTargetList.Add(target);
            SelectedTarget = ScreenTargetList.FirstOrDefault(target => string.Equals(target.Id, keep, StringComparison.OrdinalIgnoreCase))
                ?? ScreenTargetList.FirstOrDefault(target => target.Primary) ?? ScreenTargetList.FirstOrDefault();
        }
        catch (Exception exception) { AppLog.Write("Screen list failed: " + exception); }
    }

    public bool MoveMode { get; set; }

    public CameraChoice? SelectedCamera
    {
        get => _camera;
        // A change of camera reloads its modes, so Modes and SelectedMode follow SelectedCamera.
        set { if (Set(ref _camera, value)) LoadModes(); }
    }

    public VideoModeChoice? SelectedMode { get => _mode; set => Set(ref _mode, value); }
    public AudioChoice? SelectedMicrophone { get => _mic; set => Set(ref _mic, value); }
    public string SelectedCodec { get => _codec; set => Set(ref _codec, value); }
    public double BitrateMbps
    {
        get => _bitrate;
        set { if (Set(ref _bitrate, value)) Raise(nameof(BitrateText)); }
    }
    public string BitrateText => $"{_bitrate:0.0} Mb/s";
    public int GopIndex { get => _gop; set => Set(ref _gop, value); }
    public int RateIndex { get => _rate; set => Set(ref _rate, value); }
    public bool AudioEnabled { get => _audio; set => Set(ref _audio, value); }

    public bool WifiMode
    {
        get => _wifi;
        set => SetMode(ref _wifi, value, OutputSlot.Wifi);
    }

    public bool OverlayMode
    {
        get => _overlay;
        set => SetMode(ref _overlay, value, OutputSlot.Overlay);
    }

    public string Pin
    {
        get => _pin;
        // Every PIN-derived property compares the entry with Pin, so all of them are raised again.
        set { if (Set(ref _pin, value)) RaisePinState(); }
    }
    public string StatusText { get => _status; set => Set(ref _status, value); }
    public string MoveCombo { get => _moveCombo; set { if (Set(ref _moveCombo, value)) Raise(nameof(MoveHint)); } }
    public string MoveHint => _moveCombo == "Ctrl+Alt+M"
        ? "Move the overlay with Ctrl+Alt+M. Numpad + and − resize it when that option is on."
        : "Move the overlay with " + _moveCombo + ". Ctrl+Alt+M is already in use.";
    public string? ErrorDetails { get => _errorDetails; set { if (Set(ref _errorDetails, value)) Raise(nameof(HasErrorDetails)); } }
    public bool HasErrorDetails => !string.IsNullOrEmpty(_errorDetails);
    public string ClientText { get => _client; set => Set(ref _client, value); }
    public string StatsText { get => _stats; set => Set(ref _stats, value); }
    public string EncoderText { get => _encoder; set => Set(ref _encoder, value); }
    public string FirewallText { get => _firewall; set => Set(ref _firewall, value); }
    public Visibility PairedListVisibility => PairedDevices.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    public Visibility NoPairedVisibility => PairedDevices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public RelayCommand UsePinCommand { get; }
    public RelayCommand ForgetAllCommand { get; }

    public string PinEntry
    {
        get => _pinEntry;
        // Null is stored as an empty string, so the comparisons below never see null.
        set { if (Set(ref _pinEntry, value ?? "")) RaisePinState(); }
    }
    /// <summary>
    /// No problem is shown while the entry equals the saved PIN; otherwise PairingCode decides.
    /// </summary>
    public string? PinProblem => _pinEntry == _pin ? null : Protocol.PairingCode.Problem(_pinEntry);
    /// <summary>
    /// True only when the entry differs from the saved PIN and is valid, so entering the current
    /// PIN again gives false.
    /// </summary>
    public bool CanUsePin => _pinEntry != _pin && Protocol.PairingCode.IsValid(_pinEntry);
    public Visibility PinProblemVisibility => PinProblem is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Three cases: the entry is saved, it is ready to save, or it gives empty text when it is
    /// invalid.
    /// </summary>
    public string PinHint => _pinEntry == _pin ? "Saved. It stays the same until you change it." : CanUsePin ? "Press Use this code to save it." : "";
    /// <summary>
    /// Visible exactly when PinProblemVisibility is collapsed.
    /// </summary>
    public Visibility PinHintVisibility => PinProblem is null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Each property raised here reads _pinEntry or _pin, so this runs after either one changes.
    /// </summary>
    private void RaisePinState()
    {
        Raise(nameof(PinProblem)); Raise(nameof(CanUsePin)); Raise(nameof(PinProblemVisibility));
        Raise(nameof(PinHint)); Raise(nameof(PinHintVisibility));
    }
    /// <summary>
    /// Rebuilds the rows from the engine's paired list. A blank name shows as iPad, and the pairing
    /// time is shown in local time as month, day and year. The visibility properties are raised by
    /// hand because they depend on the collection count.
    /// </summary>
    public void RefreshPaired()
    {
        PairedDevices.Clear();
        foreach (Protocol.PairedDevice device in _engine.PairedDevices())
        {
            // Copied into a local so each row's command captures its own device id.
            string id = device.ClientId;
            PairedDevices.Add(new PairedRow(string.IsNullOrWhiteSpace(device.ClientName) ? "iPad" : device.ClientName,
                "Paired " + device.PairedAtUtc.ToLocalTime().ToString("MMM d, yyyy"),
                new RelayCommand(() => _engine.ForgetPaired(id))));
        }
        Raise(nameof(PairedListVisibility));
        Raise(nameof(NoPairedVisibility));
    }

    public double Opacity
    {
        get => _opacity;
        set { if (Set(ref _opacity, value)) Raise(nameof(OpacityText)); }
    }
    public string OpacityText => $"Opacity {Opacity:0.00}";
    public double Radius
    {
        get => _radius;
        set { if (Set(ref _radius, value)) Raise(nameof(RadiusText)); }
    }
    /// <summary>
    /// A radius of zero or below reads as square corners.
    /// </summary>
    public string RadiusText => Radius <= 0 ? "Square corners" : $"Corner radius {Radius:0}";
    public double Zoom
    {
        get => _zoom;
        set { if (Set(ref _zoom, value)) Raise(nameof(ZoomText)); }
    }
    public string ZoomText => $"Crop / zoom {Zoom:0.00}×";
    public double BorderWidth { get => _border; set => Set(ref _border, value); }
    public string BorderColor { get => _borderColor; set => Set(ref _borderColor, value); }
    public bool MirrorOverlay { get => _mirrorOverlay; set => Set(ref _mirrorOverlay, value); }
    public bool MirrorStream { get => _mirrorStream; set => Set(ref _mirrorStream, value); }
    public bool Shadow { get => _shadow; set => Set(ref _shadow, value); }
    /// <summary>
    /// Startup registration is applied as soon as the flag changes, and WriteSettings applies it
    /// again.
    /// </summary>
    public bool StartWithWindows { get => _startWindows; set { if (Set(ref _startWindows, value)) StartupRegistration.Set(value); } }
    public bool StartWhenOpened { get => _startOpen; set => Set(ref _startOpen, value); }
    public bool NumpadHotkeys { get => _numpad; set => Set(ref _numpad, value); }

    /// <summary>
    /// Works like SetSource. When one output flag turns on outside a nested call, the other is
    /// cleared under _settingMode. Turning a flag off changes nothing else.
    /// </summary>
    private void SetMode(ref bool field, bool value, OutputSlot slot)
    {
        if (!Set(ref field, value) || _settingMode || !value) return;
        _settingMode = true;
        if (slot != OutputSlot.Wifi) WifiMode = false;
        if (slot != OutputSlot.Overlay) OverlayMode = false;
        _settingMode = false;
    }

    /// <summary>
    /// Refills the cameras and selects the saved one by symbolic link, or else the first. Setting
    /// SelectedCamera triggers LoadModes. Screen targets are reloaded only for the screen source.
    /// Any failure is logged and shown through ErrorDetails and a friendly status.
    /// </summary>
    public void LoadDevices()
    {
        try
        {
            Cameras.Clear();
            foreach (CameraChoice camera in _engine.Cameras()) Cameras.Add(camera);
            SelectedCamera = Cameras.FirstOrDefault(camera => camera.SymbolicLink == _settings.CameraSymbolicLink)
                ?? Cameras.FirstOrDefault();
            if (ScreenSource) LoadScreenTargets();
            RefreshPaired();
        }
        catch (Exception exception)
        {
            AppLog.Write(exception.ToString());
            ErrorDetails = exception.ToString();
            StatusText = VideoCapturePlan.FriendlyFailure;
        }
    }

    /// <summary>
    /// Picks the saved width, height and fps, then 1920×1080 at 30, then the first mode.
    /// SelectedMode stays null when the camera reports no modes.
    /// </summary>
    private void LoadModes()
    {
        Modes.Clear();
        if (SelectedCamera is null) return;
        foreach (VideoModeChoice mode in _engine.Modes(SelectedCamera.SymbolicLink)) Modes.Add(mode);
        SelectedMode = Modes.FirstOrDefault(mode => mode.Width == _settings.Width && mode.Height == _settings.Height && mode.Fps == _settings.Fps)
                       ?? Modes.FirstOrDefault(mode => mode.Width == 1920 && mode.Height == 1080 && mode.Fps == 30)
                       ?? Modes.FirstOrDefault();
    }

    /// <summary>
    /// Copies the UI state into settings and saves it. The camera mode and the screen target are
    /// left unchanged when nothing is selected. Output mode comes from OverlayMode but is forced to
    /// Wi-Fi for the screen source.
    /// </summary>
    public void WriteSettings()
    {
        _settings.CameraSymbolicLink = SelectedCamera?.SymbolicLink;
        _settings.CameraName = SelectedCamera?.Name;
        if (SelectedMode is not null)
        {
            _settings.Width = SelectedMode.Width;
            _settings.Height = SelectedMode.Height;
            _settings.Fps = SelectedMode.Fps;
        }
        _settings.Codec = SelectedCodec == "HEVC" ? VideoCodecChoice.Hevc : VideoCodecChoice.H264;
        // The cast drops fractional bits, so 8.5 Mb/s becomes 8,500,000.
        _settings.BitrateBps = (int)(BitrateMbps * 1_000_000);
        _settings.Mode = OverlayMode ? OutputMode.Overlay : OutputMode.Wifi;
        _settings.Zoom = Zoom;
        _settings.MirrorOverlay = MirrorOverlay;
        _settings.MirrorStream = MirrorStream;
        _settings.Shadow = Shadow;
        _settings.BorderColor = BorderColor;
        _settings.BorderWidth = BorderWidth;
        _settings.StartWithWindows = StartWithWindows;
        _settings.StartWhenOpened = StartWhenOpened;
        _settings.Hotkeys.UseNumpadForShowHide = NumpadHotkeys;
        _settings.Source = ScreenSource ? CaptureSource.Screen : CaptureSource.Webcam;
        if (ScreenSource) _settings.Mode = OutputMode.Wifi;
        if (SelectedTarget != null) _settings.ScreenTargetId = SelectedTarget.Id;
        // Native is stored as 0, the inverse of the constructor's mapping.
        _settings.ScreenHeight = SelectedScreenSize == "Native" ? 0 : SelectedScreenSize == "720p" ? 720 : 1080;
        // Any rate text that starts with "30" gives 30 fps, and any other text gives 60.
        _settings.ScreenFps = SelectedScreenRate.StartsWith("30") ? 30 : 60;
        _settings.ScreenCodec = SelectedScreenCodec == "HEVC" ? VideoCodecChoice.Hevc : VideoCodecChoice.H264;
        _settings.ScreenBitrateBps = (int)(ScreenBitrateMbps * 1_000_000);
        _settings.ScreenAudio = ScreenAudio;
        _settings.Save();
        StartupRegistration.Set(StartWithWindows);
    }

    /// <summary>
    /// Turns engine state into display strings. The encoder text shows the encoder name while
    /// running. Otherwise, in screen mode it shows "Screen preview" only when previewing and live,
    /// and outside screen mode it shows "Local preview" or "Camera off".
    /// </summary>
    public void RefreshStats()
    {
        ClientText = string.IsNullOrWhiteSpace(_engine.ClientName) ? "No iPad connected" : _engine.ClientName;
        // For example, an ActiveMode of "1080p" becomes " · 1080p", and a blank mode gives an
        // empty string.
        string path = string.IsNullOrWhiteSpace(_engine.ActiveMode) ? "" : " · " + _engine.ActiveMode;
        EncoderText = _engine.Running ? _engine.EncoderName + path
            : _engine.ScreenMode ? (_engine.Previewing && _engine.ScreenPreviewLive ? "Screen preview" + path : "Screen preview off")
            : _engine.Previewing ? "Local preview" + path : "Camera off";
        GameAudioText = _engine.ScreenMode && _engine.Running ? _engine.GameAudioStatus : "";
        // Replaces any ErrorDetails that the commands set with the engine's current value.
        ErrorDetails = _engine.ErrorDetails;
        StatsText = _engine.Running
            ? $"{_engine.FramesPerSecond:0} fps   {_engine.MegabitsPerSecond:0.0} Mb/s   latency {_engine.ReportedLatencyMs:0} ms"
            : _engine.ScreenMode
                ? (_engine.Previewing && _engine.ScreenPreviewLive ? "Preview only. Nothing is sent until you press Start. Then add PC Screen (Wi-Fi) in CydaZa on the iPad."
                    : "The screen is not captured while CydaZa Cam is in the tray or minimised. Press Start to send it.")
            : _engine.Previewing ? "Local preview only. Nothing is sent, and nothing is drawn over the desktop, until you press Start."
            : "The camera is released while CydaZa Cam is in the tray.";
        // FirewallText changes only when the engine reports a discovery status; otherwise the
        // earlier text stays.
        if (!string.IsNullOrWhiteSpace(_engine.DiscoveryStatus))
            FirewallText = "Windows Firewall: if the iPad cannot see this PC, allow CydaZa Cam on private networks. " + _engine.DiscoveryStatus;
    }
}

/// <summary>
/// ToString returns Name, so a list without an item template shows the camera name.
/// </summary>
internal sealed class CameraChoice
{
    public string Name { get; init; } = "";
    public string SymbolicLink { get; init; } = "";
    public override string ToString() => Name;
}

internal sealed class AudioChoice
{
    public string Name { get; init; } = "";
    public string Id { get; init; } = "";
    public override string ToString() => Name;
}

/// <summary>
/// Label reads, for example, "1920×1080 @ 30", and ToString returns it for list display.
/// </summary>
internal sealed class VideoModeChoice
{
    public int Width { get; init; }
    public int Height { get; init; }
    public int Fps { get; init; }
    public string Label => $"{Width}×{Height} @ {Fps}";
    public override string ToString() => Label;
}
