/*
 * Picks a camera capture mode. Order ranks a reader's native modes against a requested size and
 * frame rate, and Open applies them in that order, returning the first one the reader accepts.
 * Helpers classify subtype GUIDs and render them as four-character codes.
 */
namespace NorsaTec;

internal interface ICameraFormatReader
{
    IReadOnlyList<NativeVideoMode> NativeTypes { get; }

    bool TryApply(NativeVideoMode mode, int streamIndex);
}

internal static class VideoCapturePlan
{
    public const int FirstVideoStream = -4;
    public const int AllStreams = -2;
    public const string FriendlyFailure = "Couldn't start this camera. Try another mode or close other apps using it.";

    public static readonly Guid Nv12 = new("3231564e-0000-0010-8000-00aa00389b71");
    public static readonly Guid Yuy2 = new("32595559-0000-0010-8000-00aa00389b71");
    public static readonly Guid Mjpg = new("47504a4d-0000-0010-8000-00aa00389b71");

    public static CaptureSubtype Classify(Guid subtype)
    {
        if (subtype == Nv12) return CaptureSubtype.Nv12;
        if (subtype == Yuy2) return CaptureSubtype.Yuy2;
        return subtype == Mjpg ? CaptureSubtype.Mjpg : CaptureSubtype.Other;
    }

    public static string FourCc(Guid subtype)
    {
        byte[] bytes = subtype.ToByteArray();
        // Latin-1 keeps bytes above 0x7F above 0x7E, where ASCII would turn them into '?'.
        string text = System.Text.Encoding.Latin1.GetString(bytes, 0, 4);
        // Falls back to the full hyphenated GUID when any of the four characters is outside
        // printable ASCII, such as a control byte or one above 0x7E.
        return text.All(ch => ch >= 0x20 && ch <= 0x7e) ? text : subtype.ToString("D");
    }

    /// <summary>
    /// Ranks exact matches first, then by smaller summed width and height distance, closer frame
    /// rate, subtype enum order, and native type index. For a 1280x720 request at 30 fps, 1280x720
    /// at 15 fps (distance 0) beats 1920x1080 at 30 fps (distance 640+360=1000).
    /// </summary>
    public static IReadOnlyList<NativeVideoMode> Order(
        IReadOnlyList<NativeVideoMode> native,
        int width,
        int height,
        int fps)
        => native
            .OrderBy(mode => mode.Width == width && mode.Height == height && mode.Fps == fps ? 0 : 1)
            .ThenBy(mode => Math.Abs(mode.Width - width) + Math.Abs(mode.Height - height))
            .ThenBy(mode => Math.Abs(mode.Fps - fps))
            .ThenBy(mode => (int)mode.Subtype)
            .ThenBy(mode => mode.TypeIndex)
            .ToList();
}

internal static class VideoCaptureSession
{
    public static NativeVideoMode Open(ICameraFormatReader reader, int width, int height, int fps)
    {
        foreach (NativeVideoMode mode in VideoCapturePlan.Order(reader.NativeTypes, width, height, fps))
        {
            // Each mode is applied to the first video stream. Open throws once every mode has been
            // refused, or at once when the list is empty.
            if (reader.TryApply(mode, VideoCapturePlan.FirstVideoStream))
                return mode;
        }
        throw new InvalidOperationException(VideoCapturePlan.FriendlyFailure);
    }
}

internal enum CaptureSubtype { Nv12, Yuy2, Mjpg, Other }
