namespace NorsaTec.Protocol;

/// <summary>A connected iPad, as the rest of the application sees it.</summary>
public sealed record ConnectedClient(
    string ClientId,
    string ClientName,
    uint SessionId,
    Capabilities Capabilities = Capabilities.None);

/// <summary>Configuration of the server end.</summary>
public sealed class CamServerOptions
{
    /// <summary>The port to listen on.</summary>
    public int Port { get; init; } = ProtocolConstants.DefaultPort;

    /// <summary>Name announced to the iPad. Defaults to this machine's name.</summary>
    public string PcName { get; init; } = Environment.MachineName;

    /// <summary>
    /// The 16-byte fingerprint identifying this PC.
    ///
    /// When it is missing or not 16 bytes long, the server makes up a random one.
    /// </summary>
    public byte[]? DeviceId { get; init; }

    /// <summary>Features this PC offers.</summary>
    public Capabilities Capabilities { get; init; } =
        Capabilities.H264 | Capabilities.Hevc | Capabilities.Aac | Capabilities.ClockSync | Capabilities.KeyframeRequest;

    /// <summary>
    /// Decides whether an attempt to pair is accepted.
    ///
    /// Without it every attempt is refused.
    /// </summary>
    public Func<PairAttempt, PairDecision>? Authorize { get; init; }
}

/// <summary>What the iPad is asking to do.</summary>
public sealed record PairAttempt(string ClientId, string ClientName, PairMethod Method, string Secret);

/// <summary>The result of an attempt to pair.</summary>
public sealed record PairDecision(bool Accepted, string? Token, PairRejectReason Reason, string Message)
{
    /// <summary>
    /// Reason stays 0, which matches no PairRejectReason; OnPair reads Reason only when refusing.
    /// </summary>
    public static PairDecision Accept(string token) => new(true, token, default, "");
    /// <summary>
    /// With a null token, OnPair refuses even if Accepted were set.
    /// </summary>
    public static PairDecision Reject(PairRejectReason reason, string message) => new(false, null, reason, message);
}
