/*
 * Builds an mDNS announcement with MdnsAdvertiser and parses it back byte by byte. The test checks
 * the DNS header, that the records lie end to end with nothing left over, and the contents of the
 * PTR, SRV, TXT and A records.
 */
using System.Text;
using NorsaTec.Protocol;
using Xunit;

namespace NorsaTec.Tests;

public class MdnsAdvertiserTests
{
    /// <summary>
    /// One parsed resource record. DataOffset is where its data starts within the whole packet,
    /// because names inside the data are read from the packet itself.
    /// </summary>
    private sealed record Record(string Name, int Type, int Class, uint Ttl, byte[] Data, int DataOffset);

    /// <summary>
    /// Reads length-prefixed labels until a zero byte and joins them with dots. It follows no
    /// compression pointers, so these checks only hold while every name is written out in full.
    /// </summary>
    private static string ReadName(byte[] packet, ref int offset)
    {
        var labels = new List<string>();
        while (packet[offset] != 0)
        {
            int length = packet[offset++];
            labels.Add(Encoding.UTF8.GetString(packet, offset, length));
            offset += length;
        }
        // Steps past the terminating zero, so offset lands on the field after the name.
        offset++;
        return string.Join('.', labels);
    }

    /// <summary>
    /// Reads a big-endian 16-bit value, the byte order DNS uses.
    /// </summary>
    private static int U16(byte[] p, int o) => (p[o] << 8) | p[o + 1];

    [Fact]
    public void The_response_reads_back_as_ptr_srv_txt_and_a_records()
    {
        using var advertiser = new MdnsAdvertiser("Studio PC #2", 47731, "abcd", new Dictionary<string, string> { ["feat"] = "screen" });
        var packet = advertiser.BuildResponse(120);

        // The header words at offsets 2, 6 and 10 are the flags, the answer count and the
        // additional count. The one answer is the PTR; all other records are additional.
        Assert.Equal(0x8400, U16(packet, 2));
        Assert.Equal(1, U16(packet, 6));
        int additional = U16(packet, 10);
        var records = new List<Record>();
        int offset = 12;
        for (int i = 0; i < 1 + additional; i++)
        {
            var name = ReadName(packet, ref offset);
            int type = U16(packet, offset), cls = U16(packet, offset + 2);
            // The 32-bit TTL is joined from two big-endian halves.
            uint ttl = (uint)(U16(packet, offset + 4) << 16 | U16(packet, offset + 6));
            int length = U16(packet, offset + 8);
            offset += 10;
            records.Add(new Record(name, type, cls, ttl, packet[offset..(offset + length)], offset));
            offset += length;
        }
        // Ending exactly at the packet length shows that no bytes are left over or missing.
        Assert.Equal(packet.Length, offset);
        Assert.All(records, r => Assert.Equal(120u, r.Ttl));

        var ptr = records[0];
        Assert.Equal((12, 1, "_cydaza-cam._tcp.local"), (ptr.Type, ptr.Class, ptr.Name));
        int at = ptr.DataOffset;
        Assert.Equal("CydaZa Cam (Studio PC #2)._cydaza-cam._tcp.local", ReadName(packet, ref at));

        var srv = records.Single(r => r.Type == 33);
        Assert.Equal(0x8001, srv.Class);
        // SRV data starts with priority and weight, so the port is at byte 4 and the target name
        // at byte 6.
        Assert.Equal(47731, U16(srv.Data, 4));
        at = srv.DataOffset + 6;
        // The space and the '#' each become '-', which is why two dashes appear together.
        Assert.Equal("Studio-PC--2.local", ReadName(packet, ref at));

        var txt = records.Single(r => r.Type == 16);
        var entries = new List<string>();
        // TXT data is a run of length-prefixed strings, so the loop steps by one length byte plus
        // that length.
        for (int i = 0; i < txt.Data.Length; i += 1 + txt.Data[i])
            entries.Add(Encoding.UTF8.GetString(txt.Data, i + 1, txt.Data[i]));
        Assert.Contains("id=abcd", entries);
        Assert.Contains("feat=screen", entries);
        Assert.Contains("name=Studio PC #2", entries);

        var a = records.Where(r => r.Type == 1).ToList();
        // Every additional record except the SRV and the TXT is an A record: a 4-byte address
        // under the host name.
        Assert.Equal(additional - 2, a.Count);
        Assert.All(a, r => Assert.Equal(("Studio-PC--2.local", 4), (r.Name, r.Data.Length)));
        // Only the first four local IPv4 addresses are published, in LocalIPv4's order.
        Assert.Equal(MdnsAdvertiser.LocalIPv4().Take(4).Select(ip => ip.GetAddressBytes()), a.Select(r => r.Data));
    }
}
