/*
 * Opens an authenticated connection to the Server, trying first the address that last worked for
 * this fingerprint. It then sends a hello carrying the machine id and capabilities, and waits for
 * one reply. Until the reply is checked, no ServerClient owns the stream, so every failure
 * disposes it before rethrowing. A reply other than welcome becomes an
 * UnauthorizedAccessException. A welcome records the working address, may adopt advertised
 * addresses into the config, and hands the stream to a new ServerClient with its heartbeat
 * settings.
 */
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Text.Json;
using EvvoTix.Poc.Session.Ice;

namespace EvvoTix.Poc.Session;

sealed partial class ServerClient
{
    public static async Task<ServerClient> ConnectAsync(ClientConfig cfg, DeviceIdentity me,
        CancellationToken ct, string? machineId = null, string[]? caps = null,
        (TimeSpan Interval, TimeSpan DeadAfter)? heartbeat = null)
    {
        caps ??= DefaultCaps();
        var (ssl, address) = await OpenAsync(Ordered(cfg.Addresses, cfg.ServerFingerprint), cfg.ServerFingerprint, me, ct)
            .ConfigureAwait(false);
        var fs = new FrameStream(ssl);
        machineId ??= MachineId.For(cfg.ServerFingerprint);
        var computer = ComputerName.Sanitize(ReportedComputerName);
        var twinCat = ReportTwinCat;
        JsonElement welcome;
        try
        {
            // Empty computer names and a false twinCat are left out of the hello, so four message
            // shapes cover the combinations; an empty name with twinCat set sends only type, id,
            // caps and twinCat.
            await (computer.Length > 0 && twinCat
                ? fs.WriteJsonAsync(new { type = "hello", id = machineId, caps, computer, twinCat }, ct)
                : computer.Length > 0 ? fs.WriteJsonAsync(new { type = "hello", id = machineId, caps, computer }, ct)
                : twinCat ? fs.WriteJsonAsync(new { type = "hello", id = machineId, caps, twinCat }, ct)
                : fs.WriteJsonAsync(new { type = "hello", id = machineId, caps }, ct)).ConfigureAwait(false);
            welcome = await fs.ReadJsonAsync(ct).ConfigureAwait(false)
                ?? throw new IOException("Server bağlantıyı kapattı.");
        }
        catch
        {
            // No ServerClient will own the stream, so it is closed here too.
            await fs.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        if (Json.Str(welcome, "type") != "welcome")
        {
            await fs.DisposeAsync().ConfigureAwait(false);
            throw new UnauthorizedAccessException("Server bu cihazı tanımıyor: " + Json.Str(welcome, "message"));
        }
        // Recorded only after a welcome, so Ordered puts this address first on the next connect to
        // the same fingerprint.
        s_lastGood[cfg.ServerFingerprint] = address;

        // Pool refresh: the Welcome may carry the server's CURRENT advertised addresses
        // (LAN/WAN/alternates). Adopt them into the persisted config.
        if (welcome.TryGetProperty("addresses", out var adv) && adv.ValueKind == JsonValueKind.Array)
        {
            var fresh = cfg.WithAdvertised(adv.EnumerateArray()
                .Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!));
            // Saved and adopted only when WithAdvertised returned a new instance; a failed save
            // still leaves the new pool in use for this client.
            if (!ReferenceEquals(fresh, cfg))
            {
                try { fresh.Save(); } catch (IOException) { /* pool still effective in-memory this run */ }
                cfg = fresh;
            }
        }

        // Viewers do not need outgoing permission; the flag matters for two-role hosts.
        var canConnect = Json.Str(welcome, "role") == "viewer"
            || (welcome.TryGetProperty("outgoing", out var o) && o.ValueKind == JsonValueKind.True);
        // With no heartbeat pair given, the defaults of a 20 second ping and a 65 second silence
        // budget apply.
        var (interval, deadAfter) = heartbeat ?? (DefaultHeartbeatInterval, DefaultDeadAfter);
        return new ServerClient(fs, cfg, Json.Str(welcome, "id"), Json.Str(welcome, "name"), address,
            interval, deadAfter)
        { StunPort = Json.Int(welcome, "stunPort"), Caps = caps, CanConnect = canConnect };
    }
}
