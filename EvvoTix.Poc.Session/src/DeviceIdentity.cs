using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Aygıtın kimliği: ECDSA P-256 private key (CNG, dışa aktarılamaz) + kendinden imzalı sertifika.
/// Rol başına ayrı dizin/anahtar.
/// </summary>
public sealed class DeviceIdentity : IDisposable
{
    /// <summary>CNG özelliği yazılırken DACL_SECURITY_INFORMATION bayrağı.</summary>
    private const CngPropertyOptions DaclSecurityInformation = (CngPropertyOptions)4;

    private readonly ECDsaCng _key;

    private static string KeyPrefix => Variant.Current.KeyPrefix;

    public X509Certificate2 Certificate { get; }
    public string Fingerprint { get; }
    public string Role { get; }

    private DeviceIdentity(X509Certificate2 cert, ECDsaCng key, string role)
    {
        Certificate = cert;
        _key = key;
        Role = role;
        Fingerprint = FingerprintOf(cert);
    }

    /// <summary>
    /// Kayıtlı kimliği diskten oku. Hiçbir şeyi YARATMAZ: sertifika ya da anahtar yoksa null.
    /// Sertifika ve anahtarın EŞLEŞMESİ burada da denetlenir; eşleşmezse InvalidDataException.
    /// </summary>
    public static DeviceIdentity? LoadExisting(string role, string? dataDir = null)
    {
        var dir = dataDir ?? Paths.RoleDir(role);
        var certPath = Path.Combine(dir, "identity.cer");
        var keyName = KeyName(role, dir);
        // Both the certificate file and the user-store key must exist; if either is missing,
        // nothing is created and null is returned.
        if (!File.Exists(certPath) ||
            !CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider))
            return null;

        // Opened without MachineKey, so this reads only user-store keys, never the machine key
        // made by LoadOrCreateMachine. The wrapper holds its own handle, so the opened one is
        // released.
        using var opened = CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider);
        var key = new ECDsaCng(opened);
        using var pub = X509CertificateLoader.LoadCertificate(File.ReadAllBytes(certPath));
        using var check = pub.GetECDsaPublicKey();
        // The public key in the certificate must match the CNG key byte for byte; a certificate
        // left over from an older key would fail here.
        if (check is null || !check.ExportSubjectPublicKeyInfo().AsSpan()
                                .SequenceEqual(key.ExportSubjectPublicKeyInfo()))
        {
            // Released before throwing, since no DeviceIdentity will own it.
            key.Dispose();
            throw new InvalidDataException("identity.cer bu CNG anahtarıyla eşleşmiyor");
        }
        return new DeviceIdentity(pub.CopyWithPrivateKey(key), key, role);
    }

    /// <summary>CNG anahtar adı (tanılama için)</summary>
    public static string KeyNameFor(string role, string? dataDir = null) =>
        KeyName(role, dataDir ?? Paths.RoleDir(role));

    /// <summary>İlk çağrıda hem anahtarı hem sertifikayı yaratır; sonrakilerde yükler.
    /// Anahtar kullanıcı deposunda tutulur, LocalMachine'e taşınmaz.</summary>
    public static DeviceIdentity LoadOrCreate(string role, string? dataDir = null) =>
        LoadOrCreateCore(role, dataDir ?? Paths.RoleDir(role), machine: false);

    /// <summary>Servisin imzalama anahtarı: CNG anahtar deposunda bilgisayar genelinde.</summary>
    public static DeviceIdentity LoadOrCreateMachine(string dataDir) =>
        LoadOrCreateCore("console", dataDir, machine: true);

    /// <summary>Makineye özel kimliği (anahtar + sertifika) sil.</summary>
    public static bool DeleteMachine(string dataDir)
    {
        // The role is fixed to "console" to match LoadOrCreateMachine; the name is derived from
        // dataDir, so the same directory must be passed.
        var keyName = KeyName("console", dataDir);
        var changed = false;
        if (CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey))
        {
            using var key = CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider,
                CngKeyOpenOptions.MachineKey);
            key.Delete();
            changed = true;
        }
        var certPath = Path.Combine(dataDir, "identity.cer");
        if (File.Exists(certPath)) { File.Delete(certPath); changed = true; }
        return changed;
    }

    /// <summary>
    /// Yalnız SYSTEM'e tam erişim veren güvenlik tanımlayıcısı, ikili biçimde.
    /// </summary>
    private static byte[] SystemOnlyDescriptor()
    {
        // "P" protects the DACL from inheritance; the only entry grants generic-all to SYSTEM.
        var rsd = new RawSecurityDescriptor("D:P(A;;GA;;;SY)");
        var raw = new byte[rsd.BinaryLength];
        rsd.GetBinaryForm(raw, 0);
        return raw;
    }

    private static DeviceIdentity LoadOrCreateCore(string role, string dir, bool machine)
    {
        Directory.CreateDirectory(dir);
        var certPath = Path.Combine(dir, "identity.cer");
        // The key name depends on the full path of the directory, so one role in two directories
        // gets two separate keys.
        var keyName = KeyName(role, dir);
        var open = machine ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.UserKey;

        CngKey key;
        if (CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, open))
        {
            key = CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, open);
        }
        else
        {
            var p = new CngKeyCreationParameters
            {
                Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.Signing,
                KeyCreationOptions = machine ? CngKeyCreationOptions.MachineKey
                                             : CngKeyCreationOptions.None
            };
            // The descriptor can only be supplied at creation; a machine key that already exists
            // keeps whatever ACL it was created with.
            if (machine)
            {
                // ACL, anahtar YARATILIRKEN ve yalnızca SYSTEM için verilir.
                p.Parameters.Add(new CngProperty("Security Descr", SystemOnlyDescriptor(),
                    DaclSecurityInformation));
            }
            // A new key makes any existing certificate unusable, so it is deleted below and a new
            // one is issued.
            key = CngKey.Create(CngAlgorithm.ECDsaP256, keyName, p);
            // Anahtar yoksa eski sertifika da geçersizdir — yenisi üretilecek.
            if (File.Exists(certPath)) File.Delete(certPath);
        }

        // The wrapper holds its own handle, so the opened or created one is released.
        var ecdsa = new ECDsaCng(key);
        key.Dispose();
        try
        {
            X509Certificate2 pub;
            // A certificate already on disk is trusted to match the key; unlike LoadExisting, no
            // comparison is made here.
            if (File.Exists(certPath))
            {
                pub = X509CertificateLoader.LoadCertificate(File.ReadAllBytes(certPath));
            }
            else
            {
                var req = new CertificateRequest(
                    $"CN=EvvoTix PoC {role} (deneysel)",
                    ecdsa, HashAlgorithmName.SHA256);
                req.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature, critical: true));
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new("1.3.6.1.5.5.7.3.1"), new("1.3.6.1.5.5.7.3.2") }, false));

                // Valid from one day back, to tolerate clock skew, for five years.
                using var created = req.CreateSelfSigned(
                    DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
                File.WriteAllBytes(certPath, created.Export(X509ContentType.Cert));
                // Reloaded from the DER bytes so the object carries no private key before
                // CopyWithPrivateKey attaches ecdsa.
                pub = X509CertificateLoader.LoadCertificate(created.Export(X509ContentType.Cert));
            }

            var withKey = pub.CopyWithPrivateKey(ecdsa);
            pub.Dispose();
            return new DeviceIdentity(withKey, ecdsa, role);
        }
        catch
        {
            // No DeviceIdentity will own the wrapper.
            ecdsa.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Bu rolün anahtarını ve sertifikasını siler. Sonraki LoadOrCreate yenisini üretir.
    /// </summary>
    public static bool Delete(string role, string? dataDir = null)
    {
        var dir = dataDir ?? Paths.RoleDir(role);
        var keyName = KeyName(role, dir);
        var changed = false;
        // Without options this checks only the user store; machine keys are removed with
        // DeleteMachine.
        if (CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider))
        {
            using var key = CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider);
            key.Delete();
            changed = true;
        }
        var certPath = Path.Combine(dir, "identity.cer");
        if (File.Exists(certPath)) { File.Delete(certPath); changed = true; }
        return changed;
    }

    /// <summary>
    /// The fingerprint is the lowercase hex SHA-256 of the SubjectPublicKeyInfo, so it stays the
    /// same when the certificate is reissued for the same key.
    /// </summary>
    public static string FingerprintOf(X509Certificate cert)
    {
        if (cert is X509Certificate2 cert2)
            return Convert.ToHexStringLower(SHA256.HashData(cert2.PublicKey.ExportSubjectPublicKeyInfo()));
        using var copy = X509CertificateLoader.LoadCertificate(cert.GetRawCertData());
        return Convert.ToHexStringLower(SHA256.HashData(copy.PublicKey.ExportSubjectPublicKeyInfo()));
    }
    /// <summary>
    /// Takes the first 16 hex characters in four groups of four, for example "ab12 cd34 ef56 7890";
    /// a string shorter than 16 characters throws.
    /// </summary>
    public static string Short(string fingerprint) =>
        string.Join(" ", Enumerable.Range(0, 4).Select(i => fingerprint.Substring(i * 4, 4)));

    public byte[] Sign(byte[] data) => _key.SignData(data, HashAlgorithmName.SHA256);

    /// <summary>Verinin bu aygıtın anahtarıyla imzalandığını doğrular.</summary>
    public bool VerifyOwn(byte[] data, byte[] signature) =>
        _key.VerifyData(data, signature, HashAlgorithmName.SHA256);

    /// <summary>
    /// Prefix + role + "-" + the first 12 hex characters of SHA-256 over the lowercased full path
    /// of dir.
    /// </summary>
    private static string KeyName(string role, string dir) =>
        KeyPrefix + role + "-" + Convert.ToHexStringLower(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(dir).ToLowerInvariant()))).Substring(0, 12);

    public void Dispose()
    {
        Certificate.Dispose();
        _key.Dispose();
    }
}
