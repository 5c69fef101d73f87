/*
 * Handles H.264 and HEVC bitstreams in two layouts: Annex B, where NAL units follow 00 00 01 or 00
 * 00 00 01 start codes, and a layout where each NAL is preceded by a 4-byte little-endian length.
 * SplitAnnexB cuts a stream into NALs, SplitAnnexBAccessUnits groups them into length-prefixed
 * access units, and ToAnnexB converts back. The remaining helpers read NAL types from the first
 * header byte to spot keyframes and to collect parameter sets without duplicates.
 */
namespace NorsaTec.Protocol;

public readonly record struct NalUnit(int Type, byte[] Data, bool IsH264);

public static class NalUtil
{
    /// <summary>
    /// Keeps the low five bits of the header, so 0x65 gives 5 and 0x67 gives 7.
    /// </summary>
    public static int H264Type(byte header) => header & 0x1F;

    /// <summary>
    /// Takes the six bits above the lowest bit, so 0x40 gives 32 and 0x26 gives 19.
    /// </summary>
    public static int HevcType(byte header) => (header >> 1) & 0x3F;

    /// <summary>
    /// An SPS (7) counts as a keyframe marker, as well as an IDR slice (5).
    /// </summary>
    public static bool IsH264Keyframe(int nalType) => nalType == 5 || nalType == 7;

    /// <summary>
    /// Reads as (16 to 21) or 32 or 33, since "and" binds tighter than "or". These are the IRAP
    /// slice types plus VPS and SPS.
    /// </summary>
    public static bool IsHevcKeyframe(int nalType) => nalType is >= 16 and <= 21 or 32 or 33;

    /// <summary>
    /// Groups Annex B NAL units into access units and returns each one length-prefixed. A new unit
    /// starts at an access unit delimiter, or once the current unit already holds a VCL NAL, at the
    /// next VCL NAL or at a parameter set or SEI that leads the next picture.
    /// </summary>
    public static List<byte[]> SplitAnnexBAccessUnits(ReadOnlySpan<byte> data, bool hevc)
    {
        var nals = SplitAnnexB(data);
        var result = new List<byte[]>();
        var current = new List<byte[]>();
        var hasVcl = false;

        foreach (var nal in nals)
        {
            if (nal.Length == 0)
            {
                continue;
            }

            var type = hevc ? HevcType(nal[0]) : H264Type(nal[0]);
            var isDelimiter = hevc ? type == 35 : type == 9;
            // HEVC treats every type up to 31 as VCL, while H.264 counts only non-IDR (1) and IDR
            // (5) slices.
            var isVcl = hevc ? type <= 31 : type is 1 or 5;
            // VPS, SPS, PPS and prefix SEI (32-34, 39) in HEVC, SEI, SPS and PPS (6-8) in H.264.
            var leadsPicture = hevc ? type is >= 32 and <= 34 or 39 : type is >= 6 and <= 8;

            // Example (H.264): SPS, PPS, IDR, SPS, PPS, slice gives two units. The second starts
            // at the second SPS because the first unit already held the IDR. A delimiter arriving
            // while the current unit is empty splits nothing.
            if (current.Count > 0 && (isDelimiter || ((isVcl || leadsPicture) && hasVcl)))
            {
                result.Add(BuildLengthPrefixed(current));
                current.Clear();
                hasVcl = false;
            }

            current.Add(nal);
            if (isVcl)
            {
                hasVcl = true;
            }
        }

        // Flushes the last unit, which no following NAL closed.
        if (current.Count > 0)
        {
            result.Add(BuildLengthPrefixed(current));
        }

        return result;
    }

    public static List<byte[]> SplitAnnexB(ReadOnlySpan<byte> data)
    {
        var ranges = new List<(int Start, int End)>();
        var i = 0;
        var startCodeStart = -1;
        // A four-byte start code is matched at its first zero, because the three-byte test fails
        // there on the third byte.
        while (i + 3 < data.Length)
        {
            var startCodeLength = 0;
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                startCodeLength = 3;
            }
            else if (i + 3 < data.Length && data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 0 && data[i + 3] == 1)
            {
                startCodeLength = 4;
            }

            if (startCodeLength == 0)
            {
                i++;
                continue;
            }

            if (startCodeStart >= 0)
            {
                // Each NAL runs from the end of one start code to the start of the next, and bytes
                // before the first start code are dropped. Example: 00 00 00 01 67 AA 00 00 01 68
                // BB gives ranges 4 to 6 and 9 to 11.
                ranges.Add((startCodeStart, i));
            }

            i += startCodeLength;
            startCodeStart = i;
        }

        // The last NAL runs to the end of the data. A start code at the very end adds nothing.
        if (startCodeStart >= 0 && startCodeStart < data.Length)
        {
            ranges.Add((startCodeStart, data.Length));
        }

        var result = new List<byte[]>(ranges.Count);
        foreach (var (start, endExclusive) in ranges)
        {
            var end = endExclusive;
            // Trailing zeros are trimmed. This removes zero bytes that precede a later start code
            // and skips NALs made only of zeros.
            while (end > start && data[end - 1] == 0)
            {
                end--;
            }

            if (end > start)
            {
                result.Add(data.Slice(start, end - start).ToArray());
            }
        }

        return result;
    }

    /// <summary>
    /// Each NAL gets a 4-byte little-endian length, so NALs of 2 and 3 bytes give 13 bytes starting
    /// 02 00 00 00.
    /// </summary>
    public static byte[] BuildLengthPrefixed(IReadOnlyList<byte[]> nals)
    {
        var total = 0;
        foreach (var nal in nals)
        {
            total += 4 + nal.Length;
        }

        var result = new byte[total];
        var offset = 0;
        foreach (var nal in nals)
        {
            result[offset] = (byte)nal.Length;
            result[offset + 1] = (byte)(nal.Length >> 8);
            result[offset + 2] = (byte)(nal.Length >> 16);
            result[offset + 3] = (byte)(nal.Length >> 24);
            nal.CopyTo(result.AsSpan(offset + 4));
            offset += 4 + nal.Length;
        }

        return result;
    }

    public static List<byte[]> ReadLengthPrefixed(ReadOnlySpan<byte> accessUnit)
    {
        var result = new List<byte[]>();
        var offset = 0;
        // Parsing stops at the first length that is negative (top byte 0x80 or more) or too long,
        // and returns the NALs read so far. A tail shorter than 4 bytes is ignored.
        while (offset + 4 <= accessUnit.Length)
        {
            var length = accessUnit[offset] |
                         (accessUnit[offset + 1] << 8) |
                         (accessUnit[offset + 2] << 16) |
                         (accessUnit[offset + 3] << 24);
            offset += 4;
            // Compared against what is left, so a length near the maximum cannot overflow the sum.
            if (length < 0 || length > accessUnit.Length - offset)
            {
                break;
            }

            result.Add(accessUnit.Slice(offset, length).ToArray());
            offset += length;
        }

        return result;
    }

    /// <summary>
    /// Every NAL gets a 4-byte start code, whatever layout the stream originally used. Anything
    /// after the point where ReadLengthPrefixed stops is dropped.
    /// </summary>
    public static byte[] ToAnnexB(ReadOnlySpan<byte> accessUnit)
    {
        var nals = ReadLengthPrefixed(accessUnit);
        var total = 0;
        foreach (var nal in nals)
        {
            total += 4 + nal.Length;
        }

        var data = new byte[total];
        var offset = 0;
        foreach (var nal in nals)
        {
            data[offset] = 0;
            data[offset + 1] = 0;
            data[offset + 2] = 0;
            data[offset + 3] = 1;
            nal.CopyTo(data.AsSpan(offset + 4));
            offset += 4 + nal.Length;
        }

        return data;
    }

    /// <summary>
    /// Deduplicates by the hex text of each whole NAL in the caller's sets, so keeping those sets
    /// across calls outputs each distinct parameter set once. A changed SPS has a new key and is
    /// output again. For H.264 the vps set is unused.
    /// </summary>
    public static void CollectParameterSets(
        ReadOnlySpan<byte> accessUnit,
        bool hevc,
        ISet<string> vps,
        ISet<string> sps,
        ISet<string> pps,
        List<ParameterSet> vpsOut,
        List<ParameterSet> spsOut,
        List<ParameterSet> ppsOut)
    {
        foreach (var nal in ReadLengthPrefixed(accessUnit))
        {
            if (nal.Length == 0)
            {
                continue;
            }

            var key = Convert.ToHexString(nal);
            if (!hevc)
            {
                var type = H264Type(nal[0]);
                if (type == 7 && sps.Add(key))
                {
                    spsOut.Add(new ParameterSet(nal));
                }
                else if (type == 8 && pps.Add(key))
                {
                    ppsOut.Add(new ParameterSet(nal));
                }
            }
            else
            {
                var type = HevcType(nal[0]);
                if (type == 32 && vps.Add(key))
                {
                    vpsOut.Add(new ParameterSet(nal));
                }
                else if (type == 33 && sps.Add(key))
                {
                    spsOut.Add(new ParameterSet(nal));
                }
                else if (type == 34 && pps.Add(key))
                {
                    ppsOut.Add(new ParameterSet(nal));
                }
            }
        }
    }

    /// <summary>
    /// Returns true when any NAL in the unit has a keyframe type, so an H.264 unit holding an SPS
    /// counts even without an IDR slice.
    /// </summary>
    public static bool AccessUnitIsKeyframe(ReadOnlySpan<byte> accessUnit, bool hevc)
    {
        foreach (var nal in ReadLengthPrefixed(accessUnit))
        {
            if (nal.Length == 0)
            {
                continue;
            }

            if (!hevc && IsH264Keyframe(H264Type(nal[0])))
            {
                return true;
            }

            if (hevc && IsHevcKeyframe(HevcType(nal[0])))
            {
                return true;
            }
        }

        return false;
    }
}
