/*
 * Builds and checks a proof that a device and a console are bound: each signs the same UTF-8
 * statement naming the server fingerprint, the device id and both certificate fingerprints. Create
 * signs with the device key and stores both certificates and both signatures as Base64. Verify
 * rebuilds the statement from the carried certificates, checks both ECDSA SHA-256 signatures, and
 * returns the console fingerprint or null. FromJson and ToJson carry the five string fields
 * through JSON.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Konsolun cihaza bağlandığını gösteren kimlik kanıtı: cihaz ve konsol aynı ifadeyi
/// kendi anahtarlarıyla ayrı ayrı imzalar.
/// </summary>
public sealed record ConsoleBinding(string DeviceId, string DeviceCert, string ConsoleCert, string DeviceSignature, string ConsoleSignature)
{
    /// <summary>İmzalanan ifadenin biçim etiketi.</summary>
    public const string Format = "linxconsole1";
    public const int MaxCertBytes = 4096;

    /// <summary>
    /// Both signers must produce byte-identical text, so the field order and the newline separator
    /// cannot change without breaking every existing signature.
    /// </summary>
    public static byte[] Statement(string serverFingerprint, string deviceId, string deviceFingerprint, string consoleFingerprint)
        => Encoding.UTF8.GetBytes($"{Format}\n{serverFingerprint}\n{deviceId}\n{deviceFingerprint}\n{consoleFingerprint}");

    /// <summary>Cihazın kendi anahtarıyla imzalanır; konsol kendi imzasını ayrı üretir.</summary>
    public static ConsoleBinding Create(string serverFingerprint, string deviceId, DeviceIdentity device, byte[] consoleCertDer, byte[] consoleSignature)
    {
        using var consoleCert = X509CertificateLoader.LoadCertificate(consoleCertDer);
        // The fingerprint comes from the DER bytes that are also stored in ConsoleCert, so the
        // statement binds exactly that certificate.
        var consoleFp = DeviceIdentity.FingerprintOf(consoleCert);
        var st = Statement(serverFingerprint, deviceId, device.Fingerprint, consoleFp);
        return new ConsoleBinding(deviceId, Convert.ToBase64String(device.Certificate.Export(X509ContentType.Cert)),
            Convert.ToBase64String(consoleCertDer), Convert.ToBase64String(device.Sign(st)), Convert.ToBase64String(consoleSignature));
    }

    /// <summary>
    /// Gives an empty string when ConsoleCert does not load; this does not verify anything.
    /// </summary>
    public string ConsoleFingerprint => TryFingerprint(ConsoleCert) ?? "";

    /// <summary>
    /// Geçerliyse konsolun parmak izi, değilse NULL.
    /// Cihaz sertifikası `expectedDeviceFingerprint` ile eşleşmeli ve konsol sertifikasından farklı
    /// olmalı; `DeviceId` de imzalanan ifadenin içindedir ve iki imza da bu ifade üzerinde doğrulanır.
    /// </summary>
    public string? Verify(string serverFingerprint, string expectedDeviceFingerprint)
    {
        try
        {
            // The Base64 lengths are capped before decoding, so oversized input is refused without
            // being parsed.
            if (DeviceCert.Length > 8192 || ConsoleCert.Length > 8192) return null;
            using var deviceCert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(DeviceCert));
            using var consoleCert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(ConsoleCert));
            var deviceFp = DeviceIdentity.FingerprintOf(deviceCert);
            var consoleFp = DeviceIdentity.FingerprintOf(consoleCert);
            // The device certificate must match the expected fingerprint and must differ from the
            // console certificate, so one key cannot act as both signers.
            if (!Tls.FixedEquals(deviceFp, expectedDeviceFingerprint) || Tls.FixedEquals(deviceFp, consoleFp))
                return null;
            // The statement is rebuilt from the certificates' own fingerprints and the stored
            // DeviceId, so changing any of these makes both signature checks fail.
            var st = Statement(serverFingerprint, DeviceId, deviceFp, consoleFp);
            using var deviceKey = deviceCert.GetECDsaPublicKey();
            using var consoleKey = consoleCert.GetECDsaPublicKey();
            // A certificate without an ECDSA key gives a null key and is refused.
            if (deviceKey is null || consoleKey is null) return null;
            if (!deviceKey.VerifyData(st, Convert.FromBase64String(DeviceSignature), HashAlgorithmName.SHA256)) return null;
            // Konsolun imzası ayrı doğrulanır.
            if (!consoleKey.VerifyData(st, Convert.FromBase64String(ConsoleSignature), HashAlgorithmName.SHA256)) return null;
            return consoleFp;
        }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
        {
            // Bad Base64, certificates that cannot be parsed, or malformed signatures all end here
            // as null instead of an exception.
            return null;
        }
    }

    private static string? TryFingerprint(string certB64)
    {
        try { using var c = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certB64)); return DeviceIdentity.FingerprintOf(c); }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException) { return null; }
    }

    public static ConsoleBinding? FromJson(System.Text.Json.JsonElement e)
    {
        if (e.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        var b = new ConsoleBinding(Json.Str(e, "deviceId"), Json.Str(e, "deviceCert"), Json.Str(e, "consoleCert"),
            Json.Str(e, "deviceSignature"), Json.Str(e, "consoleSignature"));
        // An empty field in any one of the five makes the whole object null.
        return b.DeviceId.Length > 0 && b.DeviceCert.Length > 0 && b.ConsoleCert.Length > 0
            && b.DeviceSignature.Length > 0 && b.ConsoleSignature.Length > 0 ? b : null;
    }

    public object ToJson() => new
    {
        deviceId = DeviceId, deviceCert = DeviceCert, consoleCert = ConsoleCert,
        deviceSignature = DeviceSignature, consoleSignature = ConsoleSignature,
    };
}
