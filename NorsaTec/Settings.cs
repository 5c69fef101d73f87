using System.IO;

namespace NorsaTec;

public enum VideoCodecChoice
{
    H264,
    Hevc
}

public enum RateControlChoice
{
    Cbr,
    LowDelayVbr
}

/// <summary>
/// Any mode other than Overlay starts the server and the encoder.
/// </summary>
public enum OutputMode
{
    Wifi,
    Overlay,
    Both
}

/// <summary>
/// Everything the program remembers between runs, saved as JSON beside PairedStore's file
/// (%LocalAppData%\NorsaTec\settings.json). A missing or unreadable file gives the defaults.
/// </summary>
internal sealed class AppSettings
{
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly object Gate = new();

    public static string FolderPath { get; } = Path.GetDirectoryName(NorsaTec.Protocol.PairedStore.DefaultPath)!;
    public static string FilePath { get; } = Path.Combine(FolderPath, "settings.json");

    public string? PairingCode { get; set; }
    /// <summary>Hex of the 16 bytes that name this PC to the iPad; made once by DeviceIdBytes.</summary>
    public string? DeviceId { get; set; }
    public int ListenPort { get; set; } = NorsaTec.Protocol.ProtocolConstants.DefaultPort;
    /// <summary>Pairings saved in plain text by older builds; StudioEngine moves them into PairedStore.</summary>
    public List<LegacyPairedClient> PairedClients { get; set; } = new();

    public OutputMode Mode { get; set; } = OutputMode.Wifi;
    public CaptureSource Source { get; set; } = CaptureSource.Webcam;
    public string? CameraSymbolicLink { get; set; }
    public string? CameraName { get; set; }
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int Fps { get; set; } = 30;
    public VideoCodecChoice Codec { get; set; } = VideoCodecChoice.H264;
    public int BitrateBps { get; set; } = 8_000_000;
    public int GopSeconds { get; set; } = 1;
    public RateControlChoice RateControl { get; set; } = RateControlChoice.Cbr;
    public bool MirrorStream { get; set; }
    public bool MirrorOverlay { get; set; } = true;
    public bool Shadow { get; set; } = true;
    public string BorderColor { get; set; } = "#F4F6FB";
    public double BorderWidth { get; set; } = 2;
    public double Zoom { get; set; } = 1;
    public bool StartWithWindows { get; set; }
    public bool StartWhenOpened { get; set; }

    public string? ScreenTargetId { get; set; }
    public int ScreenHeight { get; set; } = ScreenPlan.DefaultHeight;
    public int ScreenFps { get; set; } = ScreenPlan.DefaultFps;
    public VideoCodecChoice ScreenCodec { get; set; } = VideoCodecChoice.H264;
    public int ScreenBitrateBps { get; set; } = ScreenPlan.DefaultBitrateH264;
    public bool ScreenAudio { get; set; } = true;

    public HotkeySettings Hotkeys { get; set; } = new();
    /// <summary>Overlay placement per monitor, keyed by its device name (for example \\.\DISPLAY1).</summary>
    public Dictionary<string, OverlayPlacement> Placements { get; set; } = new();
    public string? MonitorDeviceName { get; set; }

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            AppLog.Write("Settings could not be read, so the defaults are used: " + ex.Message);
        }
        return new AppSettings();
    }

    /// <summary>Written to a neighbour and moved over, so a crash mid-write keeps the old file.</summary>
    public void Save()
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(FolderPath);
                string temp = FilePath + ".tmp";
                File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(this, Json));
                File.Move(temp, FilePath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("Settings could not be saved: " + ex);
        }
    }

    /// <summary>Keeps a valid 4-digit code; anything else is replaced by a random one and saved.</summary>
    public void EnsurePairingCode()
    {
        if (NorsaTec.Protocol.PairingCode.IsValid(PairingCode)) return;
        PairingCode = NorsaTec.Protocol.PairingCode.Random();
        Save();
    }

    /// <summary>The 16 bytes that name this PC: made at random the first time, then kept.</summary>
    public byte[] DeviceIdBytes()
    {
        try
        {
            if (DeviceId is { Length: 32 }) return Convert.FromHexString(DeviceId);
        }
        catch (FormatException)
        {
            // An edited file falls through to a fresh id.
        }
        DeviceId = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        Save();
        return Convert.FromHexString(DeviceId);
    }
}

internal sealed class LegacyPairedClient
{
    public string ClientId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Token { get; set; } = "";
}

/// <summary>
/// Global hotkeys. Show, Hide and Toggle default to Ctrl+Alt with =, - and 0; Move is Ctrl+Alt+M.
/// </summary>
internal sealed class HotkeySettings
{
    public HotkeyBinding Show { get; set; } = new() { Ctrl = true, Alt = true, VirtualKey = 187 };
    public HotkeyBinding Hide { get; set; } = new() { Ctrl = true, Alt = true, VirtualKey = 189 };
    public HotkeyBinding Toggle { get; set; } = new() { Ctrl = true, Alt = true, VirtualKey = 48 };
    public HotkeyBinding Move { get; set; } = new() { Ctrl = true, Alt = true, VirtualKey = Win32.VK_M };
    /// <summary>Numpad + and − resize the overlay.</summary>
    public bool UseNumpadForShowHide { get; set; }
}

internal sealed class HotkeyBinding
{
    public bool Ctrl { get; set; }
    public bool Alt { get; set; }
    public bool Shift { get; set; }
    public bool Win { get; set; }
    public int VirtualKey { get; set; }
}

/// <summary>An overlay's place as fractions of its monitor, and its corner radius in DIPs.</summary>
internal sealed class OverlayPlacement
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double? CornerRadius { get; set; }
}
