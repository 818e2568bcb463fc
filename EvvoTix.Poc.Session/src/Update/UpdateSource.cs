/*
 * Fetches updates from the server by opening a fresh connection for each operation. Every
 * operation sends one JSON request of type "update" with an action, reads a JSON reply, turns an
 * "error" reply into an exception, and disposes the stream in a finally block. A check call stores
 * the latest offer or the reason no update is available, for callers to read afterwards. A
 * download call streams chunk frames into a caller-supplied sink, starting at the offset the
 * server confirms, and returns the package signature after the closing message.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace EvvoTix.Poc.Session.Update;

public static class UpdateProtocol
{
    public const string Type = "update";

    public const string UrlPrefix = "beltaro-server:";

    /// <summary>
    /// 60 * 1024 = 61,440 bytes.
    /// </summary>
    public const int ChunkSize = 60 * 1024;
    public const int MaxConcurrentDownloads = 2;

    /// <summary>Her çerçeveden sonra bu kadar sn veri gelmezse indirme düşmüş sayılır.</summary>
    public static TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(60);
}

/// <summary>Güncellemeyi sunucudan alan kaynak.</summary>
public sealed class ServerUpdateSource : IUpdateSource
{
    private readonly ClientConfig _config; private readonly DeviceIdentity _me;
    public ServerUpdateSource(ClientConfig config, DeviceIdentity me, string? preferredAddress = null)
    { _config = config; _me = me; _preferredAddress = preferredAddress; }

    public string AllowedPrefix => UpdateProtocol.UrlPrefix;
    public string? Installed { get; init; }
    public bool UserRequested { get; init; }

    /// <summary>Sunucunun son "güncelleme yok" gerekçesi; yoksa null.</summary>
    public string? LastUnavailable { get; private set; }

    /// <summary>Son teklifin bilgisi (mod, kritik mi, bakım modu, teklif kimliği).</summary>
    public OfferInfo? LastOffer { get; private set; }
    public sealed record OfferInfo(OfferMode Mode, bool Critical, bool Maintenance, string Id);

    public async Task<(byte[] ManifestJson, byte[] Signature)?> GetManifestAsync(CancellationToken ct)
    {
        // A null Installed value is sent as an empty string.
        var fs = await OpenAsync(new { type = UpdateProtocol.Type, action = "check",
            installed = Installed ?? "", userRequested = UserRequested }, ct).ConfigureAwait(false);
        try
        {
            var r = await fs.ReadJsonAsync(ct).ConfigureAwait(false)
                ?? throw new IOException("Server güncelleme yanıtı vermedi.");
            ThrowIfError(r);
            if (Json.Str(r, "type") != "update-info")
                throw new InvalidDataException("beklenmeyen yanıt: " + Json.Str(r, "type"));
            // Cleared before the availability test so that a reason from an earlier check does not
            // survive a later successful one.
            LastUnavailable = null;
            if (!Json.Bool(r, "available"))
            {
                LastOffer = null;
                // An empty reason is stored as null, so LastUnavailable stays null unless the
                // server actually gave some text.
                var why = Json.Str(r, "reason"); LastUnavailable = why.Length > 0 ? why : null;
                return null;
            }
            // When "mode" is missing, the offer defaults to Offer. When it is present but
            // unrecognised, ParseMode turns it into None.
            LastOffer = new OfferInfo(
                r.TryGetProperty("mode", out _) ? UpdatePush.ParseMode(Json.Str(r, "mode")) : OfferMode.Offer,
                Json.Bool(r, "critical"), Json.Bool(r, "maintenance"), Json.Str(r, "offer"));
            byte[] m, s;
            try
            {
                // Bad base64 in either field is rethrown as InvalidDataException, so callers see a
                // data error rather than a FormatException.
                m = Convert.FromBase64String(Json.Str(r, "manifest"));
                s = Convert.FromBase64String(Json.Str(r, "signature"));
            }
            catch (FormatException ex) { throw new InvalidDataException("manifest kodlaması bozuk", ex); }
            return (m, s);
        }
        finally { if (fs != null) await fs.DisposeAsync(); }
    }

    /// <summary>Önce denenecek sunucu adresi.</summary>
    private string? _preferredAddress;

    /// <summary>Önce tercih edilen sunucuyu, sonra diğerlerini dener.</summary>
    private async Task<FrameStream> OpenAsync(object first, CancellationToken ct)
    {
        // If the addresses are [A, B, C] and B is preferred, they are tried as B, A, C. A
        // preferred address that is not in the configuration is ignored, and the configured order
        // is used unchanged.
        IEnumerable<string> order = _preferredAddress != null && _config.Addresses.Contains(_preferredAddress)
            ? new[] { _preferredAddress }.Concat(_config.Addresses.Where(a => a != _preferredAddress))
            : _config.Addresses;
        var (ssl, _) = await ServerClient.OpenAsync(order, _config.ServerFingerprint, _me, ct).ConfigureAwait(false);
        var fs = new FrameStream(ssl);
        // If the first request cannot be written, the stream is disposed before the exception is
        // rethrown, so a caller only ever gets a stream whose request has already been sent.
        try { await fs.WriteJsonAsync(first, ct).ConfigureAwait(false); return fs; }
        catch { await fs.DisposeAsync().ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// Paketi indirir ve paket imzasını döner.
    /// <paramref name="sink"/> dosyayı sunucunun bildirdiği konumdan açar.
    /// </summary>
    public async Task<byte[]> DownloadAsync(UpdateManifest m, long offset,
        Func<long, Stream> sink, IProgress<double> progress, CancellationToken ct)
    {
        var fs = await OpenAsync(new { type = UpdateProtocol.Type, action = "download",
            sequence = m.Sequence, offset, userRequested = UserRequested }, ct).ConfigureAwait(false);
        try
        {
            var r = await fs.ReadJsonAsync(ct).ConfigureAwait(false)
                ?? throw new IOException("Server paket göndermedi.");
            ThrowIfError(r);
            if (Json.Str(r, "type") != "update-file")
                throw new InvalidDataException("beklenmeyen yanıt: " + Json.Str(r, "type"));
            // A missing or non-integer size becomes -1. The size must then equal the manifest's
            // SetupSize exactly, or the download stops before any data is written.
            long size = r.TryGetProperty("size", out var sz) && sz.TryGetInt64(out long s) ? s : -1;
            if (size != m.SetupSize)
                throw new InvalidDataException($"Server'daki paket manifestle uyuşmuyor ({size} / {m.SetupSize})");
            byte[] sig;
            try { sig = Convert.FromBase64String(Json.Str(r, "packageSignature")); }
            catch (FormatException ex) { throw new InvalidDataException("paket imzası kodlaması bozuk", ex); }
            // The server may restart earlier than the requested offset, but never later and never
            // past the size. If 5000 is requested, a reply of 4096 opens the sink at 4096, while a
            // reply of 6000 is rejected. A reply with no offset restarts from 0.
            long at = r.TryGetProperty("offset", out var o) && o.TryGetInt64(out long g) ? g : 0;
            if (at < 0 || at > offset || at > size)
                throw new InvalidDataException("Server geçersiz konumdan gönderiyor");
            var dst = sink(at);
            long total = at;
            while (total < size)
            {
                (FrameType T, byte[] Payload)? f;
                // A new linked token is created for each frame, so StallTimeout limits the gap
                // between frames, not the whole download. A slow but steady transfer is not cut
                // off.
                using (var guard = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    guard.CancelAfter(UpdateProtocol.StallTimeout);
                    // If only the stall guard fired, the cancellation becomes an IOException that
                    // gives the byte count so far. A cancellation from the caller's own token
                    // propagates unchanged.
                    try { f = await fs.ReadAsync(guard.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    { throw new IOException($"indirme durdu: {UpdateProtocol.StallTimeout.TotalSeconds:0} sn veri gelmedi ({total} / {size})"); }
                }
                // A null frame means the stream ended before all the declared bytes arrived.
                if (f == null) throw new IOException($"indirme yarıda kesildi ({total} / {size})");
                if (f.Value.T != FrameType.UpdateChunk)
                    throw new InvalidDataException("beklenmeyen çerçeve: " + f.Value.T);
                total += f.Value.Payload.Length;
                // The overrun check runs before the write, so a chunk that would exceed the size
                // never reaches the sink.
                if (total > size) throw new InvalidDataException("paket beklenenden büyük");
                await dst.WriteAsync(f.Value.Payload, ct).ConfigureAwait(false);
                // For example, 30,720 of 61,440 bytes reports 0.5. With a size of 0 the loop never
                // runs, so there is no division by zero.
                progress?.Report((double)total / size);
            }
            // The signature is returned only after an "update-end" message follows the last chunk.
            var end = await fs.ReadJsonAsync(ct).ConfigureAwait(false)
                ?? throw new IOException("indirme sonu gelmedi");
            if (Json.Str(end, "type") != "update-end")
                throw new InvalidDataException("beklenmeyen indirme sonu");
            return sig;
        }
        finally { if (fs != null) await fs.DisposeAsync(); }
    }

    /// <summary>Sunucu hatasının kodunun istisnanın Data'sında tutulduğu anahtar.</summary>
    public const string ServerErrorKey = "beltaro-update-server-error";

    /// <summary>
    /// The server's error code is copied into the exception's Data under ServerErrorKey, so callers
    /// can branch on the code without parsing the message text.
    /// </summary>
    private static void ThrowIfError(JsonElement r)
    {
        if (Json.Str(r, "type") != "error") return;
        throw new IOException($"Server: {Json.Str(r, "message")} ({Json.Str(r, "code")})")
            { Data = { [ServerErrorKey] = Json.Str(r, "code") } };
    }

    public async Task SendReportAsync(string name, string text, CancellationToken ct)
    {
        // The reply is read only to surface a server error. Any other reply counts as success.
        var fs = await OpenAsync(new { type = UpdateProtocol.Type, action = "report", name, text }, ct).ConfigureAwait(false);
        try
        {
            var r = await fs.ReadJsonAsync(ct).ConfigureAwait(false)
                ?? throw new IOException("Server yanıt vermedi.");
            ThrowIfError(r);
        }
        finally { if (fs != null) await fs.DisposeAsync(); }
    }

    /// <summary>
    /// Bir teklifin sonucunu sunucuya bildirir.
    /// </summary>
    public async Task SendAckAsync(string offer, string result, string detail, CancellationToken ct)
    {
        // A null detail is sent as an empty string.
        var fs = await OpenAsync(new { type = UpdateProtocol.Type, action = "ack",
            offer, result, detail = detail ?? "" }, ct).ConfigureAwait(false);
        try
        {
            var r = await fs.ReadJsonAsync(ct).ConfigureAwait(false)
                ?? throw new IOException("Server yanıt vermedi.");
            ThrowIfError(r);
        }
        finally { if (fs != null) await fs.DisposeAsync(); }
    }
}
