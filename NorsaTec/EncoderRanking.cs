namespace NorsaTec;

/// <summary>
/// Picks the encoder a user means when the machine has several, ranking by
/// the enumerated name alone, and gives each a familiar display name.
/// </summary>
internal static class EncoderRanking
{
    /// <summary>
    /// NVIDIA first, Intel second, AMD third, unrecognised names next and the
    /// Microsoft software encoder last.
    /// </summary>
    public static int Rank(string name)
    {
        // Checks run in rank order, so a name matching several vendors takes the first hit: a name
        // containing both "intel" and "software" ranks 300.
        var lower = name.ToLowerInvariant();
        if (lower.Contains("nvidia") || lower.Contains("nvenc")) return 400;
        if (lower.Contains("intel") || lower.Contains("quick sync") || lower.Contains("qsv")) return 300;
        if (lower.Contains("amd") || lower.Contains("amf") || lower.Contains("advanced micro")) return 200;
        if (lower.Contains("microsoft") || lower.Contains("software")) return 100;
        // Unrecognised names sit above the software encoder but below every named hardware vendor.
        return 150;
    }

    /// <summary>Highest rank first, ties broken by ordinal name.</summary>
    public static IReadOnlyList<string> Order(IEnumerable<string> names) =>
        names.OrderByDescending(Rank).ThenBy(name => name, StringComparer.Ordinal).ToList();

    /// <summary>
    /// The vendor name as a person expects to see it in the device list;
    /// unrecognised names are shown as given and blank ones as a generic label.
    /// </summary>
    public static string Friendly(string name)
    {
        var lower = name.ToLowerInvariant();
        if (lower.Contains("nvidia") || lower.Contains("nvenc")) return "NVIDIA NVENC";
        if (lower.Contains("intel") || lower.Contains("quick sync") || lower.Contains("qsv")) return "Intel Quick Sync";
        if (lower.Contains("amd") || lower.Contains("amf")) return "AMD AMF";
        if (lower.Contains("microsoft") || lower.Contains("software")) return "Microsoft H.264 software encoder";
        // A whitespace-only name gets the generic label here, while Rank still gives it 150.
        return string.IsNullOrWhiteSpace(name) ? "Hardware encoder" : name;
    }
}
