/*
 * Names eleven encoder steps, from unlocking and type setup through streaming, input, output and
 * config.
 */
namespace NorsaTec;

internal enum EncoderCommand
{
    UnlockAsync,
    SetOutputType,
    SetInputType,
    SetCodecApi,
    BeginStreaming,
    StartOfStream,
    ForceKeyframe,
    SubmitInput,
    ProcessOutputOnce,
    RenegotiateOutput,
    EmitConfig
}
