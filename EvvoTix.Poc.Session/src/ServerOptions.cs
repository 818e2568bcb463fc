/*
 * Builds an HTTP or HTTPS install link for the server and defines its limit and option records.
 * InstallLink tries an HTTPS host first, then a parseable public address. Failing both, it reads
 * endpoints from the --advertise and --bind flags of the service command line and prefers a public
 * advertised one. The records are init-only with defaults.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace EvvoTix.Poc.Session;

public static class ServerConsoleInfo
{
    public static string? InstallLink(string serviceCommandLine, string? publicAddress = null, string? httpsHost = null)
    {
        if (httpsHost is { Length: > 0 }) return $"https://{httpsHost}/beltaro";
        if (publicAddress is { Length: > 0 } && IPEndPoint.TryParse(publicAddress, out _)) return $"http://{publicAddress}/beltaro";
        var advertise = Values(serviceCommandLine, "--advertise");
        var binds = Values(serviceCommandLine, "--bind");
        var endpoint = advertise.FirstOrDefault(IsPublic) ?? advertise.FirstOrDefault() ?? binds.FirstOrDefault();
        return endpoint is null ? null : $"http://{endpoint}/beltaro";
    }
    private static List<string> Values(string cmd, string flag)
    {
        var parts = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the token right after the first matching flag is read; a trailing flag gives an
        // empty list.
        var i = Array.FindIndex(parts, p => string.Equals(p.Trim('"'), flag, StringComparison.OrdinalIgnoreCase));
        // Entries IPEndPoint cannot parse are dropped.
        return i < 0 || i + 1 >= parts.Length ? [] : parts[i + 1].Trim('"').Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Where(item => IPEndPoint.TryParse(item, out _)).ToList();
    }
    /// <summary>
    /// Only IPv4 qualifies, so IPv6 returns false; prefixes 0, 10, 127, 172.16–31, 192.168,
    /// 100.64–127 and 169.254 are rejected.
    /// </summary>
    public static bool IsPublic(string endpoint) => IPEndPoint.TryParse(endpoint, out var e) && e.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && (e.Address.GetAddressBytes() is var bytes && bytes[0] != 10 && bytes[0] != 127 && (bytes[0] != 172 || bytes[1] is < 16 or > 31) && (bytes[0] != 192 || bytes[1] != 168) && (bytes[0] != 100 || bytes[1] is < 64 or > 127) && (bytes[0] != 169 || bytes[1] != 254) && bytes[0] != 0);
}
public sealed record ServerLimits
{
    public int MaxConnections { get; init; } = 64;
    public int MaxConnectionsPerIp { get; init; } = 8;
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public int FailureBudget { get; init; } = 20;
    public TimeSpan FailureWindow { get; init; } = TimeSpan.FromMinutes(10);
    public int MaxPendingRelays { get; init; } = 32;
    public int MaxPendingRelaysPerViewer { get; init; } = 2;
    public int MaxActiveRelays { get; init; } = 16;
    public TimeSpan MinConnectInterval { get; init; } = TimeSpan.FromSeconds(2);
    public bool ExemptLoopback { get; init; } = true;
}
public sealed record ServerOptions
{
    public IReadOnlyList<IPEndPoint> ExtraBinds { get; init; } = [];
    public IReadOnlyList<string> AdvertisedAddresses { get; init; } = [];
    public ServerLimits Limits { get; init; } = new();
    public int StunPort { get; init; } = -1;
    public bool AccessControl { get; init; } = true;
    public IReadOnlyList<byte[]> ReleaseKeys { get; init; } = null!;
    public Func<string, X509Certificate2?>? HttpsCertificate { get; init; }
}
