namespace NorsaTec.Protocol;

/// <summary>A rectangle in pixels, origin top-left, as a struct so it compares by value.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height);

/// <summary>
/// The same window expressed as fractions of the monitor it sits on, so it can
/// be stored once and land in the right place on any display size.
/// </summary>
public readonly record struct RelativePlacement(double X, double Y, double Width, double Height);

/// <summary>
/// All of the arithmetic behind the camera window: converting between pixels
/// and monitor fractions, clamping to a monitor, snapping to its edges, and
/// resizing from a handle while holding the aspect ratio. Pure, so it is
/// tested on its own rather than by dragging a window around.
/// </summary>
public static class OverlayLayout
{
    /// <summary>How close (in pixels) an edge must come to snap flush.</summary>
    public const int SnapPixels = 16;

    /// <summary>
    /// 160 by 90 is itself 16:9, so the smallest window still fits the default aspect exactly.
    /// </summary>
    public const int MinWidth = 160;
    public const int MinHeight = 90;

    /// <summary>
    /// Inverse of FromRelative. Fractions are measured from the monitor's own origin, so an offset
    /// or negative-coordinate monitor still gives 0 to 1 for a window on it. Max(1, ...) stops a
    /// zero-sized monitor from dividing by zero.
    /// </summary>
    public static RelativePlacement ToRelative(MonitorRect monitor, PixelRect rect)
    {
        int width = Math.Max(1, monitor.Width);
        int height = Math.Max(1, monitor.Height);

        return new RelativePlacement(
            X: (double)(rect.X - monitor.X) / width,
            Y: (double)(rect.Y - monitor.Y) / height,
            Width: (double)rect.Width / width,
            Height: (double)rect.Height / height);
    }

    /// <summary>Lays a relative placement back out in pixels, clamped onto the monitor.</summary>
    public static PixelRect FromRelative(MonitorRect monitor, RelativePlacement placement)
    {
        // The size is rounded and raised to the minimum before clamping. For example, 0.25 of a
        // 2560-wide monitor gives 640.
        int width = Math.Max(MinWidth, (int)Math.Round(placement.Width * monitor.Width));
        int height = Math.Max(MinHeight, (int)Math.Round(placement.Height * monitor.Height));
        int x = monitor.X + (int)Math.Round(placement.X * monitor.Width);
        int y = monitor.Y + (int)Math.Round(placement.Y * monitor.Height);

        return ClampToMonitor(monitor, new PixelRect(x, y, width, height));
    }

    /// <summary>Pulls a rectangle back inside a monitor, and shrinks it if it is bigger than the screen.</summary>
    public static PixelRect ClampToMonitor(MonitorRect monitor, PixelRect rect)
    {
        // The size is settled first so the position clamp can use it. On a 1920-wide monitor at X
        // 0, a 400-wide window at X 1700 ends up at X 1520, keeping its right edge on screen.
        int width = Math.Clamp(rect.Width, MinWidth, Math.Max(MinWidth, monitor.Width));
        int height = Math.Clamp(rect.Height, MinHeight, Math.Max(MinHeight, monitor.Height));
        int x = Math.Clamp(rect.X, monitor.X, monitor.X + monitor.Width - width);
        int y = Math.Clamp(rect.Y, monitor.Y, monitor.Y + monitor.Height - height);
        return new PixelRect(x, y, width, height);
    }

    /// <summary>
    /// Snaps each edge of the rectangle to the matching edge of the monitor when
    /// it is within <paramref name="threshold"/> pixels. The rectangle keeps its
    /// size: snapping the left edge moves the whole window across, it does not
    /// stretch it.
    /// </summary>
    public static PixelRect Snap(MonitorRect monitor, PixelRect rect, int threshold = SnapPixels)
    {
        int left = rect.X;
        int top = rect.Y;
        int right = rect.X + rect.Width;
        int bottom = rect.Y + rect.Height;

        int monitorRight = monitor.X + monitor.Width;
        int monitorBottom = monitor.Y + monitor.Height;

        // Only one horizontal and one vertical snap applies, and left and top win. With threshold
        // 16, a right edge at 1910 on a 1920 monitor moves the window 10 pixels right. The result
        // is not clamped.
        if (Math.Abs(left - monitor.X) <= threshold) left = monitor.X;
        else if (Math.Abs(right - monitorRight) <= threshold) left = monitorRight - rect.Width;

        if (Math.Abs(top - monitor.Y) <= threshold) top = monitor.Y;
        else if (Math.Abs(bottom - monitorBottom) <= threshold) top = monitorBottom - rect.Height;

        return new PixelRect(left, top, rect.Width, rect.Height);
    }

    /// <summary>The placement a window gets the first time it is shown: bottom right, clamped onto the monitor.</summary>
    public static PixelRect DefaultPlacement(MonitorRect monitor, double widthFraction = 0.22)
    {
        // On 1920x1080 the width is round(422.4) = 422. The height is 422*9/16 = 237 by integer
        // division. The margins are 38 and 43, so the window sits at (1460, 800).
        int width = Math.Max(MinWidth, (int)Math.Round(monitor.Width * widthFraction));
        int height = Math.Max(MinHeight, width * 9 / 16);

        int margin = Math.Max(16, (int)Math.Round(monitor.Width * 0.02));
        int bottomMargin = Math.Max(16, (int)Math.Round(monitor.Height * 0.04));

        PixelRect rect = new(
            monitor.X + monitor.Width - width - margin,
            monitor.Y + monitor.Height - height - bottomMargin,
            width, height);

        return ClampToMonitor(monitor, rect);
    }

    // ------------------------------------------------------------ hit testing

    /// <summary>
    /// What part of the window a point (in overlay-local pixels) grabs when the
    /// mouse button is pressed. A press near an edge resizes, and only the
    /// middle of the window moves.
    /// </summary>
    public static OverlayHandle HitTest(int localX, int localY, int windowWidth, int windowHeight, int inset, int handle)
    {
        if (localX < 0 || localY < 0 || localX >= windowWidth || localY >= windowHeight)
        {
            return OverlayHandle.None;
        }

        int left = inset;
        int top = inset;
        int right = windowWidth - inset;
        int bottom = windowHeight - inset;

        // "Use this size" sits on the panel above the top edge, so it has to be
        // tested before the top edge or a press on it would resize instead.
        int doneButtonLeft = windowWidth / 2 - 46;
        int doneButtonRight = windowWidth / 2 + 46;
        // The button is 92 pixels wide around the centre and ends 4 pixels above the top edge.
        // With an inset of 8 or less the test below fails, and there is no Done region.
        int doneButtonTop = Math.Max(4, top - 28);
        int doneButtonBottom = top - 4;
        if (doneButtonBottom > doneButtonTop
            && localX >= doneButtonLeft && localX <= doneButtonRight
            && localY >= doneButtonTop && localY <= doneButtonBottom)
        {
            return OverlayHandle.Done;
        }

        // Each band reaches handle pixels either side of an edge, inclusive, so a handle can be
        // grabbed from just outside the frame.
        bool nearLeft = Math.Abs(localX - left) <= handle;
        bool nearRight = Math.Abs(localX - right) <= handle;
        bool nearTop = Math.Abs(localY - top) <= handle;
        bool nearBottom = Math.Abs(localY - bottom) <= handle;

        // Corners are tested before single edges, so a press where two bands cross resizes
        // diagonally.
        if (nearTop && nearLeft) return OverlayHandle.NorthWest;
        if (nearTop && nearRight) return OverlayHandle.NorthEast;
        if (nearBottom && nearLeft) return OverlayHandle.SouthWest;
        if (nearBottom && nearRight) return OverlayHandle.SouthEast;
        if (nearTop) return OverlayHandle.North;
        if (nearBottom) return OverlayHandle.South;
        if (nearLeft) return OverlayHandle.West;
        if (nearRight) return OverlayHandle.East;

        // Only the frame interior moves the window. The part of the inset beyond the handle bands
        // grabs nothing.
        if (localX >= left && localX <= right && localY >= top && localY <= bottom)
        {
            return OverlayHandle.Move;
        }

        return OverlayHandle.None;
    }

    // ----------------------------------------------------------------- resize

    /// <summary>
    /// Where the window lands after dragging by (dx, dy) while holding a handle.
    /// With <paramref name="keepAspect"/> the height follows the width, so the
    /// panel cannot be dragged out of shape.
    /// </summary>
    public static PixelRect Resize(
        PixelRect start,
        OverlayHandle handle,
        int dx,
        int dy,
        bool keepAspect,
        double aspect,
        MonitorRect monitor)
    {
        // A zero or negative aspect would break the division below, so it falls back to 16:9.
        if (aspect <= 0) aspect = 16.0 / 9.0;

        int left = start.X;
        int top = start.Y;
        int right = start.X + start.Width;
        int bottom = start.Y + start.Height;

        switch (handle)
        {
            case OverlayHandle.East:
            case OverlayHandle.NorthEast:
            case OverlayHandle.SouthEast:
                right += dx;
                break;
            case OverlayHandle.West:
            case OverlayHandle.NorthWest:
            case OverlayHandle.SouthWest:
                left += dx;
                break;
        }

        switch (handle)
        {
            case OverlayHandle.South:
            case OverlayHandle.SouthEast:
            case OverlayHandle.SouthWest:
                bottom += dy;
                break;
            case OverlayHandle.North:
            case OverlayHandle.NorthEast:
            case OverlayHandle.NorthWest:
                top += dy;
                break;
        }

        if (keepAspect)
        {
            // Width leads on every handle but north and south, where the dragged height does, and
            // the height is derived from it; the edge opposite the handle stays where it is.
            int width = Math.Max(MinWidth, right - left);
            if (handle is OverlayHandle.North or OverlayHandle.South)
                width = Math.Max(MinWidth, (int)Math.Round((bottom - top) * aspect));
            // For example, a 640-wide window at 16:9 becomes 360 high. Widths below 160 are raised
            // before the height is worked out.
            int height = Math.Max(MinHeight, (int)Math.Round(width / aspect));

            if (handle is OverlayHandle.West or OverlayHandle.NorthWest or OverlayHandle.SouthWest)
            {
                left = right - width;
            }
            else
            {
                right = left + width;
            }

            if (handle is OverlayHandle.North or OverlayHandle.NorthEast or OverlayHandle.NorthWest)
            {
                top = bottom - height;
            }
            else
            {
                bottom = top + height;
            }
        }

        PixelRect result = new(left, top, Math.Max(MinWidth, right - left), Math.Max(MinHeight, bottom - top));
        // Clamping can shift the window, so the edge opposite the handle stays fixed only when the
        // result already fits the monitor.
        return ClampToMonitor(monitor, result);
    }
}
