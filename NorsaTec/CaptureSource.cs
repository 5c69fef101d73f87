/*
 * Selects whether capture reads from a webcam or from the screen.
 */
namespace NorsaTec;

public enum CaptureSource
{
    Webcam,
    Screen
}
