using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Minimal STUN server (RFC 5389). Each Binding Request gets one answer with the attributes
/// XOR-MAPPED-ADDRESS, SOFTWARE and FINGERPRINT.
/// There is no MESSAGE-INTEGRITY, no long-term authentication and no realm.
/// It reflects the source transport address as seen after NAT, which is the candidate the
/// other side should try.
/// </summary>
public sealed class StunResponder : IAsyncDisposable
{
    public const int DefaultPort = 3478;
    private const uint MagicCookie = 0x2112A442;
    private const ushort BindingRequest = 0x0001, BindingSuccess = 0x0101;
    private const ushort AttrXorMappedAddress = 0x0020, AttrSoftware = 0x8022, AttrFingerprint = 0x8028;

    private readonly List<UdpClient> _sockets = [];
    private readonly List<Task> _loops = [];
    private readonly CancellationTokenSource _cts = new();
    private readonly DiagLog? _log;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (long Sec, int N)> _rate = new();
    public int MaxPerIpPerSecond { get; init; } = 20;
    public long Answered; // interlocked

    public StunResponder(DiagLog? log = null) => _log = log;

    public IReadOnlyList<IPEndPoint> Endpoints => _sockets.Select(s => (IPEndPoint)s.Client.LocalEndPoint!).ToList();

    public void Start(IEnumerable<IPEndPoint> endpoints)
    {
        foreach (IPEndPoint ep in endpoints)
        {
            UdpClient u = new(ep.AddressFamily);
            // Without SIO_UDP_CONNRESET, an ICMP port-unreachable caused by an earlier reply
            // makes the next receive fail with a connection reset.
            if (OperatingSystem.IsWindows()) u.Client.IOControl(-1744830452 /*SIO_UDP_CONNRESET*/, new byte[4], null);
            u.Client.Bind(ep);
            _sockets.Add(u);
            _loops.Add(Task.Run(() => Loop(u)));
            _log?.Event("stun.started", ("endpoint", u.Client.LocalEndPoint));
        }
    }

    private async Task Loop(UdpClient u)
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await u.ReceiveAsync(_cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }

            byte[]? reply = BuildResponse(r.Buffer, r.RemoteEndPoint);
            if (reply is null) continue;
            // The rate check runs only after a request has parsed as a valid Binding Request, so
            // malformed datagrams never consume a sender's per-second budget.
            if (!Allow(r.RemoteEndPoint.Address)) continue;
            try
            {
                await u.SendAsync(reply, r.RemoteEndPoint, _cts.Token).ConfigureAwait(false);
                Interlocked.Increment(ref Answered);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException) { /* ICMP-close etc. */ }
        }
    }

    private bool Allow(IPAddress ip)
    {
        long sec = Environment.TickCount64 / 1000;
        var k = ip.ToString();
        // One bucket per source IP per whole second of TickCount64: the count resets to 1 when the
        // second changes and otherwise increments, so the 21st request in a second is refused with
        // the default limit of 20.
        var v = _rate.AddOrUpdate(k, _ => (sec, 1), (_, o) => o.Sec == sec ? (sec, o.N + 1) : (sec, 1));
        // Evict stale buckets once the table grows large.
        if (_rate.Count > 10000) foreach (var kv in _rate) if (kv.Value.Sec < sec - 5) _rate.TryRemove(kv);
        return v.N <= MaxPerIpPerSecond;
    }

    // ---- Pure logic ----

    public static byte[]? BuildResponse(ReadOnlySpan<byte> req, IPEndPoint from)
    {
        // Requests are accepted only if they are at least a 20-byte STUN header and no larger than
        // 548 bytes; anything else is dropped without a reply.
        if (req.Length < 20 || req.Length > 548) return null;               // STUN MTU tavanı
        if ((req[0] & 0xC0) != 0) return null;                              // RFC 5389: first two bits are zero
        ushort type = BinaryPrimitives.ReadUInt16BigEndian(req);
        ushort len = BinaryPrimitives.ReadUInt16BigEndian(req.Slice(2));
        if (type != BindingRequest || BinaryPrimitives.ReadUInt32BigEndian(req.Slice(4)) != MagicCookie) return null;
        // The attribute block length must match the datagram.
        if (len % 4 != 0 || 20 + len != req.Length) return null;
        var txid = req.Slice(8, 12);

        // IPv4-mapped IPv6 sources are reported as plain IPv4 so the family byte and the address
        // length agree.
        byte[] addr = from.Address switch
        {
            { IsIPv4MappedToIPv6: true } a => a.MapToIPv4().GetAddressBytes(),
            var a => a.GetAddressBytes(),
        };
        int family = addr.Length == 4 ? 0x01 : 0x02;

        // Build the body without FINGERPRINT, compute the CRC, then write FINGERPRINT
        // at the end (the CRC covers the message up to the FINGERPRINT attribute).
        int xorMappedLen = 4 + addr.Length;
        var software = "EvvoTix"u8;
        // Attribute values are padded to a 4-byte boundary while the length field keeps the
        // unpadded size: "EvvoTix" is 10 bytes, written with length 10 and occupying 12.
        int softwareLen = software.Length + 3 & ~3; // padding dahil
        // For an IPv4 caller this is 12 + 16 + 8 = 36 attribute bytes, giving a 56-byte message;
        // for IPv6 it is 24 + 16 + 8 = 48 attribute bytes, giving a 68-byte message.
        int totalAttrs = (4 + xorMappedLen) + (4 + softwareLen) + (4 + 4); // FINGERPRINT = 8
        var msg = new byte[20 + totalAttrs];
        BinaryPrimitives.WriteUInt16BigEndian(msg, BindingSuccess);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(2), (ushort)totalAttrs);
        BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(4), MagicCookie);
        txid.CopyTo(msg.AsSpan(8));

        int o = 20;
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(o), AttrXorMappedAddress);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(o + 2), (ushort)xorMappedLen);
        msg[o + 4] = 0;
        msg[o + 5] = (byte)family;
        // The port is XORed with the upper 16 bits of the magic cookie (0x2112).
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(o + 6), (ushort)(from.Port ^ (int)(MagicCookie >> 16)));
        // msg[4..] holds the magic cookie followed by the transaction ID, so IPv4 addresses are
        // XORed with the cookie alone and IPv6 addresses with the cookie plus the transaction ID.
        for (int i = 0; i < addr.Length; i++) msg[o + 8 + i] = (byte)(addr[i] ^ msg[4 + i]);
        o += 4 + xorMappedLen;

        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(o), AttrSoftware);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(o + 2), (ushort)software.Length);
        software.CopyTo(msg.AsSpan(o + 4));
        o += 4 + softwareLen;

        // FINGERPRINT: CRC32 of the message before this attribute, XOR 0x5354554E.
        // The header length already counts the FINGERPRINT attribute.
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(o), AttrFingerprint);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(o + 2), 4);
        // The CRC covers everything before the FINGERPRINT attribute, but it is computed after the
        // header length written above already includes the FINGERPRINT bytes, so the header must not
        // be changed once this has run.
        uint crc = Crc32(msg.AsSpan(0, o)) ^ 0x5354554E;
        BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(o + 4), crc);
        return msg;
    }

    /// <summary>Returns the XOR-MAPPED-ADDRESS contained in the response (null if not present).</summary>
    public static IPEndPoint? ParseMappedAddress(ReadOnlySpan<byte> resp)
    {
        if (resp.Length < 20 || BinaryPrimitives.ReadUInt16BigEndian(resp) != BindingSuccess) return null;
        int o = 20;
        while (o + 4 <= resp.Length)
        {
            ushort t = BinaryPrimitives.ReadUInt16BigEndian(resp.Slice(o));
            ushort l = BinaryPrimitives.ReadUInt16BigEndian(resp.Slice(o + 2));
            if (t == AttrXorMappedAddress && l >= 8)
            {
                // XORing with the upper half of the magic cookie again undoes what BuildResponse
                // applied to the port.
                int port = BinaryPrimitives.ReadUInt16BigEndian(resp.Slice(o + 6)) ^ (int)(MagicCookie >> 16);
                int fam = resp[o + 5];
                // Any family value other than 1 is treated as IPv6.
                int size = fam == 1 ? 4 : 16;
                var addr = new byte[size];
                // The address bytes are read without checking that o + 8 + size fits in the
                // buffer, so a truncated attribute throws an exception instead of returning null.
                for (int i = 0; i < size; i++) addr[i] = (byte)(resp[o + 8 + i] ^ resp[4 + i]);
                return new IPEndPoint(new IPAddress(addr), port);
            }
            // Advances past the attribute including its padding, e.g. a length of 10 moves forward
            // 4 + 12 bytes.
            o += 4 + (l + 3 & ~3);
        }
        return null;
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        // This builds the table for the reflected CRC-32 polynomial 0xEDB88320, the CRC used by
        // the STUN FINGERPRINT attribute.
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ c >> 1 : c >> 1;
        return c;
    }).ToArray();
    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint c = 0xFFFFFFFFu;
        foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ c >> 8;
        return c ^ 0xFFFFFFFFu;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling and disposing the sockets first unblocks the pending ReceiveAsync calls, so
        // the loops can be awaited afterwards without hanging.
        _cts.Cancel();
        foreach (var u in _sockets) u.Dispose();
        foreach (var t in _loops) { try { await t.ConfigureAwait(false); } catch (Exception) { } }
        _cts.Dispose();
    }
}
