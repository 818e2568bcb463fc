using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Sunucunun genel HTTPS yüzeyi (yükleyici sayfası). Ana bilgisayar adı
/// <c>&lt;veri&gt;/installer/https-host.txt</c> dosyasındadır; sertifikası o ad için
/// <see cref="ServerOptions.HttpsCertificate"/> ile alınır. Ad ya da sertifika yoksa HTTPS kapalıdır
/// ve istemciler yalnız karşılıklı TLS görür.
/// </summary>
public sealed class HttpsSite
{
    private readonly string _hostPath;
    private readonly DiagLog _log;
    private readonly Func<string, X509Certificate2?>? _certificate;
    private WebTls? _last;

    public HttpsSite(string dataDir, DiagLog log, Func<string, X509Certificate2?>? certificate)
    {
        _hostPath = Path.Combine(dataDir, "installer", "https-host.txt");
        _log = log;
        _certificate = certificate;
    }

    /// <summary>Yapılandırılmış ana bilgisayar adı; yoksa null.</summary>
    public string? Host
    {
        get
        {
            try { return File.Exists(_hostPath) && File.ReadAllText(_hostPath).Trim() is { Length: > 0 } h ? h : null; }
            catch (IOException) { return null; }
        }
    }

    /// <summary>Web kipi TLS ayarı; ad ya da sertifika yoksa null. Sertifika bağlamı değişene dek yeniden kurulmaz.</summary>
    public WebTls? Current()
    {
        if (_certificate is null || Host is not { } host) return null;
        var cert = _certificate(host);
        if (cert is null)
        {
            _log.Event("https.no_certificate", ("host", host));
            return null;
        }
        var last = _last;
        if (last is not null && last.Host == host && last.Certificate.TargetCertificate.Thumbprint == cert.Thumbprint)
            return last;
        return _last = new WebTls(host, SslStreamCertificateContext.Create(cert, null));
    }
}
