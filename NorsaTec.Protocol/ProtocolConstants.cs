namespace NorsaTec.Protocol;

/// <summary>
/// Wire-level constants shared by the Windows companion and (by mirroring) the
/// iPad app. Keep these in lockstep with the iPad-side definitions.
/// </summary>
public static class ProtocolConstants
{
    /// <summary>Wire protocol version. Must match the iPad app exactly.</summary>
    public const ushort ProtocolVersion = 1;

    /// <summary>Oldest iPad protocol version this Windows app still understands.</summary>
    public const ushort MinProtocolVersion = 1;

    /// <summary>Every packet starts with a header of this many bytes.</summary>
    public const int HeaderSize = 8;

    /// <summary>Hard upper bound on a single payload. Anything larger is treated as a framing error.</summary>
    public const int MaxPayloadBytes = 8 * 1024 * 1024;

    /// <summary>Default control/data TCP port on the PC side.</summary>
    public const int DefaultPort = 47730;

    /// <summary>Bonjour service type (without domain) used by both ends.</summary>
    public const string ServiceType = "_cydaza-cam._tcp";

    /// <summary>Bonjour domain suffix for the above.</summary>
    public const string ServiceTypeDns = "_cydaza-cam._tcp.local";

    /// <summary>User-visible product name used in the Bonjour instance name.</summary>
    public const string ProductName = "CydaZa Cam";

    /// <summary>
    /// Builds the Bonjour instance name for a given PC, e.g. "CydaZa Cam (DESKTOP-X)".
    /// </summary>
    public static string InstanceName(string computerName) => $"{ProductName} ({computerName})";

    /// <summary>Bonjour TXT record key for the capability string.</summary>
    public const string FeatureTxtKey = "feat";

    /// <summary>Capabilities this build advertises in the TXT record.</summary>
    public const string FeatureTxtValue = "screen,opus";

    /// <summary>Both ends of the shared microphone talk in this rate, mono.</summary>
    public const int OpusSampleRate = 48_000;

    /// <summary>Default Opus frame: 480 samples, 10 ms at 48 kHz.</summary>
    public const int OpusFrameSamples = 480;
}
