// STAND-IN (stubs/mono): for the installer's net48 build under Mono only. Mono's TLS cannot present
// an ECDSA client certificate and net48 has no SslClientAuthenticationOptions, so the TLS client is
// BouncyCastle's, under the names Tls.cs uses: TLS 1.2, the device certificate and its P-256 key as
// the client credential, the server certificate handed to the options' validation callback (the pin
// check). The installer is only a client: the server side throws NotSupportedException.
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace EvvoTix.Poc.Session;

public sealed class SslClientAuthenticationOptions
{
    public string? TargetHost { get; set; }
    public SslProtocols EnabledSslProtocols { get; set; }
    public X509RevocationMode CertificateRevocationCheckMode { get; set; }
    public X509CertificateCollection? ClientCertificates { get; set; }
    public LocalCertificateSelectionCallback? LocalCertificateSelectionCallback { get; set; }
    public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }
}

public sealed class SslServerAuthenticationOptions
{
    public X509Certificate? ServerCertificate { get; set; }
    public SslStreamCertificateContext? ServerCertificateContext { get; set; }
    public bool ClientCertificateRequired { get; set; }
    public SslProtocols EnabledSslProtocols { get; set; }
    public X509RevocationMode CertificateRevocationCheckMode { get; set; }
    public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }
    public List<SslApplicationProtocol>? ApplicationProtocols { get; set; }
}

public readonly struct SslApplicationProtocol
{
    public static SslApplicationProtocol Http11 => default;
}

public readonly struct SslClientHelloInfo
{
    public string ServerName => "";
}

public delegate ValueTask<SslServerAuthenticationOptions> ServerOptionsSelectionCallback(
    SslStream stream, SslClientHelloInfo clientHelloInfo, object? state, CancellationToken cancellationToken);

public sealed class SslStreamCertificateContext;

/// <summary>A TLS 1.2 client stream over BouncyCastle.</summary>
public sealed class SslStream(Stream inner, bool leaveInnerStreamOpen) : Stream
{
    private TlsClientProtocol? _tls;
    private Stream? _plain;

    public async Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, CancellationToken ct)
    {
        // Only the first client certificate is used, and LocalCertificateSelectionCallback,
        // EnabledSslProtocols and the revocation mode are ignored, while .NET's SslStream honours
        // all of them.
        var cert = (X509Certificate2)options.ClientCertificates![0];
        var key = CertificateKeys.PrivateKeyOf(cert) ?? throw new AuthenticationException("istemci anahtarı yok");
        var tls = new TlsClientProtocol(inner);
        var client = new PinnedClient(new BcTlsCrypto(new SecureRandom()), options, this, cert, key);
        // BouncyCastle's handshake blocks; cancelling closes the transport under it.
        using (ct.Register(() => inner.Dispose()))
        {
            try { await Task.Run(() => tls.Connect(client), ct).ConfigureAwait(false); }
            catch (TlsFatalAlert e) { throw new AuthenticationException("TLS el sıkışması reddedildi: " + e.AlertDescription, e); }
            catch (TlsFatalAlertReceived e) { throw new AuthenticationException("karşı taraf TLS'i reddetti: " + e.AlertDescription, e); }
            catch (IOException) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
        }
        _tls = tls;
        _plain = tls.Stream;
    }

    public Task AuthenticateAsServerAsync(SslServerAuthenticationOptions options, CancellationToken ct) =>
        throw new NotSupportedException("Yükleyici TLS sunucusu değildir.");

    public Task AuthenticateAsServerAsync(ServerOptionsSelectionCallback callback, object? state, CancellationToken ct) =>
        throw new NotSupportedException("Yükleyici TLS sunucusu değildir.");

    /// <summary>
    /// Reports TLS 1.2 whenever the handshake has finished, not the negotiated protocol as in .NET.
    /// </summary>
    public SslProtocols SslProtocol => _tls is null ? SslProtocols.None : SslProtocols.Tls12;

    private Stream Plain => _plain ?? throw new InvalidOperationException("TLS kurulmadı");

    public override int Read(byte[] buffer, int offset, int count)
    {
        try { return Plain.Read(buffer, offset, count); }
        catch (TlsNoCloseNotifyException) { return 0; }
    }

    public override void Write(byte[] buffer, int offset, int count) => Plain.Write(buffer, offset, count);

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        Task.Run(() => Read(buffer, offset, count), ct);

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        Task.Run(() => Write(buffer, offset, count), ct);

    public override void Flush() => _plain?.Flush();
    public override Task FlushAsync(CancellationToken ct) => Task.Run(Flush, ct);
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try { _tls?.Close(); } catch (IOException) { }
            if (!leaveInnerStreamOpen) inner.Dispose();
        }
        base.Dispose(disposing);
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }

    /// <summary>TLS 1.2 client that shows the server certificate to the pin check and signs with the device key.</summary>
    private sealed class PinnedClient(BcTlsCrypto crypto, SslClientAuthenticationOptions options, SslStream owner,
        X509Certificate2 cert, Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters key) : DefaultTlsClient(crypto)
    {
        private readonly SslClientAuthenticationOptions _options = options;
        private readonly SslStream _owner = owner;
        private readonly X509Certificate2 _cert = cert;
        private readonly Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters _key = key;

        protected override ProtocolVersion[] GetSupportedVersions() => ProtocolVersion.TLSv12.Only();

        protected override IList<ServerName> GetSniServerNames() =>
            [new ServerName(NameType.host_name, System.Text.Encoding.ASCII.GetBytes(_options.TargetHost ?? ""))];

        public override TlsAuthentication GetAuthentication() => new Auth(this);

        private sealed class Auth(PinnedClient c) : TlsAuthentication
        {
            public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
            {
                var chain = serverCertificate.Certificate;
                var server = chain.IsEmpty ? null : new X509Certificate2(chain.GetCertificateAt(0).GetEncoded());
                // The callback always gets a null chain and SslPolicyErrors.None, unlike .NET,
                // which passes the chain it built and the name and chain errors it found.
                if (c._options.RemoteCertificateValidationCallback?.Invoke(c._owner, server, null, SslPolicyErrors.None) != true)
                    throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }

            public TlsCredentials GetClientCredentials(Org.BouncyCastle.Tls.CertificateRequest certificateRequest) =>
                new BcDefaultTlsCredentialedSigner(new TlsCryptoParameters(c.m_context), (BcTlsCrypto)c.Crypto, c._key,
                    new Certificate([c.Crypto.CreateCertificate(c._cert.RawData)]),
                    new SignatureAndHashAlgorithm(HashAlgorithm.sha256, SignatureAlgorithm.ecdsa));
        }
    }
}
