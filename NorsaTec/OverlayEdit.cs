namespace NorsaTec;

/// <summary>An overlay rectangle in HWND pixels.</summary>
internal readonly record struct OverlayBox(int X, int Y, int Width, int Height);

/// <summary>An overlay stored as fractions of its display, with its corner radius in DIPs.</summary>
internal readonly record struct OverlayMemory(double X, double Y, double Width, double Height, double RadiusDips);

/// <summary>
/// The repositionable picture-in-picture overlay is planned here rather than
/// in the window: fading the chrome, clamping a resize to the display it sits
/// on, and rounding corners at the real DPI are place-and-resize arithmetic
/// that must run without a compositor or an open window. Pure arithmetic, no
/// UI framework, no native interop.
/// </summary>
internal static class OverlayEdit
{
    /// <summary>The smallest width a resize may leave behind, in HWND pixels.</summary>
    public const int MinWidth = 160;

    /// <summary>
    /// How long the title bar and border stay visible after the pointer last
    /// touched the overlay, in milliseconds.
    /// </summary>
    public const int HideAfterMs = 5000;

    /// <summary>How long the chrome takes to fade out once the idle clock has run.</summary>
    public const int FadeMs = 250;

    /// <summary>
    /// Default corner radius before the user changes it, in device-
    /// independent pixels.
    /// </summary>
    public const double DefaultRadiusDips = 16.0;

    /// <summary>
    /// Opacity of the title bar and border at a given idle time. Fully shown
    /// until <paramref name="hideAfterMs"/> has elapsed, then linearly faded
    /// over <paramref name="fadeMs"/> to 0. A non-positive fade time means the
    /// chrome vanishes the instant the hide window ends.
    /// </summary>
    public static double ChromeAlpha(double idleMs, double hideAfterMs = HideAfterMs, double fadeMs = FadeMs)
    {
        // Before the hide window ends the chrome is fully opaque.
        if (idleMs < hideAfterMs) return 1.0;
        if (fadeMs <= 0.0 || idleMs >= hideAfterMs + fadeMs) return 0.0;
        // With the defaults, 5125 ms idle gives 1 - 125/250 = 0.5.
        return 1.0 - (idleMs - hideAfterMs) / fadeMs;
    }

    /// <summary>
    /// Corner radius in HWND pixels for a rounded rectangle: the device-
    /// independent value scaled by the monitor's DPI against 96. A
    /// non-positive radius or DPI means square corners. Rounded to nearest,
    /// so 16 DIPs is 20 px at 125% scale and 24 px at 150%.
    /// </summary>
    public static int RadiusPixels(double dips, int dpi)
    {
        if (dips <= 0.0 || dpi <= 0) return 0;
        return Math.Max(0, (int)Math.Round(dips * dpi / 96.0));
    }

    /// <summary>
    /// A proposed resized window, kept inside the display it was grabbed on.
    /// With <paramref name="keepAspect"/> the width is clamped between
    /// <see cref="MinWidth"/> and the monitor width and the height follows the
    /// aspect; if that is too tall, the height takes the monitor height, the
    /// width follows and both are clamped again. Without it each dimension is
    /// clamped on its own, the height to at least 90. A non-positive aspect
    /// means 16:9.
    /// </summary>
    public static (int Width, int Height) ClampSize(
        int width, int height,
        int monitorWidth, int monitorHeight,
        bool keepAspect, double aspect)
    {
        // Never below MinWidth, so the clamps below never get a minimum above the maximum; on a
        // narrow monitor the result can be wider than it.
        var maxWidth = Math.Max(MinWidth, monitorWidth);
        // At least 1 so a zero or negative monitor height still gives a usable upper bound.
        var maxHeight = Math.Max(1, monitorHeight);

        if (aspect <= 0.0) aspect = 16.0 / 9.0;

        if (keepAspect)
        {
            width = Math.Clamp(width, MinWidth, maxWidth);
            // At 16:9 a width of 1280 gives a height of 720.
            height = Math.Max(1, (int)Math.Round(width / aspect));

            // On a 1920x1080 monitor with aspect 1.0, width 1920 gives height 1920, so height
            // drops to 1080 and width follows to 1080.
            if (height > maxHeight)
            {
                height = maxHeight;
                width = Math.Max(MinWidth, (int)Math.Round(height * aspect));
                width = Math.Min(width, maxWidth);
                // If MinWidth pushed the width up, the recomputed height can exceed the monitor
                // again; capping it keeps it on screen at the cost of the exact aspect.
                height = Math.Max(1, (int)Math.Round(width / aspect));
                height = Math.Min(height, maxHeight);
            }

            return (width, height);
        }

        width = Math.Clamp(width, MinWidth, maxWidth);
        height = Math.Clamp(height, 90, maxHeight);
        return (width, height);
    }

    /// <summary>
    /// The rectangle after dragging a handle. <paramref name="moveLeft"/> and
    /// <paramref name="moveTop"/> say whether the drag carries the left or the
    /// right edge and the top or the bottom edge; the opposite edges stay put.
    /// <paramref name="affectX"/> and <paramref name="affectY"/> restrict the
    /// drag to one axis for an edge handle. When the aspect is kept, the height
    /// follows the width, except for a vertical-only drag where the width
    /// follows the height. The result is clamped per <see cref="ClampSize"/>.
    /// </summary>
    public static OverlayBox Resize(
        OverlayBox start,
        bool moveLeft, bool moveTop,
        bool affectX, bool affectY,
        int dx, int dy,
        bool keepAspect, double aspect,
        int maxWidth, int maxHeight)
    {
        // Work in edges so that the edge opposite the handle stays fixed.
        var left = start.X;
        var top = start.Y;
        var right = start.X + start.Width;
        var bottom = start.Y + start.Height;

        if (affectX)
        {
            if (moveLeft) left += dx;
            else right += dx;
        }

        if (affectY)
        {
            if (moveTop) top += dy;
            else bottom += dy;
        }

        var width = Math.Max(1, right - left);
        var height = Math.Max(1, bottom - top);

        if (keepAspect)
        {
            if (aspect <= 0.0) aspect = 16.0 / 9.0;

            // Only a pure vertical drag lets height lead; corner and horizontal drags let width
            // lead.
            if (!affectX && affectY)
                width = Math.Max(1, (int)Math.Round(height * aspect));
            else
                height = Math.Max(1, (int)Math.Round(width / aspect));
        }

        (width, height) = ClampSize(width, height, maxWidth, maxHeight, keepAspect, aspect);

        // Re-anchor on the fixed edge, so a clamped width or height moves the dragged edge, not
        // the opposite one.
        var x = moveLeft ? right - width : left;
        var y = moveTop ? bottom - height : top;
        return new OverlayBox(x, y, width, height);
    }

    /// <summary>The rectangle after dragging the body by a pixel delta.</summary>
    public static OverlayBox Move(OverlayBox start, int dx, int dy)
        => new OverlayBox(start.X + dx, start.Y + dy, start.Width, start.Height);

    /// <summary>
    /// Store an overlay as fractions of its display rather than desktop
    /// pixels, so it still lands on its display after the desktop layout
    /// changes.
    /// </summary>
    public static OverlayMemory Remember(
        int x, int y, int width, int height,
        int monitorX, int monitorY, int monitorWidth, int monitorHeight,
        double radiusDips)
    {
        // A zero or negative monitor size is treated as 1 to avoid dividing by zero.
        var monitorW = Math.Max(1, monitorWidth);
        var monitorH = Math.Max(1, monitorHeight);
        // Offsets are from the monitor origin: x 2120 on a monitor at x 1920 and 1920 wide stores
        // 200/1920, about 0.104. They fall outside 0..1 if the window is off its monitor.
        return new OverlayMemory(
            (double)(x - monitorX) / monitorW,
            (double)(y - monitorY) / monitorH,
            (double)width / monitorW,
            (double)height / monitorH,
            radiusDips);
    }

    /// <summary>
    /// An overlay rectangle and corner radius reconstructed from saved
    /// fractions on the given display. The size is clamped to fit the
    /// display; a negative saved radius means the default.
    /// </summary>
    public static (OverlayBox Box, double Radius) Restore(
        OverlayMemory memory,
        int monitorX, int monitorY, int monitorWidth, int monitorHeight)
    {
        // Width is raised to MinWidth before clamping.
        var width = Math.Max(MinWidth, (int)Math.Round(memory.Width * monitorWidth));
        var height = Math.Max(1, (int)Math.Round(memory.Height * monitorHeight));

        (width, height) = ClampSize(width, height, monitorWidth, monitorHeight,
            keepAspect: false, aspect: (double)width / Math.Max(1, height));

        // Only the size is clamped; the position is not, so a saved offset outside 0..1 restores
        // partly off the display.
        var x = monitorX + (int)Math.Round(memory.X * monitorWidth);
        var y = monitorY + (int)Math.Round(memory.Y * monitorHeight);

        var rect = new OverlayBox(x, y, width, height);
        // Zero is kept as saved, which RadiusPixels turns into square corners.
        var radius = memory.RadiusDips < 0.0 ? OverlayEdit.DefaultRadiusDips : memory.RadiusDips;
        return (rect, radius);
    }

}
