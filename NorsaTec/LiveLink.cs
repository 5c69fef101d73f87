namespace NorsaTec;

/// <summary>
/// What happens when a client pairs while capture is already running.
/// </summary>
internal readonly record struct LiveLinkResult(
    bool Paired,
    IReadOnlyList<string> SentToClient,
    string? ClientError,
    string UiStatus,
    IReadOnlyList<EncoderCommand> EncoderCommands);

/// <summary>
/// Pure driving logic for pairing a client and getting its first picture out.
/// </summary>
internal static class LiveLink
{
    public const string EncoderStopped =
        "The encoder stopped. Pairing is still saved, but video is not being sent.";

    /// <summary>
    /// <paramref name="encoderFails"/> models the encoder failing to start.
    /// Otherwise the engine starts up, replays <paramref name="events"/> with
    /// an input sample waiting and a keyframe requested, and sends the stream
    /// configuration and video once an output has been processed.
    /// </summary>
    public static LiveLinkResult PairAndSendFirstKeyframe(
        bool encoderFails,
        IReadOnlyList<EncoderSignal> events)
    {
        // On failure no events are replayed, so only the startup commands are reported.
        if (encoderFails)
        {
            // Pairing is accepted and then immediately goes away; the client
            // must not be left believing it still has a feed.
            return new LiveLinkResult(
                Paired: true,
                SentToClient: new[] { "PairAccept", "Goodbye" },
                ClientError: EncoderStopped,
                UiStatus: EncoderStopped,
                EncoderCommands: AsyncEncoderDriver.Startup);
        }

        var commands = new List<EncoderCommand>();
        commands.AddRange(AsyncEncoderDriver.Startup);

        // Both start true because a client's first picture must be a keyframe, so the first
        // submitted input is forced.
        var inputWaiting = true;
        var keyframeRequested = true;

        foreach (var signal in events)
        {
            var batch = AsyncEncoderDriver.OnEvent(signal, inputWaiting, keyframeRequested);
            commands.AddRange(batch);
            // Once an input is submitted, nothing is waiting and the keyframe request is spent, so
            // later NeedInput events yield no commands.
            if (batch.Contains(EncoderCommand.SubmitInput))
            {
                inputWaiting = false;
                keyframeRequested = false;
            }
        }

        // Config and video go out only if some event drained an output; with no HaveOutput or
        // StreamChange event the client gets just PairAccept.
        var sent = new List<string> { "PairAccept" };
        // EmitConfig precedes the first Video frame so the client always gets
        // StreamConfig before its first picture.
        if (commands.Contains(EncoderCommand.ProcessOutputOnce))
        {
            // EmitConfig is appended after all replayed commands, not at the point the output was
            // drained.
            commands.Add(EncoderCommand.EmitConfig);
            sent.Add("StreamConfig");
            sent.Add("Video");
        }
        return new LiveLinkResult(
            Paired: true,
            SentToClient: sent,
            ClientError: null,
            UiStatus: "Live",
            EncoderCommands: commands);
    }
}
