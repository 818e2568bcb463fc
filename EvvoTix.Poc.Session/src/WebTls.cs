using System.Net.Security;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Web kipi: TLS ClientHello'daki SNI bu ana bilgisayar adına eşitse bağlantı tarayıcıdır ve
/// sunucu yalnız web sertifikasını sunar (bkz. <see cref="Tls.ServerAsync(Stream, DeviceIdentity, Func{string, bool}, WebTls?, CancellationToken)"/>).
/// </summary>
public sealed class WebTls(string host, SslStreamCertificateContext certificate)
{
    public string Host { get; } = host;
    public SslStreamCertificateContext Certificate { get; } = certificate;
}
