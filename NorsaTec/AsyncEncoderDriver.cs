namespace NorsaTec;

/// <summary>
/// Decides what the MFT engine must do for each event the hardware raises.
/// Pure and deterministic.
/// </summary>
internal static class AsyncEncoderDriver
{
    /// <summary>
    /// The per-event command sequence. NEED_INPUT submits the waiting input
    /// sample, if there is one. A pending keyframe request is forced just
    /// before that submission, so it lands on the very next input sample.
    /// </summary>
    public static IReadOnlyList<EncoderCommand> OnEvent(EncoderSignal signal, bool inputWaiting, bool keyframeRequested) => signal switch
    {
        EncoderSignal.NeedInput when inputWaiting && keyframeRequested
            => new[] { EncoderCommand.ForceKeyframe, EncoderCommand.SubmitInput },
        EncoderSignal.NeedInput when inputWaiting => new[] { EncoderCommand.SubmitInput },
        EncoderSignal.NeedInput => Array.Empty<EncoderCommand>(),
        EncoderSignal.HaveOutput => new[] { EncoderCommand.ProcessOutputOnce },
        // Renegotiate the output type, then drain one output.
        EncoderSignal.StreamChange => new[] { EncoderCommand.RenegotiateOutput, EncoderCommand.ProcessOutputOnce },
        _ => Array.Empty<EncoderCommand>(),
    };

    /// <summary>What the engine does once before its first event.</summary>
    public static IReadOnlyList<EncoderCommand> Startup { get; } = new[]
    {
        EncoderCommand.UnlockAsync,
        EncoderCommand.SetOutputType,
        EncoderCommand.SetInputType,
        EncoderCommand.SetCodecApi,
        EncoderCommand.BeginStreaming,
        EncoderCommand.StartOfStream,
    };
}
