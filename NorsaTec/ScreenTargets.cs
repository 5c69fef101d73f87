using System.Runtime.InteropServices;
using System.Text;

namespace NorsaTec;

/// <summary>
/// The displays and windows a person can send. An Id names a display by its device name and a
/// window by its handle, so it stays the same while that display or window exists.
/// </summary>
internal static class ScreenTargets
{
    private const int DwmCloaked = 14;
    private const long ToolWindow = 0x00000080;

    private delegate bool WindowEnumProc(nint hwnd, nint data);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumWindows(WindowEnumProc callback, nint data);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW", ExactSpelling = true)]
    private static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", ExactSpelling = true)]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("dwmapi.dll", ExactSpelling = true)]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    /// <summary>Every display, the primary one first, then every window a person would pick.</summary>
    public static IReadOnlyList<ScreenTarget> List()
    {
        var targets = new List<ScreenTarget>();
        var number = 1;
        foreach (var (handle, rect, primary) in Win32.Displays())
        {
            targets.Add(new ScreenTarget
            {
                Handle = handle,
                Id = "display:" + rect.DeviceName,
                Label = $"Display {number++} ({rect.Width}×{rect.Height})",
                Width = rect.Width,
                Height = rect.Height,
                Primary = primary,
            });
        }

        var ownProcess = (uint)Environment.ProcessId;
        EnumWindows((hwnd, data) =>
        {
            if (!IsWindowVisible(hwnd) || (GetWindowLongPtr(hwnd, Win32.GwlExStyle) & ToolWindow) != 0) return true;
            // Cloaked windows are invisible to a person: other virtual desktops, suspended apps.
            if (DwmGetWindowAttribute(hwnd, DwmCloaked, out var cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            GetWindowThreadProcessId(hwnd, out var process);
            var length = GetWindowTextLength(hwnd);
            if (process == ownProcess || length == 0 || !Win32.GetWindowRect(hwnd, out var rect)) return true;
            var title = new StringBuilder(length + 1);
            GetWindowText(hwnd, title, title.Capacity);
            targets.Add(new ScreenTarget
            {
                IsWindow = true,
                Handle = hwnd,
                Id = "window:" + hwnd.ToString("X"),
                Label = title.ToString(),
                Width = rect.Width,
                Height = rect.Height,
            });
            return true;
        }, nint.Zero);
        return targets;
    }

    /// <summary>The target with this Id as it is now, or null when it is gone or the Id is empty.</summary>
    public static ScreenTarget? Resolve(string? id)
        => string.IsNullOrEmpty(id) ? null : List().FirstOrDefault(target => target.Id == id);
}
