using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Mutual TLS over a raw stream. Certificate validation is done by comparing pins.
/// There is no chain of trust, because the pinned certificate fingerprint is the trust source.
/// </summary>
public static class Tls
{
    public const SslProtocols Protocols = SslProtocols.Tls12 | SslProtocols.Tls13;
    public const string SniName = "evvotix-poc";

    /// <param name="expectedPeer">
    /// Expected peer fingerprint. null = pairing: the remote fingerprint is only recorded and the
    /// caller decides.
    /// </param>
    public static async Task<(SslStream Ssl, string? PeerFingerprint)> ClientAsync(
        Stream transport, DeviceIdentity me, string? expectedPeer, CancellationToken ct)
    {
        string? seen = null;
        var ssl = new SslStream(transport, leaveInnerStreamOpen: false);
        var opt = new SslClientAuthenticationOptions
        {
            TargetHost = SniName, // fixed name; trust comes from the pin
            EnabledSslProtocols = Protocols,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            ClientCertificates = [me.Certificate],
            LocalCertificateSelectionCallback = (_, _, _, _, _) => me.Certificate,
            RemoteCertificateValidationCallback = (_, cert, _, _) =>
            {
                // A certificate is required even in pairing mode; a peer that presents none is
                // always rejected.
                if (cert is null) return false;
                seen = DeviceIdentity.FingerprintOf(cert);
                return expectedPeer is null || FixedEquals(seen, expectedPeer);
            },
        };
        try
        {
            await ssl.AuthenticateAsClientAsync(opt, ct).ConfigureAwait(false);
        }
        catch (AuthenticationException ex) when (seen is not null && expectedPeer is not null)
        {
            await ssl.DisposeAsync().ConfigureAwait(false);
            throw new PinMismatchException(expectedPeer, seen, ex);
        }
        return (ssl, seen);
    }

    public static async Task<(SslStream Ssl, string? PeerFingerprint)> ServerAsync(
        Stream transport, DeviceIdentity me, Func<string, bool> acceptPeer, CancellationToken ct)
        => await ServerAsync(transport, me, acceptPeer, null, ct).ConfigureAwait(false);

    /// <summary>
    /// Listener with an optional web mode: the SNI in the TLS ClientHello selects the options.
    /// A ServerName equal to the web host gets server-only TLS with the web certificate;
    /// anything else gets strict mutual TLS as without web mode.
    /// </summary>
    public static async Task<(SslStream Ssl, string? PeerFingerprint)> ServerAsync(
        Stream transport, DeviceIdentity me, Func<string, bool> acceptPeer, WebTls? web, CancellationToken ct)
    {
        string? seen = null;
        var ssl = new SslStream(transport, leaveInnerStreamOpen: false);
        var rawOpt = new SslServerAuthenticationOptions
        {
            ServerCertificate = me.Certificate,
            ClientCertificateRequired = true,
            EnabledSslProtocols = Protocols,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            RemoteCertificateValidationCallback = (_, cert, _, _) =>
            {
                if (cert is null) return false;
                seen = DeviceIdentity.FingerprintOf(cert);
                // acceptPeer receives the fingerprint only during the handshake; returning false
                // aborts it.
                return acceptPeer(seen);
            },
        };
        if (web is null)
        {
            await ssl.AuthenticateAsServerAsync(rawOpt, ct).ConfigureAwait(false);
            return (ssl, seen);
        }
        bool isWeb = false;
        await ssl.AuthenticateAsServerAsync(new ServerOptionsSelectionCallback((_, hello, _, _) =>
        {
            // The choice of options depends only on the SNI name. A client that sends no
            // ServerName, or any other name, receives rawOpt and must present a certificate.
            isWeb = string.Equals(hello.ServerName, web.Host, StringComparison.OrdinalIgnoreCase);
            return ValueTask.FromResult(isWeb
                ? new SslServerAuthenticationOptions
                {
                    ServerCertificateContext = web.Certificate,
                    ClientCertificateRequired = false, // browser connection: no client certificate
                    EnabledSslProtocols = Protocols,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                    // Offer ALPN http/1.1 to browser clients.
                    ApplicationProtocols = [SslApplicationProtocol.Http11],
                }
                : rawOpt);
        }), null, ct).ConfigureAwait(false);
        // isWeb is set by the selection callback, which runs before the handshake completes, so it
        // is reliable once the await has returned.
        return (ssl, isWeb ? null : seen); // web connection: no peer fingerprint
    }

    /// <summary>Raw TCP connection (keep-alive, no Nagle).</summary>
    public static async Task<NetworkStream> ConnectTcpAsync(string address, CancellationToken ct)
    {
        var (host, port) = SplitAddress(address);
        var tcp = new TcpClient { NoDelay = true };
        // Keep-alive is configured before ConnectAsync so the settings are already in place when
        // the connection is established.
        EnableKeepAlive(tcp.Client);
        try { await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false); }
        catch { tcp.Dispose(); throw; }
        return tcp.GetStream();
    }

    /// <summary>
    /// Yarım-açık bağlantı algılama default'u 2 saatten 15s'ye iner.
    /// Windows 10 1709+'da per-socket TCP_KEEPIDLE/KEEPINTVL geldi.
    /// </summary>
    public static void EnableKeepAlive(Socket s)
    {
        try
        {
            // Keep-alive probing starts after 15 seconds idle and sends a probe every 5 seconds;
            // after 3 missed probes a dead peer is detected after about 30 seconds.
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 15);  // TCP_KEEPIDLE (sn)
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5);    // TCP_KEEPINTVL
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);  // TCP_KEEPCNT
        }
        catch (SocketException) // pre-1709 Windows: fall back to SIO_KEEPALIVE_VALS
        {
            // SIO keepalive: [onoff, idle_ms, interval_ms]
            try
            {
                // The fallback takes the values in milliseconds and has no retry count, so the
                // number of probes is left to the operating system.
                var v = new byte[12];
                BitConverter.GetBytes(1u).CopyTo(v, 0);
                BitConverter.GetBytes(15000u).CopyTo(v, 4);
                BitConverter.GetBytes(5000u).CopyTo(v, 8);
                s.IOControl(IOControlCode.KeepAliveValues, v, null);
            }
            catch (SocketException) { /* default stays */ }
        }
    }

    public static (string Host, int Port) SplitAddress(string address)
    {
        // 'host:port', IPv6 bracketed form "[::1]:3391"
        int i = address.LastIndexOf(':');
        // An address with no colon, a colon at position 0, or a port outside 1 to 65535 throws
        // FormatException.
        if (i <= 0 || !int.TryParse(address[(i + 1)..], out int port) || port is < 1 or > 65535)
            throw new FormatException("Adres 'ana-bilgisayar:port' biçiminde olmalı: " + address);
        return (address[..i].Trim('[', ']'), port);
    }

    public static bool FixedEquals(string a, string b) =>
        a.Length == b.Length
        && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));
}

/// <summary>The peer certificate fingerprint does not match the expected one.</summary>
public sealed class PinMismatchException(string expected, string seen, Exception inner)
    : Exception($"Karşı tarafın parmak izi beklenen değil: beklenen {expected}, görülen {seen}", inner)
{
    public string Expected { get; } = expected;
    public string Seen { get; } = seen;
}
