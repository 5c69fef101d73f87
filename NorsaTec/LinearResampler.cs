namespace NorsaTec;

/// <summary>
/// Converts interleaved float32 stereo between sample rates by linear
/// interpolation.
///
/// Stateful rather than per-buffer: the read position and the last frame of
/// the previous buffer carry over, so consecutive buffers join without losing
/// a fractional sample.
/// </summary>
public sealed class LinearResampler
{
    private readonly double _step;
    private double _position;          // read position in source frames, relative to the current buffer
    private float _lastL, _lastR;      // the frame before the current buffer
    private bool _primed;

    public LinearResampler(int fromRate, int toRate)
    {
        // Source frames advanced per output frame: 48000 to 44100 gives about 1.088.
        _step = (double)fromRate / toRate;
    }

    public float[] Process(float[] stereo)
    {
        float Sample(int frame, int ch)
            => frame >= 0 ? stereo[frame * 2 + ch] : (ch == 0 ? _lastL : _lastR);

        // An odd trailing float is ignored; only whole stereo frames count.
        var frames = stereo.Length / 2;
        if (frames == 0) return Array.Empty<float>();

        // Only a capacity hint; the list grows if more frames come out.
        var estimate = (int)(frames / _step) * 2 + 4;
        var outBuf = new List<float>(estimate);

        // Seam across buffers: the first frame has no predecessor, so it is
        // the held value rather than an invented zero.
        if (!_primed)
        {
            _lastL = stereo[0];
            _lastR = stereo[1];
            _primed = true;
        }

        while (_position < frames)
        {
            // Shifted by one so that position 0 blends from the held previous frame (-1) into
            // frame 0, which Sample maps to _lastL and _lastR.
            var frame = (int)Math.Floor(_position) - 1;
            var alpha = (float)(_position - Math.Floor(_position));
            outBuf.Add(Sample(frame, 0) + (Sample(frame + 1, 0) - Sample(frame, 0)) * alpha);
            outBuf.Add(Sample(frame, 1) + (Sample(frame + 1, 1) - Sample(frame, 1)) * alpha);
            _position += _step;
        }

        // Rebase onto the next buffer, keeping the leftover fraction.
        _position -= frames;
        _lastL = stereo[(frames - 1) * 2];
        _lastR = stereo[(frames - 1) * 2 + 1];
        return outBuf.ToArray();
    }
}
