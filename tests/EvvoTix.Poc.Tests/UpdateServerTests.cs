/*
 * Runs the update paths through a real server harness. An enrolled host's source gets a manifest
 * only while offers.json holds an offer for that device. It then downloads, acks and reports, and
 * the server writes audit lines and per-device history. Unenrolled callers are refused until
 * public.json turns public updates on, and their downloads are then limited per hour. Other cases
 * push offers to a connected host and withdraw them, serve the installer page over plain HTTP on
 * the server port, and answer HTTPS for a configured web host name.
 */
using System.Text.Json;
using EvvoTix.Poc.Session;
using EvvoTix.Poc.Session.Update;

namespace EvvoTix.Poc.Tests;

public class UpdateServerTests
{
    /// <summary>
    /// The package is two prefix bytes followed by 200,000 patterned bytes, so the transfer carries
    /// a sizable body.
    /// </summary>
    static readonly byte[] Setup = [.. "MZ"u8, .. Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7))];

    /// <summary>
    /// Each call overwrites offers.json with a single offer for one device, dropping any earlier
    /// offer.
    /// </summary>
    static void Offer(ServerHarness h, string device, string mode, string id) =>
        File.WriteAllText(Path.Combine(h.DataDir, "updates", "offers.json"),
            $$"""[{"device":"{{device}}","mode":"{{mode}}","critical":false,"at":"2026-01-01T00:00:00Z","by":"op","id":"{{id}}"}]""");

    [Fact]
    public async Task Host_update_is_checked_downloaded_verified_acked_and_reported()
    {
        await using var h = new ServerHarness();
        var (me, cfg) = await h.EnrollAsync("PC-01", "host");
        TestRelease.Folder(Path.Combine(h.DataDir, "updates", "current"), "1.2.0", 5, Setup);
        using var dir = new TempDir();
        var source = new ServerUpdateSource(cfg, me) { Installed = "1.1.0" };
        var client = new UpdateClient(source, UpdateKeys.Trusted, "1.1.0", dir.Path, null);

        // The package is published but not yet offered to this device. The check reads as up to
        // date, and the source keeps the server's reason.
        Assert.Equal(UpdateVerdict.UpToDate, (await client.CheckAsync(default)).Verdict);
        Assert.Equal("not-offered", source.LastUnavailable);

        Offer(h, cfg.DeviceId, "offer", "o-1");
        var (verdict, manifest) = await client.CheckAsync(default);
        Assert.Equal(UpdateVerdict.Newer, verdict);
        // The source keeps the offer details that came with the manifest, including the id that
        // the ack sends later.
        Assert.Equal(new ServerUpdateSource.OfferInfo(OfferMode.Offer, false, false, "o-1"), source.LastOffer);
        var folder = await client.DownloadAsync(manifest!, null, default);
        Assert.Equal(Setup, File.ReadAllBytes(Path.Combine(folder, "setup.exe")));

        // The ack accepts the offer. The report is a setup log in the form
        // UpdateHistory.SetupResult reads, and its result line marks the install.
        await source.SendAckAsync("o-1", OfferAck.Accepted, "", default);
        await source.SendReportAsync("setup-install-1.log", "Sürüm: 1.2.0\nSonuç: kuruldu\n", default);
        // The server answers the report before it records the outcome.
        var auditPath = Path.Combine(h.DataDir, "updates", "security.jsonl");
        // The loop polls up to 100 times at 50 ms, about 5 seconds in total, for the installed
        // event.
        for (int i = 0; i < 100 && !File.ReadAllText(auditPath).Contains("update.installed"); i++) await Task.Delay(50);
        var audit = File.ReadAllText(auditPath);
        Assert.Contains("\"ev\":\"update.ack\"", audit);
        Assert.Contains("\"ev\":\"update.installed\"", audit);
        var history = File.ReadAllText(Path.Combine(h.DataDir, "updates", "history", cfg.DeviceId + ".jsonl"));
        // Each event kind from this flow must appear in the device's history file.
        foreach (var kind in new[] { "installed", "downloaded", "ack", "setup" }) Assert.Contains($"\"kind\":\"{kind}\"", history);
        Assert.True(File.Exists(Path.Combine(h.DataDir, "reports", cfg.DeviceId, "setup-install-1.log")));
        // The server rejects an ack answer outside the known ones, and the source surfaces that as
        // an IOException.
        var ex = await Assert.ThrowsAsync<IOException>(() => source.SendAckAsync("o-1", "maybe", "", default));
        Assert.Contains("Bilinmeyen yanıt", ex.Message);
    }

    [Fact]
    public async Task Unenrolled_callers_update_only_when_public_updates_are_on()
    {
        await using var h = new ServerHarness();
        TestRelease.Folder(Path.Combine(h.DataDir, "updates", "current"), "1.2.0", 5, Setup);
        var stranger = h.NewIdentity("installer", "installer");
        var cfg = new ClientConfig(h.Address, h.Server.Fingerprint, "", "BELTARO Yükleyici", "installer");
        var source = new ServerUpdateSource(cfg, stranger) { UserRequested = true };
        // Public updates are not yet on, so the server refuses the manifest request from an
        // unenrolled identity.
        await Assert.ThrowsAsync<IOException>(() => source.GetManifestAsync(default));

        File.WriteAllText(Path.Combine(h.DataDir, "updates", "public.json"), """{"enabled":true}""");
        using var dir = new TempDir();
        var client = new UpdateClient(source, UpdateKeys.Trusted, "0.0.0", dir.Path, null);
        var (verdict, manifest) = await client.CheckAsync(default);
        Assert.Equal(UpdateVerdict.Newer, verdict);
        await client.DownloadAsync(manifest!, null, default);
        // The client's download used one slot, and this loop uses the rest of the hourly quota.
        // The next download then fails with the rate-limited code stored in the exception's Data.
        for (int i = 1; i < PublicUpdates.DownloadsPerHour; i++)
            await source.DownloadAsync(manifest!, 0, _ => Stream.Null, null!, default);
        var limited = await Assert.ThrowsAsync<IOException>(() => source.DownloadAsync(manifest!, 0, _ => Stream.Null, null!, default));
        Assert.Equal("rate-limited", limited.Data[ServerUpdateSource.ServerErrorKey]);
    }

    [Fact]
    public async Task Offers_are_pushed_to_an_online_host_and_withdrawn()
    {
        // A short poll interval lets the server notice a new or deleted offers.json within the
        // 10-second waits below.
        SignalingServer.OfferPollInterval = TimeSpan.FromMilliseconds(100);
        await using var h = new ServerHarness();
        var (me, cfg) = await h.EnrollAsync("PC-01", "host");
        TestRelease.Folder(Path.Combine(h.DataDir, "updates", "current"), "1.2.0", 5, Setup);
        var pushed = System.Threading.Channels.Channel.CreateUnbounded<JsonElement>();
        // The host connects with the update push capability, and each pushed message goes into the
        // channel.
        await using var host = await ServerClient.ConnectAsync(cfg, me, default, caps: [UpdatePush.Cap]);
        host.UpdatePushed += m => pushed.Writer.TryWrite(m);

        Offer(h, cfg.DeviceId, "force", "o-7");
        // Writing a force offer should reach the host as one pushed message carrying the offer id,
        // mode and version.
        var offer = await pushed.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((UpdatePush.OfferType, "o-7", "force", "1.2.0"),
            (Json.Str(offer, "type"), Json.Str(offer, "offer"), Json.Str(offer, "mode"), Json.Str(offer, "version")));

        // Deleting the offers file withdraws the offer, and the host receives a cancel with the
        // same id.
        File.Delete(Path.Combine(h.DataDir, "updates", "offers.json"));
        var cancel = await pushed.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((UpdatePush.CancelType, "o-7"), (Json.Str(cancel, "type"), Json.Str(cancel, "offer")));
    }

    [Fact]
    public async Task Installer_page_and_file_are_served_over_http_on_the_server_port()
    {
        await using var h = new ServerHarness();
        var installer = "MZ the BELTARO installer"u8.ToArray();
        using var pkgDir = new TempDir();
        h.Server.Download.Publish(TestRelease.Folder(pkgDir.Sub("pkg"), "3.0.0", 1, installer, InstallerDownload.FileName));
        using var http = new HttpClient { BaseAddress = new Uri($"http://{h.Address}") };

        // Until public updates are turned on, the installer page returns 404.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync("/beltaro")).StatusCode);
        Directory.CreateDirectory(Path.Combine(h.DataDir, "updates"));
        File.WriteAllText(Path.Combine(h.DataDir, "updates", "public.json"), """{"enabled":true}""");

        var page = await http.GetStringAsync("/beltaro");
        Assert.Contains("3.0.0", page);
        Assert.Equal(installer, await http.GetByteArrayAsync("/beltaro/" + InstallerDownload.FileName));
        // The .sha256 file begins with the uppercase hex SHA-256 of the installer.
        Assert.StartsWith(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(installer)),
            await http.GetStringAsync("/beltaro/" + InstallerDownload.FileName + ".sha256"));
    }

    [Fact]
    public async Task The_web_host_name_gets_https_with_the_web_certificate_and_http_is_redirected()
    {
        using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        using var cert = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=beltaro.test", key,
            System.Security.Cryptography.HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The certificate callback returns the certificate only for the web host name and null for
        // any other name.
        await using var h = new ServerHarness(new ServerOptions { HttpsCertificate = host => host == "beltaro.test" ? cert : null });
        Directory.CreateDirectory(Path.Combine(h.DataDir, "installer"));
        // The web host name is read from this file. The exact redirect below shows that the
        // trailing newline is trimmed.
        File.WriteAllText(Path.Combine(h.DataDir, "installer", "https-host.txt"), "beltaro.test\n");
        Directory.CreateDirectory(Path.Combine(h.DataDir, "updates"));
        File.WriteAllText(Path.Combine(h.DataDir, "updates", "public.json"), """{"enabled":true}""");

        // Redirects are turned off so the 301 itself can be checked.
        using var plain = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri($"http://{h.Address}") };
        var moved = await plain.GetAsync("/");
        Assert.Equal(System.Net.HttpStatusCode.MovedPermanently, moved.StatusCode);
        Assert.Equal("https://beltaro.test/beltaro", moved.Headers.Location!.ToString());

        using var tcp = new System.Net.Sockets.TcpClient();
        // TLS runs on the same port as plain HTTP, and the server chooses the certificate from the
        // name sent as TargetHost.
        await tcp.ConnectAsync("127.0.0.1", h.Server.Endpoint.Port);
        await using var ssl = new System.Net.Security.SslStream(tcp.GetStream());
        string? seen = null;
        // The callback accepts any certificate and records its subject, so the test can see which
        // certificate was served.
        await ssl.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions
        {
            TargetHost = "beltaro.test",
            RemoteCertificateValidationCallback = (_, c, _, _) => { seen = c?.Subject; return true; },
        });
        Assert.Equal("CN=beltaro.test", seen);
        await ssl.WriteAsync("GET /beltaro HTTP/1.1\r\nHost: beltaro.test\r\n\r\n"u8.ToArray());
        // ReadToEndAsync returns only when the stream ends, so this relies on the server closing
        // the connection after its reply.
        var reply = await new StreamReader(ssl).ReadToEndAsync();
        Assert.StartsWith("HTTP/1.1 200 OK", reply);
        // HTTPS replies carry a Strict-Transport-Security header.
        Assert.Contains("Strict-Transport-Security", reply);
    }
}
