/*
 * Reads the host and viewer identity certificates from their role folders and compares their
 * fingerprints with a given one, to tell whether that fingerprint belongs to this computer.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EvvoTix.Poc.Session;

/// <summary>Host/viewer türetilmiş fingerprint'lerinin LOCAL cihaz listesi.</summary>
public static class LocalDevices
{
    public static string? TryReadFingerprint(string role, string? dataDir = null)
    {
        var file = Path.Combine(dataDir ?? Paths.RoleDir(role), "identity.cer");
        if (!File.Exists(file)) return null;
        try
        {
            using var cert = X509CertificateLoader.LoadCertificate(File.ReadAllBytes(file));
            return DeviceIdentity.FingerprintOf(cert);
        }
        catch (Exception e) when (e is CryptographicException or IOException or
                                  UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static bool IsThisComputer(string fingerprint, string? dataRoot = null)
    {
        foreach (var role in new[] { "host", "viewer" })
        {
            // With dataRoot the folder is dataRoot plus the role name, otherwise Paths.RoleDir
            // decides; a missing or unreadable certificate only skips that role.
            var local = TryReadFingerprint(role,
                dataRoot is null ? null : Path.Combine(dataRoot, role));
            if (local is not null && Tls.FixedEquals(local, fingerprint)) return true;
        }
        return false;
    }
}
