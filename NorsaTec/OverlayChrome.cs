/*
 * Builds an overlay window's extended style by OR-ing the Win32 topmost, layered, tool-window and
 * no-activate flags.
 */
namespace NorsaTec;

internal static class OverlayChrome
{
    public const int Topmost = 0x8;
    public const int Layered = 0x00080000;
    public const int Transparent = 0x00000020;
    public const int ToolWindow = 0x00000080;
    public const int NoActivate = 0x08000000;
    public const int ExStyle = Topmost | Layered | ToolWindow | NoActivate;
}
