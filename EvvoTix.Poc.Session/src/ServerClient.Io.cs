using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using EvvoTix.Poc.Session.Ice;

namespace EvvoTix.Poc.Session;

/// <summary>Signals, request/reply, and the roster operations of <see cref="ServerClient"/>.</summary>
sealed partial class ServerClient
{
    /// <summary>The server this connection terminates.</summary>
    public ClientConfig Config { get; }
    /// <summary>This client's id, as the Server recorded it at <c>enroll</c>.</summary>
    public string DeviceId { get; }
    /// <summary>The name the Server recorded, for display only.</summary>
    public string Name { get; }

    /// <summary>This client's capability wire names as offered in the Hello — one list per
    /// CONNECTION.</summary>
    public IReadOnlyList<string> Caps { get; private init; } = Array.Empty<string>();
    /// <summary>The address this connection terminates at — the address that worked, which is what a
    /// listener's routing key and operator display should record.</summary>
    public string ConnectedAddress { get; }

    /// <summary>STUN port from Welcome (0 = none advertised).</summary>
    public int StunPort { get; private init; }

    /// <summary>Whether this client may open outgoing sessions, from the Welcome.</summary>
    public bool CanConnect { get; private init; }

    /// <summary>STUN wire addresses offered to peers for setup signalling.</summary>
    public IReadOnlyList<string> ServerStun
    {
        get
        {
            // Zero or negative means the server offered no STUN, so there is nothing to offer.
            if (StunPort <= 0) return Array.Empty<string>();
            var host = Tls.SplitAddress(ConnectedAddress).Host;
            // A Server reached on loopback would hand a remote peer ITS OWN loopback STUN;
            // advertise nothing and let peers fall back to the relay. An IPv6 literal is
            // bracketed for the URI.
            if (System.Net.IPAddress.TryParse(host, out var ip) && System.Net.IPAddress.IsLoopback(ip))
                return Array.Empty<string>();
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                return Array.Empty<string>();
            // For example, host fe80::1 and port 3478 give stun:[fe80::1]:3478.
            return new[] { "stun:" + (host.Contains(':') ? "[" + host + "]" : host) + ":" + StunPort };
        }
    }

    public ChannelReader<IceSignal> Signals(string sessionId) =>
        SignalChannel(sessionId)?.Reader ?? throw new InvalidOperationException("çok fazla eşzamanlı oturum kurulumu");

    /// <summary>
    /// Count and GetOrAdd are separate steps, so concurrent setups can go slightly past the cap. An
    /// existing session always gets its channel back.
    /// </summary>
    Channel<IceSignal>? SignalChannel(string sid) =>
        _signals.TryGetValue(sid, out var c) ? c
        : _signals.Count < MaxSignalSessions
            ? _signals.GetOrAdd(sid, _ => Channel.CreateBounded<IceSignal>(new BoundedChannelOptions(256)
            {
                FullMode = BoundedChannelFullMode.DropWrite
            }))
            : null;

    public void EndSignals(string sessionId)
    {
        // Completing the writer ends the consumer's read loop and frees one of the
        // MaxSignalSessions slots.
        if (_signals.TryRemove(sessionId, out var c)) c.Writer.TryComplete();
    }

    /// <summary>One message on one session's channel. The server FORWARDS it; nothing between
    /// the two clients reads it.</summary>
    public Task SendSignalAsync(string sessionId, IceSignal s, CancellationToken ct)
        => _fs.WriteJsonAsync(new { type = "signal", session = sessionId, data = s.ToWire() }, ct);

    /// <summary>The next reply routed by the reader, within 15 seconds; an <c>error</c> reply or
    /// one of another type throws.</summary>
    async Task<JsonElement> ReplyAsync(string expected, CancellationToken ct)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(TimeSpan.FromSeconds(15));
        var reply = await _inbox.Reader.ReadAsync(wait.Token).ConfigureAwait(false);
        if (Json.Str(reply, "type") == "error")
            throw new InvalidOperationException(Json.Str(reply, "message"));
        if (Json.Str(reply, "type") != expected)
            throw new InvalidDataException("beklenmeyen yanıt: " + Json.Str(reply, "type"));
        return reply;
    }

    /// <summary>One request at a time: stale replies are dropped, the message is sent, and its
    /// reply awaited.</summary>
    async Task<JsonElement> RequestAsync(object message, string expected, CancellationToken ct)
    {
        await _request.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Drains replies left behind by an earlier request that timed out, so they are not
            // taken as this request's reply.
            while (_inbox.Reader.TryRead(out _)) { }
            await _fs.WriteJsonAsync(message, ct).ConfigureAwait(false);
            return await ReplyAsync(expected, ct).ConfigureAwait(false);
        }
        finally
        {
            _request.Release();
        }
    }

    public async Task<List<HostEntry>> ListHostsAsync(CancellationToken ct)
    {
        var reply = await RequestAsync(new { type = "list" }, "hosts", ct).ConfigureAwait(false);
        return reply.GetProperty("hosts").EnumerateArray().Select(h =>
        {
            var id = Json.Str(h, "id");
            var name = Json.Str(h, "display");
            var fingerprint = Json.Str(h, "fingerprint");
            var computer = Json.Str(h, "name");
            var alias = Json.Str(h, "alias");
            // An empty alias turns into null, so HostEntry.Secondary and callers have a single "no
            // alias" case.
            return new HostEntry(id, name, fingerprint, computer, alias is { Length: > 0 } ? alias : null,
                Json.Bool(h, "console"));
        }).ToList();
    }

    public async Task<string> BindConsoleAsync(ConsoleBinding binding, CancellationToken ct)
        => Json.Str(await RequestAsync(new { type = "console-bind", binding = binding.ToJson() }, "console-bind-ok", ct)
            .ConfigureAwait(false), "console");

    public Task SendPresenceAsync(string display, CancellationToken ct)
        => _fs.WriteJsonAsync(new { type = "presence", display }, ct);

    public async Task<string?> SetAliasAsync(string? alias, CancellationToken ct)
    {
        var set = Json.Str(await RequestAsync(new { type = "set-alias", alias = alias ?? "" }, "alias-ok", ct)
            .ConfigureAwait(false), "alias");
        // An empty alias from the server means it was cleared, reported as null.
        return set is { Length: > 0 } ? set : null;
    }

    /// <summary>A host in the Server's roster.</summary>
    public sealed record HostEntry(string Id, string Name, string Fingerprint, string Computer = "",
        string? Alias = null, bool Login = false)
    {
        /// <summary>The computer name, shown beside an alias when it differs from the name.</summary>
        public string Secondary =>
            Alias is { Length: > 0 } && Computer.Length > 0 && Computer != Name ? Computer : "";
    }
}
