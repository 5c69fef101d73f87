/*
 * Advertises one TCP service over multicast DNS on IPv4. The constructor fixes the instance name,
 * host label, port and TXT pairs, and Start opens a single UDP socket and runs a background loop
 * on it. The loop answers matching queries and also multicasts the full record set on a timer.
 * BuildResponse assembles every packet from the PTR, SRV, TXT and A record writers, using
 * DnsWriter for big-endian fields and length-prefixed labels. Dispose multicasts a zero-TTL copy
 * of the same records, stops the loop and then releases the sockets.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace NorsaTec.Protocol;

/// <summary>
/// Tiny DNS-SD-over-multicast implementation.  Answers queries for
/// <c>_cydaza-cam._tcp.local</c> on UDP/5353 with PTR/SRV/TXT/A records.  No dependencies — if the port is already
/// occupied (Bonjour), we fall back to a random port and announce more often.
/// </summary>
public sealed class MdnsAdvertiser : IDisposable
{
    public const int MdnsPort = 5353;
    /// <summary>
    /// The standard mDNS IPv4 group, used both for the membership join and as the destination of
    /// every packet sent.
    /// </summary>
    private static readonly IPAddress MulticastV4 = IPAddress.Parse("224.0.0.251");

    private readonly string _instanceName;
    private readonly string _hostLabel;
    private readonly int _port;
    private readonly IReadOnlyDictionary<string, string> _txt;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Socket> _sockets = new();
    private Thread? _thread;
    private int _boundPort;

    /// <summary>
    /// Caller-supplied extraTxt entries are copied in after the defaults, so a matching key
    /// replaces the default value rather than adding a second entry.
    /// </summary>
    public MdnsAdvertiser(string computerName, int port, string deviceId, IReadOnlyDictionary<string, string>? extraTxt = null)
    {
        _instanceName = ProtocolConstants.InstanceName(computerName);
        // The SRV target and A owner name are built from this label and "local", so they depend on
        // the cleaned computer name, not the raw one.
        _hostLabel = SanitizeLabel(computerName);
        _port = port;
        var txt = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["txtvers"] = "1",
            ["proto"] = ProtocolConstants.ProtocolVersion.ToString(),
            ["name"] = computerName,
            ["id"] = deviceId,
            ["pair"] = "1",
            [ProtocolConstants.FeatureTxtKey] = ProtocolConstants.FeatureTxtValue,
        };
        if (extraTxt != null)
            foreach (var kv in extraTxt) txt[kv.Key] = kv.Value;
        _txt = txt;
    }

    public int BoundPort => _boundPort;
    public bool ListeningOnMdnsPort { get; private set; }

    /// <summary>
    /// Dots and backslashes in the instance name are escaped here only; the packet writers put the
    /// raw instance name into a single label, where a dot is ordinary data.
    /// </summary>
    public string InstanceFullName => $"{EscapeInstance(_instanceName)}.{ProtocolConstants.ServiceTypeDns}";

    public void Start()
    {
        // A second Start call does nothing. OpenSocket runs before the thread starts because Loop
        // reads _sockets[0] straight away.
        if (_thread != null) return;
        OpenSocket();
        _thread = new Thread(Loop) { IsBackground = true, Name = "CydaZa Cam mDNS" };
        _thread.Start();
    }

    public void Dispose()
    {
        // A record TTL of 0 tells listeners to drop their cached records. Send errors are ignored
        // so that shutdown always carries on.
        try
        {
            // Send a goodbye (TTL=0) announcement.
            var bye = BuildResponse(0);
            foreach (var s in _sockets)
            {
                try { s.SendTo(bye, new IPEndPoint(MulticastV4, MdnsPort)); } catch { }
            }
        }
        catch { }
        // Cancelling and then joining means Loop has exited, within about one 200 ms poll, before
        // its socket is disposed below.
        _cts.Cancel();
        _thread?.Join();
        foreach (var s in _sockets) s.Dispose();
        _cts.Dispose();
    }

    private void OpenSocket()
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Address reuse is set before Bind so that, where the OS allows it, this socket can share
        // port 5353 with another responder.
        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        try
        {
            s.Bind(new IPEndPoint(IPAddress.Any, MdnsPort));
            // A failure either to bind 5353 or to join the group lands in the catch block.
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(MulticastV4));
            ListeningOnMdnsPort = true;
            _boundPort = MdnsPort;
        }
        catch (SocketException)
        {
            s.Dispose();
            s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Port 0 lets the OS choose a free port. No group is joined here, so queries sent to
            // 5353 never reach this socket and only the timed announcements advertise the service.
            s.Bind(new IPEndPoint(IPAddress.Any, 0));
            _boundPort = ((IPEndPoint)s.LocalEndPoint!).Port;
            ListeningOnMdnsPort = false;
        }
        // Multicast packets leave with an IP TTL of 255.
        s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
        _sockets.Add(s);
    }

    private void Loop()
    {
        var buf = new byte[1500];
        var nextAnnounce = DateTime.UtcNow;
        // Each pass waits up to 200 ms (the Poll timeout is in microseconds) for a datagram and
        // then checks the announcement timer, so cancellation is noticed within about that delay.
        while (!_cts.IsCancellationRequested)
        {
            var s = _sockets[0];
            if (s.Poll(200_000, SelectMode.SelectRead))
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try { n = s.ReceiveFrom(buf, ref from); } catch { continue; }
                // Anything of 12 bytes or fewer cannot hold a DNS header plus a question. A
                // matching query gets the same 120-second record set as an announcement, multicast
                // rather than sent back to the asker.
                if (n > 12 && IsQuery(buf.AsSpan(0, n)) && QueryMatches(buf.AsSpan(0, n)))
                {
                    var resp = BuildResponse(120);
                    try { s.SendTo(resp, new IPEndPoint(MulticastV4, MdnsPort)); } catch { }
                }
            }
            // nextAnnounce starts at now, so the first announcement goes out on the first pass.
            if (DateTime.UtcNow >= nextAnnounce)
            {
                var announce = BuildResponse(120);
                try { s.SendTo(announce, new IPEndPoint(MulticastV4, MdnsPort)); } catch { }
                // The next announcement comes 8 s later when on port 5353 and 2 s later on the
                // fallback port.
                nextAnnounce = DateTime.UtcNow.AddSeconds(ListeningOnMdnsPort ? 8 : 2);
            }
        }
    }

    // -- Packet builders -----------------------------------------------------

    public byte[] BuildResponse(uint ttl)
    {
        // At most four local addresses are included, and each adds one A record.
        var addresses = LocalIPv4().Take(4).ToArray();
        var records = new DnsWriter();
        WritePtr(records, ttl);
        WriteSrv(records, ttl);
        WriteTxt(records, ttl);
        foreach (var a in addresses) WriteA(records, a, ttl);
        var rr = records.ToArray();

        var packet = new DnsWriter();
        // Header: ID 0, flags 0x8400 (response with the authoritative bit), no questions, one
        // answer. The PTR record is the answer.
        packet.U16(0); packet.U16(0x8400); packet.U16(0); packet.U16(1);
        // The additional count covers SRV, TXT and one A per address. For example, two addresses
        // give 4.
        packet.U16(0); packet.U16((ushort)(2 + addresses.Length));
        packet.Bytes(rr);
        return packet.ToArray();
    }

    private void WritePtr(DnsWriter packet, uint ttl)
    {
        packet.Name("_cydaza-cam", "_tcp", "local");
        // Type 12 is PTR and class 1 is IN, without the cache-flush bit that the other records
        // set.
        packet.U16(12); packet.U16(1); packet.U32(ttl);
        var rdata = new DnsWriter(); rdata.Name(_instanceName, "_cydaza-cam", "_tcp", "local");
        var data = rdata.ToArray();
        packet.U16((ushort)data.Length); packet.Bytes(data);
    }

    private void WriteSrv(DnsWriter packet, uint ttl)
    {
        packet.Name(_instanceName, "_cydaza-cam", "_tcp", "local");
        // Type 33 is SRV. Class 0x8001 is IN with the top cache-flush bit set.
        packet.U16(33); packet.U16(0x8001); packet.U32(ttl);
        var rdata = new DnsWriter(); rdata.Name(_hostLabel, "local");
        var data = rdata.ToArray();
        // RDLENGTH counts the three 16-bit fields (priority 0, weight 0, port) plus the encoded
        // target name.
        packet.U16((ushort)(6 + data.Length));
        packet.U16(0); packet.U16(0); packet.U16((ushort)_port);
        packet.Bytes(data);
    }

    private void WriteTxt(DnsWriter packet, uint ttl)
    {
        packet.Name(_instanceName, "_cydaza-cam", "_tcp", "local");
        // Type 16 is TXT.
        packet.U16(16); packet.U16(0x8001); packet.U32(ttl);
        var rdata = new DnsWriter();
        foreach (var kv in _txt)
        {
            var entry = $"{kv.Key}={kv.Value}";
            var bytes = Encoding.UTF8.GetBytes(entry);
            // Each string's length must fit in one prefix byte, so longer entries are cut to 255
            // bytes. For example, "txtvers=1" is written as 9 followed by its nine bytes.
            if (bytes.Length > 255) bytes = bytes.AsSpan(0, 255).ToArray();
            rdata.U8((byte)bytes.Length); rdata.Bytes(bytes);
        }
        var data = rdata.ToArray();
        packet.U16((ushort)data.Length); packet.Bytes(data);
    }

    private void WriteA(DnsWriter packet, IPAddress address, uint ttl)
    {
        packet.Name(_hostLabel, "local");
        // Type 1 is an A record, and its RDLENGTH is 4 for an IPv4 address.
        packet.U16(1); packet.U16(0x8001); packet.U32(ttl);
        var addr = address.GetAddressBytes();
        packet.U16((ushort)addr.Length); packet.Bytes(addr);
    }

    // -- Query parsing -------------------------------------------------------

    private static bool IsQuery(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 12) return false;
        var flags = (ushort)((packet[2] << 8) | packet[3]);
        // The top bit of the flags word is QR. When it is clear, the packet is a query.
        return (flags & 0x8000) == 0; // QR==0 -> query
    }

    /// <summary>
    /// Questions are read in order and the first name containing the service type or instance name,
    /// compared case-insensitively as a substring, gives true. A malformed name or a truncated
    /// question stops the scan with false.
    /// </summary>
    private bool QueryMatches(ReadOnlySpan<byte> packet)
    {
        var qdcount = (packet[4] << 8) | packet[5];
        int offset = 12;
        for (int i = 0; i < qdcount && offset < packet.Length; i++)
        {
            if (!TryReadName(packet, ref offset, out var name)) return false;
            if (offset + 4 > packet.Length) return false;
            offset += 4; // qtype + qclass
            if (name.Contains(ProtocolConstants.ServiceType, StringComparison.OrdinalIgnoreCase) ||
                name.Contains(_instanceName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Reads a possibly compressed DNS name. The caller's offset advances only through the inline
    /// part: past the terminating zero, or two bytes past the first pointer. Later labels are read
    /// at the pointer target without moving it.
    /// </summary>
    private static bool TryReadName(ReadOnlySpan<byte> packet, ref int offset, out string name)
    {
        var labels = new List<string>();
        int jumps = 0;
        bool jumped = false;
        int cursor = offset;
        // The counter rises on every label and every pointer, so a name needing more than 16 steps
        // is rejected. This also ends pointer loops.
        while (cursor < packet.Length && jumps++ < 16)
        {
            var len = packet[cursor];
            if (len == 0) { cursor++; if (!jumped) offset = cursor; name = string.Join('.', labels); return true; }
            if ((len & 0xC0) == 0xC0)
            {
                if (cursor + 1 >= packet.Length) break;
                if (!jumped) offset = cursor + 2;
                jumped = true;
                // The low six bits of the first byte plus the next byte form a 14-bit offset from
                // the start of the packet.
                cursor = ((len & 0x3F) << 8) | packet[cursor + 1];
                continue;
            }
            cursor++;
            if (cursor + len > packet.Length) break;
            labels.Add(Encoding.UTF8.GetString(packet.Slice(cursor, len)));
            cursor += len;
            if (!jumped) offset = cursor;
        }
        name = "";
        return false;
    }

    // -- Helpers -------------------------------------------------------------

    public static IEnumerable<IPAddress> LocalIPv4()
    {
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Only interfaces that are up and not loopback are used, and only their IPv4 unicast
            // addresses.
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var ua in ni.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(ua.Address)) continue;
                yield return ua.Address;
            }
        }
    }

    private static string SanitizeLabel(string value)
    {
        // Every character other than an ASCII letter, digit or hyphen becomes a hyphen, and edge
        // hyphens are trimmed. For example, "My PC.home" becomes "My-PC-home" and "***" becomes
        // empty, which then falls back to "pc". The result is capped at 63 characters, the DNS
        // label limit.
        var cleaned = new string(value.Select(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-' ? ch : '-').ToArray()).Trim('-');
        if (string.IsNullOrEmpty(cleaned)) cleaned = "pc";
        return cleaned.Length <= 63 ? cleaned : cleaned[..63];
    }

    private static string EscapeInstance(string value)
        => value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace(".", "\\.", StringComparison.Ordinal);

    // -- DNS writer ----------------------------------------------------------

    private sealed class DnsWriter
    {
        private readonly ByteWriter _writer = new(256);
        public void U8(byte value) => _writer.U8(value);

        public void U16(ushort value)
        {
            _writer.U8((byte)(value >> 8));
            _writer.U8((byte)value);
        }

        public void U32(uint value)
        {
            U16((ushort)(value >> 16));
            U16((ushort)value);
        }

        public void Bytes(ReadOnlySpan<byte> value) => _writer.Bytes(value);

        /// <summary>
        /// Writes each label as a length byte and at most 63 UTF-8 bytes, then a zero byte. No
        /// compression pointers are ever emitted.
        /// </summary>
        public void Name(params string[] labels)
        {
            foreach (var label in labels)
            {
                var b = Encoding.UTF8.GetBytes(label);
                if (b.Length > 63) b = b.AsSpan(0, 63).ToArray();
                U8((byte)b.Length);
                Bytes(b);
            }
            U8(0);
        }

        public byte[] ToArray() => _writer.ToArray();
    }
}
