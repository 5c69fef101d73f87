namespace NorsaTec;

/// <summary>
/// Release accounting for two interface pointers that may refer to the same
/// COM object.
/// </summary>
internal static class ComPointer
{
    /// <summary>The second pointer is released only when it is set and is not the first one.</summary>
    public static bool ShouldReleaseSecond(nint first, nint second) => second != IntPtr.Zero && second != first;

    /// <summary>
    /// Two pointers to one object count once, so it is released once, not twice.
    /// </summary>
    public static int ReleaseCount(nint first, nint second)
    {
        var count = 0;
        if (first != IntPtr.Zero) count++;
        if (ShouldReleaseSecond(first, second)) count++;
        return count;
    }
}
