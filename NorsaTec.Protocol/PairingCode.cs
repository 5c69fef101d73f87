using System.Security.Cryptography;

namespace NorsaTec.Protocol;

/// <summary>
/// The 4-digit code that lets a new iPad join. Kept apart from the rest of the
/// pairing plumbing so the rules (always four digits, compared in constant time)
/// can be tested without standing up sockets.
/// </summary>
public static class PairingCode
{
    /// <summary>Always four digits. Typed onto an iPad, so anything longer is too easy to misread.</summary>
    public const int Length = 4;

    /// <summary>True only for exactly four ASCII digits.</summary>
    public static bool IsValid(string? code)
    {
        if (code is null || code.Length != Length) return false;

        foreach (char ch in code)
        {
            // Only ASCII 0 to 9 pass; other Unicode digits are rejected.
            if (ch is < '0' or > '9') return false;
        }
        return true;
    }

    /// <summary>A fresh code. Leading zeros are kept, which is why everything else treats this as text.</summary>
    public static string Random()
    {
        // The upper bound is exclusive, so codes run from 0000 to 9999, and 7 becomes "0007".
        return RandomNumberGenerator.GetInt32(0, 10_000).ToString("D4");
    }

    /// <summary>
    /// Says what is wrong with something somebody typed or pasted, in words
    /// they can act on rather than just "invalid", or null when it is a valid code.
    /// </summary>
    public static string? Problem(string? input)
    {
        if (string.IsNullOrEmpty(input)) return "Enter a 4-digit code.";

        foreach (char ch in input)
        {
            // Characters are checked before length, so "12a45" is told about digits rather than
            // length.
            if (ch is < '0' or > '9') return "Use digits only (0 to 9).";
        }

        if (input.Length != Length) return $"The code needs exactly {Length} digits. You entered {input.Length}.";

        return null;
    }

    /// <summary>
    /// Constant-time comparison. Pairing is reachable from anything on the
    /// network, so a timing leak that shaves off guesses is not worth an
    /// early-exit <c>==</c>.
    /// </summary>
    public static bool Matches(string? expected, string? attempt)
    {
        // Null is treated as empty, so two nulls, or null and empty, match.
        byte[] a = System.Text.Encoding.UTF8.GetBytes(expected ?? "");
        byte[] b = System.Text.Encoding.UTF8.GetBytes(attempt ?? "");

        // FixedTimeEquals already returns false on length mismatch, but the
        // code has a fixed public width, so this is purely belt and braces.
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }
}
