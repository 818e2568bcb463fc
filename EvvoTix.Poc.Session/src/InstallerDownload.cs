/*
 * Answers one HTTP/1.x GET on a stream with an installer page, a SHA-256 line or the installer
 * file, and publishes the package those answers come from. The request head is read under its own
 * timeout, then checked in order: request line, Host (HTTPS only), optional redirect, published
 * package, per-IP rate limit, response. The package manifest is taken once per request, so the
 * page, the hash line and the file all describe the same publish. Two dictionaries of per-IP
 * timestamp queues are the only shared mutable state, locked queue by queue.
 */
using System.Collections.Concurrent;
using System.Text;
using Net = System.Net;
using EvvoTix.Poc.Session.Update;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Host'un paketli sunumu: basit kurulum sayfası + EXE indirmesi.
/// </summary>
public sealed class InstallerDownload
{
    public const string PagePath = "/beltaro";
    public const string FileName = "BELTARO-Installer.exe";
    /// <summary>
    /// Per-IP limits within a sliding one-hour window; hash requests count against the page limit,
    /// not the download limit.
    /// </summary>
    public const int PagesPerHour = 60;
    public const int DownloadsPerHour = 6;
    /// <summary>
    /// The whole head, including its blank-line terminator, must fit in this many bytes, or the
    /// request is treated as unreadable.
    /// </summary>
    public const int MaxHeader = 4096;
    public static readonly TimeSpan HeaderTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan TransferTimeout = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan Window = TimeSpan.FromHours(1);

    private readonly string _dataDir;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Maps each client address to the times of its accepted requests, oldest first; a queue is
    /// only read or changed while it is locked.
    /// </summary>
    private readonly ConcurrentDictionary<string, Queue<DateTimeOffset>> _pages = new();
    private readonly ConcurrentDictionary<string, Queue<DateTimeOffset>> _downloads = new();

    public InstallerDownload(string dataDir, TimeProvider? clock = null,
        IReadOnlyList<byte[]>? keys = null)
    {
        _dataDir = dataDir;
        _clock = clock ?? TimeProvider.System;
        // When no keys are given, the package is checked against UpdateKeys.Trusted.
        Package = new InstallerPackage(_dataDir, keys ?? UpdateKeys.Trusted);
    }

    public InstallerPackage Package { get; }

    private static readonly string[] BrowserPaths =
        ["/favicon.ico", "/apple-touch-icon.png", "/apple-touch-icon-precomposed.png"];

    /// <summary>HTTPS yanıtlarına eklenen HSTS başlığı.</summary>
    private const string Hsts = "Strict-Transport-Security: max-age=15552000\r\n";

    public enum Result
    {
        Page, File, NotFound, Limited, Bad,
        /// <summary>HTTPS'e taşınıyor.</summary>
        Redirect,
        /// <summary>
        /// Idle means no usable head arrived on the HTTPS path; the plain path reports Bad for the
        /// same case.
        /// </summary>
        Idle,
        /// <summary>
        /// Ignored marks a 404 for a known installer path or a browser icon path while serving is
        /// enabled, unlike a plain NotFound.
        /// </summary>
        Ignored,
    }

    public string FilePath => Package.FilePath;
    public static string PublicAddressPath(string dataDir) =>
        Path.Combine(dataDir, "installer", "public-address.txt");
    public static string? PublicAddress(string dataDir)
    {
        try
        {
            // Only IOException is caught; a missing file yields null, and other exceptions reach
            // the caller.
            return File.Exists(PublicAddressPath(dataDir)) ? File.ReadAllText(PublicAddressPath(dataDir)).Trim() : null;
        }
        catch (IOException) { return null; }
    }

    public UpdateManifest Publish(string sourceDir, string? publicAddress = null)
    {
        // The address is checked before anything is published, so a malformed value throws and
        // leaves the package unchanged.
        if (publicAddress is { Length: > 0 } addr && !Net.IPEndPoint.TryParse(addr, out _))
            throw new ArgumentException("Genel adres IP:port olmalı (ör. 203.0.113.10:443)");
        var man = Package.Publish(sourceDir);
        // A null or empty address keeps whatever address file already exists.
        if (publicAddress is { Length: > 0 } a)
        {
            File.WriteAllText(PublicAddressPath(_dataDir), a.Trim());
        }
        return man;
    }

    public async Task<Result> ServeAsync(Stream s, string ip, bool enabled, CancellationToken ct,
        string? httpsHost = null, string? redirect = null)
    {
        string? head;
        using (var c = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // This timeout covers only reading the head; the responses use the caller's token
            // alone.
            c.CancelAfter(HeaderTimeout);
            head = await ReadHeadAsync(s, c.Token).ConfigureAwait(false);
        }
        if (head is null) return httpsHost is null ? Result.Bad : Result.Idle;
        bool secure = httpsHost is not null;
        var lines = head.Split("\r\n");
        var req = lines[0].Split(' ');
        // The request line needs exactly three space-separated parts, so "HEAD / HTTP/1.1" or "GET
        // / HTTP/2" gets a 400.
        if (req.Length != 3 || req[0] != "GET" || !req[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
        {
            await WriteAsync(s, 400, "text/plain; charset=utf-8", "Bad request"u8.ToArray(), ct, secure).ConfigureAwait(false);
            return Result.Bad;
        }
        if (secure && !HostMatches(lines, httpsHost!))
        {
            // İnternete bakan portu ziyaretçi Host'u ile yanıtlamak web spam/cache-poisoning'e açılır.
            await WriteAsync(s, 421, "text/plain; charset=utf-8", "Misdirected request"u8.ToArray(), ct, secure).ConfigureAwait(false);
            return Result.Bad;
        }
        // The query string is dropped, so "/beltaro?x=1" matches the page.
        var path = req[1].Split('?')[0];
        // On HTTPS the bare root also serves the page; on the plain port "/" only matters for the
        // redirect below.
        var page = path == PagePath || path == PagePath + "/" || (secure && path == "/");
        var file = path == PagePath + "/" + InstallerDownload.FileName;
        var hash = path == PagePath + "/" + InstallerDownload.FileName + ".sha256";
        if (enabled && redirect is not null && (page || file || hash || path == "/"))
        {
            await WriteAsync(s, 301, "text/plain; charset=utf-8", "HTTPS"u8.ToArray(), ct,
                location: redirect + (path == "/" ? PagePath : path)).ConfigureAwait(false);
            return Result.Redirect;
        }
        // Paketli örneği bu kararda tek seferlik al: sürüm geçişi sırasında
        // sayfa ile dosya arasında farklı hale yanıt vermesin.
        var pkg = enabled && (page || file || hash) ? Package.Current() : null;
        // The page is still served when nothing is published and shows a notice, but file and hash
        // requests need a package.
        if (!enabled || ((!page && !file && !hash) || (!page && pkg is null)))
        {
            await WriteAsync(s, 404, "text/plain; charset=utf-8", "Not found"u8.ToArray(), ct, secure).ConfigureAwait(false);
            return enabled && (file || hash || BrowserPaths.Contains(path)) ? Result.Ignored : Result.NotFound;
        }
        // Limits are charged only after routing succeeds, so 404s and redirects never use up a
        // client's quota.
        if (!TryAcquire(file ? _downloads : _pages, file ? DownloadsPerHour : PagesPerHour, ip))
        {
            await WriteAsync(s, 429, "text/plain; charset=utf-8",
                    Encoding.UTF8.GetBytes("Çok fazla istek; bir saat sonra yeniden deneyin."), ct, secure).ConfigureAwait(false);
            return Result.Limited;
        }
        if (page)
        {
            await WriteAsync(s, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(PageHtml(pkg)), ct, secure).ConfigureAwait(false);
            return Result.Page;
        }
        if (hash)
        {
            await WriteAsync(s, 200, "text/plain; charset=utf-8", Encoding.ASCII.GetBytes($"{pkg!.SetupSha256}  {InstallerDownload.FileName}\r\n"), ct, secure).ConfigureAwait(false);
            return Result.Page;
        }
        // The file is opened before the recheck, so the hash and length are compared against the
        // stream actually being sent.
        await using var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Eski paket gövdesi + yeni paket imzası (ya da tersi) gönderilmesin.
        if (Package.Current()?.SetupSha256 != pkg!.SetupSha256 || fs.Length != pkg.SetupSize)
        {
            await WriteAsync(s, 404, "text/plain; charset=utf-8", "Not found"u8.ToArray(), ct, secure).ConfigureAwait(false);
            return Result.Ignored;
        }
        // The header is built here because the body is streamed from disk, not buffered like the
        // responses from WriteAsync.
        var hdr = "HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\n" +
                  $"Content-Disposition: attachment; filename=\"{InstallerDownload.FileName}\"\r\nContent-Length: {fs.Length}\r\n" +
                  (secure ? Hsts : "") +
                  "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(hdr), ct).ConfigureAwait(false);
        using (var c = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // Only the copy is bounded by this timeout; unlike WriteAsync, failures during the
            // copy reach the caller.
            c.CancelAfter(TransferTimeout);
            await fs.CopyToAsync(s, 81920, c.Token).ConfigureAwait(false);
        }
        await s.FlushAsync(ct).ConfigureAwait(false);
        return Result.File;
    }

    private static bool HostMatches(string[] lines, string host)
    {
        // Host headers are found by prefix across every header line, so a request carrying two
        // Host headers fails the check.
        var hosts = lines.Skip(1).Where(l => l.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
            .Select(l => l[5..].Trim()).ToList();
        // Accepts the exact host or the host with ":443", ignoring case; "Example.com:443" matches
        // "example.com".
        return hosts.Count == 1 && (string.Equals(hosts[0], host, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(hosts[0], host + ":443", StringComparison.OrdinalIgnoreCase));
    }

    private static string PageHtml(UpdateManifest? p)
    {
        // Manifest values go through HTML encoding before they are placed in the markup.
        static string H(string x) => Net.WebUtility.HtmlEncode(x);
        const string btn = PagePath + "/" + FileName;
        var details = p is null
            ? "<p><b>Şu an yayınlanmış yükleyici yok.</b></p>"
            : $"<p><a class=\"btn\" href=\"{btn}\">BELTARO Yükleyici'yi indir</a> &nbsp; <small>{H(p.Version)} · {p.SetupSize/1024.0/1024.0:0.0} MB</small></p>";
        var verify = p is null ? "" : $"<p><small>SHA-256: {H(p.SetupSha256)}</small></p><p><small>Doğrulama (PowerShell): <code>Get-FileHash .\\{InstallerDownload.FileName}</code> — sonuç yukarıdakiyle aynı olmalı.</small></p>";
        // The raw string uses $$, so single braces in the CSS stay literal and only {{...}}
        // interpolates.
        return $$"""
            <!doctype html><html lang="tr"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
            <title>BELTARO Kurulum</title><style>
            body{margin:0;font-family:Segoe UI,system-ui,sans-serif;background:#f3f4f6;color:#24272c}
            header{background:#24272c;color:#fff;padding:18px 24px;font-size:22px;font-weight:600}
            main{max-width:640px;margin:24px auto;background:#fff;padding:24px 28px;border-radius:6px}
            a.btn{display:inline-block;background:#ff7900;color:#fff;padding:12px 22px;border-radius:4px;text-decoration:none;font-weight:600}
            ol{line-height:1.7} small{color:#6b7280;word-break:break-all}</style></head><body>
            <header>BELTARO</header><main>
            <h2>BELTARO'i bu bilgisayara kur</h2>
            {{details}}
            <ol>
            <li>İndirilen <b>BELTARO-Installer.exe</b>'yi çalıştırın.</li>
            <li>Yükleyici bir <b>onay kodu</b> gösterir. Server sahibi aynı kodu BELTARO Server Konsolu'nda onaylar.</li>
            <li>Onaydan sonra BELTARO'in son sürümü indirilir, imzası doğrulanır ve kurulur.</li>
            </ol>
            {{verify}}
            </main></body></html>
            """;
    }

    private bool TryAcquire(ConcurrentDictionary<string, Queue<DateTimeOffset>> map, int max, string ip)
    {
        // Sliding window: stamps at least an hour old are dropped, the request is refused when max
        // remain, otherwise now is recorded. With max 6, a seventh request is refused until the
        // oldest stamp reaches an hour.
        var now = _clock.GetUtcNow();
        var q = map.GetOrAdd(ip, _ => new Queue<DateTimeOffset>());
        lock (q)
        {
            // A queue that the cleanup below removed meanwhile is not counted; the map's own is.
            if (!map.TryGetValue(ip, out var current) || current != q) return TryAcquire(map, max, ip);
            while (q.Count > 0 && now - q.Peek() >= Window) q.Dequeue();
            if (q.Count >= max) return false;
            q.Enqueue(now);
        }
        // Cleanup runs only above 10000 tracked addresses. It drops queues that are empty or whose
        // newest stamp is an hour old, each under that queue's lock so the check above can see the
        // removal.
        if (map.Count > 10000)
            foreach (var kv in map)
                lock (kv.Value)
                    if (kv.Value.Count == 0 || now - kv.Value.Last() >= Window) map.TryRemove(kv.Key, out _);
        return true;
    }

    /// <summary>
    /// Returns the head as ASCII without its CRLFCRLF terminator. It returns null on end of stream,
    /// a full buffer with no terminator, an I/O error or cancellation.
    /// </summary>
    private static async Task<string?> ReadHeadAsync(Stream s, CancellationToken ct)
    {
        var buf = new byte[MaxHeader];
        var n = 0;
        try
        {
            while (n < buf.Length)
            {
                var r = await s.ReadAsync(buf.AsMemory(n), ct).ConfigureAwait(false);
                if (r == 0) return null;
                n += r;
                // The whole filled span is searched after each read, so a terminator split across
                // two reads is still found.
                var end = IndexOf(buf, n, "\r\n\r\n"u8);
                if (end >= 0) return Encoding.ASCII.GetString(buf, 0, end);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException) { return null; }
        return null;
    }

    private static int IndexOf(byte[] buf, int n, ReadOnlySpan<byte> pat) => buf.AsSpan(0, n).IndexOf(pat);

    private static async Task WriteAsync(Stream s, int code, string type, byte[] body, CancellationToken ct,
        bool https = false, string? location = null)
    {
        // Codes not listed here get the reason phrase "Error".
        var reason = code switch { 200 => "OK", 301 => "Moved Permanently", 400 => "Bad Request", 404 => "Not Found",
            421 => "Misdirected Request", 429 => "Too Many Requests", _ => "Error" };
        var hdr = $"HTTP/1.1 {code} {reason}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\n" +
                  (location is null ? "" : "Location: " + location + "\r\n") +
                  (https ? Hsts : "") +
                  "Content-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; frame-ancestors 'none'; " +
                  "base-uri 'none'; form-action 'none'\r\nReferrer-Policy: no-referrer\r\n" +
                  "X-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\nConnection: close\r\n\r\n";
        try
        {
            await s.WriteAsync(Encoding.ASCII.GetBytes(hdr), ct).ConfigureAwait(false);
            await s.WriteAsync(body, ct).ConfigureAwait(false);
            await s.FlushAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
    }
}
