using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvvoTix.Poc.Session;
using EvvoTix.Poc.Session.Update;

namespace EvvoTix.Poc.BeltaroInstaller;

/// Yükleyicinin pencereden bağımsız mantığı: güncelleme kontrolü, indirme, doğrulama,
/// kurulumun çalıştırılması ve temizlik.
public sealed class InstallerCore
{
    /// Yoklama aralığı.
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(4);

    private readonly InstallerConfig _config;
    private readonly IReadOnlyList<byte[]> _keys;
    private readonly string _workRoot;
    private readonly DiagLog? _log;
    private DeviceIdentity? _identity;

    public InstallerCore(InstallerConfig config, IReadOnlyList<byte[]> keys, string workRoot, DiagLog? log = null)
    {
        _config = config;
        _keys = keys;
        _workRoot = workRoot;
        _log = log;
    }

    /// Son kontrol, sunucunun güncelleme teklif etmediğini mi söyledi.
    public bool NotOffered { get; private set; }

    /// <summary>
    /// Reuses the installed agent's identity only when its stored fingerprint matches the embedded
    /// one, so a host enrolled elsewhere is not used.
    /// </summary>
    private (ClientConfig Cfg, DeviceIdentity Id)? Enrolled()
    {
        try
        {
            var cfg = ClientConfig.Load("host");
            if (cfg == null || cfg.DeviceId.Length == 0 ||
                !Tls.FixedEquals(cfg.ServerFingerprint, _config.ServerFingerprint)) return null;
            var id = DeviceIdentity.LoadExisting("host");
            return id == null ? null : (cfg, id);
        }
        catch (Exception ex) when (
            ex is IOException or InvalidDataException or System.Security.Cryptography.CryptographicException
            or System.Text.Json.JsonException)
        {
            // Okunamayan kayıt, kayıt yokmuş gibi ele alınır; nedeni günlüğe yazılır.
            _log?.Event("installer.enrolled_unreadable", ("type", ex.GetType().Name));
            return null;
        }
    }

    /// Kurulu bir ajanınkiyle aynı akış: önce "güncelleme var mı?"
    public async Task<(UpdateVerdict Verdict, UpdateManifest? Manifest, Func<IProgress<double>?, CancellationToken, Task<Result>>? Download)>
        CheckAsync(CancellationToken ct)
    {
        var enrolled = Enrolled();
        // Kayıtlı değilse yükleyicinin kendi geçici kimliğiyle sorulur.
        var (cfg, identity) = enrolled ?? (
            new ClientConfig(_config.Addresses[0], _config.ServerFingerprint, "", "BELTARO Yükleyici", "installer",
                _config.Addresses.Skip(1).ToArray()),
            DeviceIdentity.LoadOrCreate("installer", Path.Combine(_workRoot, "kimlik")));
        // The previous identity is disposed before replacement because CheckAsync may run on every
        // poll.
        _identity?.Dispose();
        _identity = identity;
        _log?.Event("installer.check", ("enrolled", cfg.Role == "host"));

        // The first address is primary and the rest are passed as fallbacks.
        var source = new ServerUpdateSource(cfg, identity) { UserRequested = true };
        // Reporting version "0.0.0" makes any offered package compare as newer.
        var client = new UpdateClient(source, _keys, "0.0.0", Path.Combine(_workRoot, "indirme"), _log);
        var (verdict, manifest) = await client.CheckAsync(ct).ConfigureAwait(false);
        // Separates "server declined to offer" from a plain up-to-date answer so the caller can
        // show a different state.
        NotOffered = verdict == UpdateVerdict.UpToDate && source.LastUnavailable == "not-offered";
        if (verdict != UpdateVerdict.Newer || manifest == null) return (verdict, manifest, null);
        // The download is deferred into a delegate so the caller decides when to fetch and can
        // supply progress and cancellation.
        return (verdict, manifest, async (progress, token) =>
        {
            var dir = await client.DownloadAsync(manifest, progress, token).ConfigureAwait(false);
            return new Result(manifest.Version, Path.Combine(dir, "setup.exe"));
        });
    }

    /// Bu bilgisayarın host kimliğiyle kayıt ister ve Server sahibi onaylayana, isteği reddedene ya da
    /// Server istek almayı kapatana (kapalı, dolu) dek <see cref="PollInterval"/> aralığıyla yoklar.
    /// Her turda onay kodu, Server'a ulaşılamadıysa nedeni de bildirilir. Onaylanınca host'un
    /// ClientConfig'i kaydedilmiş olur; <see cref="NeedsEnrollment"/> false döner.
    public async Task<(ServerClient.EnrollState State, string Detail)> EnrollWithApprovalAsync(
        IProgress<(string Code, string Detail)> code, CancellationToken ct)
    {
        using var me = DeviceIdentity.LoadOrCreate("host");
        var approval = ServerClient.EnrollmentCode(_config.ServerFingerprint, me.Fingerprint);
        while (true)
        {
            string detail = "";
            try
            {
                var (state, _, message) = await ServerClient.RequestEnrollmentAsync(
                    _config.Addresses, _config.ServerFingerprint, me, ComputerName.Local, ct).ConfigureAwait(false);
                _log?.Event("installer.enroll", ("state", state.ToString()));
                if (state != ServerClient.EnrollState.Pending) return (state, message);
            }
            // A wrong Server identity (PinMismatchException) is not retried; only an unreachable
            // Server is.
            catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException
                or System.Security.Authentication.AuthenticationException
                || (ex is OperationCanceledException && !ct.IsCancellationRequested))
            {
                detail = ex.Message;
                _log?.Event("installer.enroll_retry", ("type", ex.GetType().Name));
            }
            code.Report((approval, detail));
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }

    /// İndirilen kurulum paketini açık tutarak imzasını doğrular, ardından Setup'ı başlatıp
    /// çıkış kodunu bekler. Doğrulanamayan paket çalıştırılmaz.
    public async Task<int> RunSetupAsync(UpdateManifest m, string setupPath, CancellationToken ct)
    {
        // The file stays open with read-only sharing until the process exits, so it cannot be
        // replaced between verification and launch.
        using var hold = new FileStream(setupPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var sigPath = Path.Combine(Path.GetDirectoryName(setupPath)!, "setup.sig");
        // The signature file is expected beside setup.exe in the download folder.
        if (!UpdateVerifier.VerifyPackage(setupPath, m, UpdateFiles.ReadSig(sigPath), _keys, out var why))
            throw new InvalidDataException("paket doğrulanamadı: " + why);
        using var process = Process.Start(new ProcessStartInfo(setupPath)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(setupPath)
        }) ?? throw new InvalidOperationException("Setup başlatılamadı.");
        // Cancelling stops only the wait; the started setup process keeps running.
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        return process.ExitCode;
    }

    /// Belirtilen andan sonraki bekleyen kurulum günlüklerini sunucuya gönderir; gönderilen sayıyı döndürür.
    public static async Task<int> SendSetupLogsAsync(DateTime since, DiagLog log, CancellationToken ct)
    {
        int n = 0;
        try
        {
            var cfg = ClientConfig.Load("host");
            using var me = DeviceIdentity.LoadExisting("host");
            if (cfg == null || me == null) return 0;
            var src = new ServerUpdateSource(cfg, me) { UserRequested = true };
            // Each report gets its own 20-second limit linked to the caller's token, so one
            // stalled send cannot hold the rest.
            foreach (var (fileName, text, _) in DiagReports.Pending(DiagReports.SetupLogDir(), since))
            {
                using var step = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
                step.CancelAfter(TimeSpan.FromSeconds(20));
                await src.SendReportAsync(fileName, text, step.Token).ConfigureAwait(false);
                n++;
            }
            log?.Event("installer.report_sent", ("count", n));
            return n;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or InvalidDataException or UnauthorizedAccessException
            or System.Net.Sockets.SocketException
            or System.Security.Authentication.AuthenticationException
            or System.Security.Cryptography.CryptographicException
            or OperationCanceledException or PinMismatchException)
        {
            // Gönderilemedi; nedenin bilinmesi için hata tipi kaydedilir. O ana dek gönderilenler sayılır.
            log?.Event("installer.report_failed", ("type", ex.GetType().Name));
            return n;
        }
    }

    /// Bu makinede kayıtlı bir ajan yapılandırması yoksa true.
    public static bool NeedsEnrollment => ClientConfig.Load("host") == null;

    /// Yükleyicinin geçici kimliğini ve çalışma klasörünü siler.
    public void Cleanup()
    {
        // The identity is released before deleting its files, since an open handle could block the
        // deletion.
        _identity?.Dispose();
        _identity = null;
        // Cleanup failures are swallowed so teardown never throws.
        try { DeviceIdentity.Delete("installer", Path.Combine(_workRoot, "kimlik")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { }
        try { if (Directory.Exists(_workRoot)) Directory.Delete(_workRoot, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public sealed record Result(string Version, string SetupPath);
}
