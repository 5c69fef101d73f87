namespace NorsaTec.Protocol;

/// <summary>
/// The decisions that follow from what the two ends have agreed to speak.
/// </summary>
public static class FeatureNegotiation
{
    /// <summary>What a current server is prepared to send at all.</summary>
    public const Capabilities ServerV2 =
        Capabilities.H264 |
        Capabilities.Hevc |
        Capabilities.Aac |
        Capabilities.ClockSync |
        Capabilities.KeyframeRequest |
        Capabilities.Opus |
        Capabilities.ScreenSource;

    /// <summary>
    /// Opus is sent only to a client that named it in its capabilities.
    /// </summary>
    public static bool SendsOpus(Capabilities clientCapabilities)
        => clientCapabilities.HasFlag(Capabilities.Opus);

    /// <summary>
    /// The audio a new session should advertise in StreamConfig.
    ///
    /// Only a screen source with audio enabled carries sound, and only to a
    /// client that takes Opus; everything else advertises no audio.
    /// </summary>
    public static (AudioCodec Codec, uint SampleRate, ushort Channels, uint BitrateBps) AudioFields(
        SourceKind kind,
        bool audioEnabled,
        Capabilities clientCapabilities,
        uint opusBitrateBps = 128_000)
    {
        // All three conditions are required; any one failing advertises no audio.
        if (kind == SourceKind.Screen && audioEnabled && SendsOpus(clientCapabilities))
            return (AudioCodec.Opus, ProtocolConstants.OpusSampleRate, 2, opusBitrateBps);

        return (AudioCodec.None, 0, 0, 0);
    }

    /// <summary>
    /// Strip Opus audio from a config meant for a client that cannot take it.
    /// </summary>
    public static StreamConfigMessage ForClient(StreamConfigMessage config, Capabilities clientCapabilities)
    {
        // Only Opus is stripped, and other codecs pass through unchanged. The `with` expression
        // leaves the caller's config untouched.
        if (config.AudioCodec == AudioCodec.Opus && !SendsOpus(clientCapabilities))
            return config with { AudioCodec = AudioCodec.None, AudioSampleRate = 0, AudioChannels = 0, AudioBitrateBps = 0 };

        return config;
    }

    /// <summary>
    /// Anything that is not a screen is treated as a webcam.
    /// </summary>
    public static SourceKind Normalize(SourceKind kind)
        => kind == SourceKind.Screen ? SourceKind.Screen : SourceKind.Webcam;
}
