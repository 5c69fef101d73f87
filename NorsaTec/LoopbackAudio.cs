using Concentus;
using Concentus.Enums;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NorsaTec.Protocol;

namespace NorsaTec;

/// <summary>
/// What the PC plays, for a screen sent with game audio: the default output device captured by
/// WASAPI loopback, folded to stereo, resampled to 48 kHz, encoded as Opus in 10 ms packets and
/// stamped by AudioPacketClock, then handed to <c>send</c>.
/// </summary>
internal sealed class LoopbackAudio : IDisposable
{
    private const int Channels = 2;
    private const int OpusBitrateBps = 128_000;
    /// <summary>Far above what 10 ms of 128 kbit/s needs (160 bytes); Opus caps a packet at 1275.</summary>
    private const int MaxPacketBytes = 4000;

    private readonly Action<AudioMessage> _send;
    private readonly object _gate = new();
    private readonly AudioPacketClock _clock = new(ProtocolConstants.OpusSampleRate);
    private readonly List<float> _pending = new();
    private readonly byte[] _packet = new byte[MaxPacketBytes];
    private WasapiRecorder? _capture;
    private MMDevice? _device;
    private WaveFormat? _format;
    private LinearResampler? _resampler;
    private IOpusEncoder? _encoder;
    private bool _disposed;

    public LoopbackAudio(Action<AudioMessage> send)
    {
        _send = send;
    }

    public string DeviceName { get; private set; } = "";

    public event Action<string>? Notice;

    /// <summary>Throws when no output device can be captured.</summary>
    public void Start()
    {
        using (var devices = new MMDeviceEnumerator())
            _device = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        DeviceName = _device.FriendlyName;
        // Event-driven, so each packet comes when the device delivers it, with its own time.
        _capture = new WasapiRecorderBuilder().WithDevice(_device).WithLoopbackCapture().Build();
        // A mix format is usually WAVE_FORMAT_EXTENSIBLE; its plain form names float or PCM.
        WaveFormat format = _capture.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : _capture.WaveFormat;
        _format = format;
        if (!(format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
            && !(format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16))
            throw new NotSupportedException($"The output device plays {format.BitsPerSample}-bit audio, which game audio cannot read.");

        if (format.SampleRate != ProtocolConstants.OpusSampleRate)
            _resampler = new LinearResampler(format.SampleRate, ProtocolConstants.OpusSampleRate);
        _encoder = OpusCodecFactory.CreateEncoder(ProtocolConstants.OpusSampleRate, Channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        _encoder.Bitrate = OpusBitrateBps;

        _capture.DataAvailable += OnData;
        _capture.RecordingStopped += OnStopped;
        _capture.StartRecording();
        AppLog.Write($"Game audio from {DeviceName}: {format.SampleRate} Hz, {format.Channels} channels, {format.BitsPerSample}-bit.");
    }

    private void OnData(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        float[] stereo = ToStereo(buffer, _format!);
        if (stereo.Length == 0) return;
        // WASAPI says to ignore the bytes of a packet marked silent; it still counts as silence.
        if ((flags & AudioClientBufferFlags.Silent) != 0) Array.Clear(stereo);
        // WASAPI gives the time of the packet's first frame by the performance counter, which
        // is the clock ServerClock reads.
        long firstNs = ServerClock.From100Ns(qpcPosition);
        float[] at48k = _resampler?.Process(stereo) ?? stereo;

        lock (_gate)
        {
            if (_disposed || _encoder is null) return;
            _clock.OnBlock(firstNs, at48k.Length / Channels);
            _pending.AddRange(at48k);

            const int frameFloats = ProtocolConstants.OpusFrameSamples * Channels;
            int offset = 0;
            // Leftover samples short of a whole 10 ms frame wait for the next block.
            while (_pending.Count - offset >= frameFloats)
            {
                ReadOnlySpan<float> frame = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_pending).Slice(offset, frameFloats);
                int length = _encoder.Encode(frame, ProtocolConstants.OpusFrameSamples, _packet, _packet.Length);
                offset += frameFloats;
                ulong stamp = _clock.Stamp(ProtocolConstants.OpusFrameSamples);
                if (length <= 0) continue;
                try
                {
                    _send(new AudioMessage(
                        CaptureTimeNs: stamp,
                        Flags: 0,
                        SampleRate: ProtocolConstants.OpusSampleRate,
                        Channels: Channels,
                        DurationSamples: ProtocolConstants.OpusFrameSamples,
                        Payload: _packet.AsSpan(0, length).ToArray()));
                }
                catch (Exception ex)
                {
                    AppLog.Write("Game audio send failed: " + ex.Message);
                }
            }
            _pending.RemoveRange(0, offset);
        }
    }

    /// <summary>
    /// Interleaved float stereo from what the device delivers, IEEE float or 16-bit PCM: mono is
    /// doubled, and more channels are folded by speaker position in the standard order (front
    /// left, front right, centre, LFE, then left/right pairs). Each side takes its front channel
    /// and 0.707 of the centre and of its surrounds; the LFE is dropped. For example, 5.1 with
    /// 0.5 on the front left and 0.4 on the centre gives 0.783 left and 0.283 right.
    /// </summary>
    private static float[] ToStereo(ReadOnlySpan<byte> buffer, WaveFormat format)
    {
        const float Fold = 0.707f;
        int channels = Math.Max(1, format.Channels);
        int bytesPerSample = format.BitsPerSample / 8;
        int frames = buffer.Length / (bytesPerSample * channels);
        var stereo = new float[frames * Channels];
        for (int frame = 0; frame < frames; frame++)
        {
            float left = 0, right = 0;
            for (int channel = 0; channel < channels; channel++)
            {
                int at = (frame * channels + channel) * bytesPerSample;
                float sample = bytesPerSample == 4 ? BitConverter.ToSingle(buffer.Slice(at)) : BitConverter.ToInt16(buffer.Slice(at)) / 32768f;
                if (channels == 1) { left = right = sample; }
                else if (channel == 0) left += sample;
                else if (channel == 1) right += sample;
                else if (channel == 2) { left += Fold * sample; right += Fold * sample; }
                // Channel 3 is the LFE, which is dropped.
                else if (channel == 3) continue;
                else if (channel % 2 == 0) left += Fold * sample;
                else right += Fold * sample;
            }
            stereo[frame * 2] = Math.Clamp(left, -1f, 1f);
            stereo[frame * 2 + 1] = Math.Clamp(right, -1f, 1f);
        }
        return stereo;
    }

    private void OnStopped(object? sender, StoppedEventArgs args)
    {
        bool byItself;
        lock (_gate) byItself = !_disposed;
        if (!byItself) return;
        if (args.Exception is not null) AppLog.Write("Game audio stopped: " + args.Exception);
        Notice?.Invoke("Game audio stopped because the output device went away. The picture is still sent.");
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        try { _capture?.StopRecording(); } catch (Exception ex) { AppLog.Write("Game audio stop: " + ex.Message); }
        _capture?.Dispose();
        _device?.Dispose();
        _encoder?.Dispose();
    }
}
