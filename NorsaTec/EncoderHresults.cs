namespace NorsaTec;

/// <summary>
/// HRESULT codes the encoder wrapper surfaces, and how the result of an
/// output call is read.
/// </summary>
internal static class EncoderHresults
{
    public const int NeedMoreInput = unchecked((int)0xC00D6D72);
    public const int StreamChange = unchecked((int)0xC00D6D61);
    public const int Unexpected = unchecked((int)0x8000FFFF);
    public const int NoEvents = unchecked((int)0xC00D3E80);

    /// <summary>
    /// Only these two codes are told apart. Any other nonzero value, including Unexpected and
    /// NoEvents, reads as Failed.
    /// </summary>
    public static OutputKind Classify(int hresult) => hresult switch
    {
        StreamChange => OutputKind.StreamChange,
        NeedMoreInput => OutputKind.NeedMoreInput,
        0 => OutputKind.Sample,            // S_OK: a sample and its byte count are valid
        _ => OutputKind.Failed,
    };
}
