/*
 * Holds one native capture mode's properties and formats them as a one-line description.
 */
namespace NorsaTec;

/// <summary>One video mode a capture device offers natively.</summary>
internal sealed class NativeVideoMode
{
    public int TypeIndex { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public int Fps { get; init; }

    public CaptureSubtype Subtype { get; init; }

    /// <summary>
    /// An unset FourCc prints as empty, which leaves two spaces after the bracketed index.
    /// </summary>
    public string Describe() => $"[{TypeIndex}] {FourCc} {Width}x{Height} @ {Fps}";

    public string FourCc { get; init; } = "";
}
