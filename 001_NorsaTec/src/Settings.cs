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
