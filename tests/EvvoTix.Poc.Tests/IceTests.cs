/*
 * Tests the direct ICE transport between paired peers: setting it up through the server, falling
 * back to the relay when the host lacks the capability or no candidate pair forms, releasing links
 * on cancellation, and the server's own STUN responder. Each test builds peers through PeerPair or
 * ServerHarness and then reads the chosen transport's Kind, Path and FallbackReason. The last test
 * builds a STUN binding request by hand and decodes the XOR-mapped address from the reply.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using EvvoTix.Poc.Session;
using EvvoTix.Poc.Session.Ice;

namespace EvvoTix.Poc.Tests;

public class IceTests
{
    [Fact]
    public async Task Paired_peers_set_up_ice_through_the_server_and_run_the_session_over_it()
    {
        Assert.True(IceLink.Available);
        await using var p = await new PeerPair().OpenAsync(ice: new IceOptions());
        // Both ends of the chosen path must be loopback addresses with ports, so the pair formed
        // between local candidates.
        Assert.Equal("direct", p.HostTransport.Kind);
        Assert.Matches(@"^127\.0\.0\.1:\d+ ↔ 127\.0\.0\.1:\d+$", p.HostTransport.Path);
        Assert.Equal(p.Host.Sas, p.Viewer.Sas);

        var cmd = new TaskCompletionSource<HostCommand>();
        p.Host.CommandReceived += c => cmd.TrySetResult(c);
        Assert.True(await p.Viewer.TrySendCommandAsync(new HostCommand(HostCommands.Cursor, 0), default));
        Assert.Equal(HostCommands.Cursor, (await cmd.Task.WaitAsync(TimeSpan.FromSeconds(20))).Op);
        // Bigger than one data channel message: the stream splits and joins it.
        var offer = new ClipboardSync.Offer { Text = new string('x', DataChannelStream.MaxMessage * 3) };
        using var dir = new TempDir();
        using var rx = new ClipboardReceiver(dir.Path);
        p.Viewer.ClipboardIn = rx;
        var got = new TaskCompletionSource<ClipboardDelivery>();
        rx.Completed += d => got.TrySetResult(d);
        Assert.True(await p.Host.SendClipboardAsync(offer, null, default));
        Assert.Equal(offer.Text, (await got.Task.WaitAsync(TimeSpan.FromSeconds(20))).Text);
    }

    [Fact]
    public async Task A_host_without_ice1_gets_the_relay_at_once()
    {
        // The host's capability list leaves out ice1, so the relay is chosen without any ICE
        // attempt.
        await using var p = await new PeerPair().OpenAsync(ice: new IceOptions(), hostCaps: ["clip1", "clip2"]);
        Assert.Equal("relay", p.HostTransport.Kind);
        Assert.Equal("bu uç doğrudan bağlantı bildirmedi", p.HostTransport.FallbackReason);
    }

    [Fact]
    public async Task Filtered_out_candidates_leave_no_path_and_both_sides_fall_back_to_the_relay()
    {
        // Each candidate line is passed through the filter. With this filter the test expects no
        // usable pair, and the one-second ConnectTimeout bounds the wait before the sides fall
        // back.
        var ice = new IceOptions { ConnectTimeout = TimeSpan.FromSeconds(1), CandidateFilter = c => !c.Contains(" TCP ") };
        await using var p = await new PeerPair().OpenAsync(ice: ice);
        Assert.Equal("relay", p.HostTransport.Kind);
        Assert.Equal("viewer aktarmaya geçti", p.HostTransport.FallbackReason);
        Assert.Contains("transport.fallback", File.ReadAllText(p.Server.Log.FilePath));
    }

    [Fact]
    public async Task Cancelling_either_side_while_it_waits_for_the_direct_channel_releases_its_link()
    {
        // Reads the private static s_pcs collection so the live link count can be compared before
        // and after cancellation.
        var links = (System.Collections.ICollection)typeof(IceLink)
            .GetField("s_pcs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        int before = links.Count;
        await using var h = new ServerHarness();
        var (host, hostMe, viewer, viewerMe) = await h.PairAsync();
        await using var _h = host; await using var _v = viewer;
        var incoming = new TaskCompletionSource<System.Text.Json.JsonElement>();
        host.Incoming += m => incoming.TrySetResult(m);
        // No candidate leaves either side, so both wait until they are cancelled.
        var ice = new IceOptions { ConnectTimeout = TimeSpan.FromMinutes(1), CandidateFilter = _ => false };
        var ticket = await viewer.RequestSessionAsync(host.DeviceId, control: true, default);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // The host side is started without awaiting, so it and the viewer wait on the same
        // two-second token at once.
        var hostSide = SessionTransport.HostAcceptAsync(host, hostMe, ServerClient.TicketFromIncoming(await incoming.Task), ice, h.Log, cts.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SessionTransport.ViewerOpenAsync(viewer, viewerMe, ticket, ice, h.Log, cts.Token));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => hostSide);
        Assert.Equal(before, links.Count);
    }

    [Fact]
    public async Task The_servers_stun_port_answers_a_binding_request_with_the_mapped_address()
    {
        await using var h = new ServerHarness(new ServerOptions { StunPort = 0 });
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Builds a 20-byte STUN header: message type 0x0001 (binding request), zero body length,
        // the magic cookie at offset 4 and a random 12-byte transaction id at offset 8.
        var req = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(req, 0x0001);
        BinaryPrimitives.WriteUInt32BigEndian(req.AsSpan(4), 0x2112A442);
        Random.Shared.NextBytes(req.AsSpan(8, 12));
        await udp.SendAsync(req, new IPEndPoint(IPAddress.Loopback, h.Server.StunPort));
        var r = (await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10))).Buffer;

        // 0x0101 is a binding success response, and it must echo the request's transaction id.
        Assert.Equal(0x0101, BinaryPrimitives.ReadUInt16BigEndian(r));
        Assert.Equal(req.AsSpan(8, 12).ToArray(), r.AsSpan(8, 12).ToArray());
        // Walks the attributes from the end of the header until type 0x0020 (XOR-MAPPED-ADDRESS).
        // Each attribute is a 4-byte header plus a value padded to 4 bytes, so a length of 5
        // advances 4 + 8 = 12.
        int at = 20;
        while (BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(at)) != 0x0020)
            at += 4 + ((BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(at + 2)) + 3) & ~3);
        // The port follows the 4-byte attribute header, a reserved byte and the family byte, and
        // is XORed with the cookie's top 16 bits.
        int port = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(at + 6)) ^ 0x2112;
        // The IPv4 address is XORed byte by byte with the cookie, taken from request bytes 4 to 7.
        var addr = new IPAddress(r.AsSpan(at + 8, 4).ToArray().Select((b, i) => (byte)(b ^ req[4 + i])).ToArray());
        // Over loopback nothing translates the address, so the mapped address is the client's own
        // socket address.
        Assert.Equal((IPEndPoint)udp.Client.LocalEndPoint!, new IPEndPoint(addr, port));
        Assert.Equal(1, h.Server.StunAnswered);
    }
}
