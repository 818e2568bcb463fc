// STAND-IN (stubs/cng): Windows CNG for the library's Linux build. `CngKey` and `ECDsaCng` are
// declared in EvvoTix.Poc.Session, so DeviceIdentity finds them before System.Security.Cryptography's
// Windows-only types. A named key is a P-256 key kept as a PKCS#8 PEM file that only its owner can
// read, under the local application data folder ("user") or beside it ("machine"); signing and
// verifying are real ECDSA. Compiled only when the library is not built on Windows.
using System.Security.Cryptography;

namespace EvvoTix.Poc.Session;

/// <summary>A named, persisted P-256 key (stand-in for the CNG key store).</summary>
public sealed class CngKey : IDisposable
{
    private readonly string _path;

    private CngKey(string path, ECDsa key)
    {
        _path = path;
        Key = key;
    }

    internal ECDsa Key { get; }

    public static bool Exists(string keyName, CngProvider provider) => Exists(keyName, provider, CngKeyOpenOptions.None);

    public static bool Exists(string keyName, CngProvider provider, CngKeyOpenOptions options) =>
        File.Exists(CngKeyFiles.Of(keyName, options.HasFlag(CngKeyOpenOptions.MachineKey)));

    public static CngKey Open(string keyName, CngProvider provider) => Open(keyName, provider, CngKeyOpenOptions.None);

    public static CngKey Open(string keyName, CngProvider provider, CngKeyOpenOptions options)
    {
        var path = CngKeyFiles.Of(keyName, options.HasFlag(CngKeyOpenOptions.MachineKey));
        if (!File.Exists(path)) throw new CryptographicException("Anahtar yok: " + keyName);
        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(path));
        return new CngKey(path, key);
    }

    public static CngKey Create(CngAlgorithm algorithm, string? keyName, CngKeyCreationParameters? creationParameters)
    {
        if (algorithm != CngAlgorithm.ECDsaP256 || keyName is null)
            throw new NotSupportedException("Yalnız adlı ECDsaP256 anahtarları");
        var path = CngKeyFiles.Of(keyName, creationParameters?.KeyCreationOptions.HasFlag(CngKeyCreationOptions.MachineKey) == true);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // CreateNew: an existing key is never overwritten, as with CNG.
        using (var f = new FileStream(path, new FileStreamOptions
               {
                   Mode = FileMode.CreateNew, Access = FileAccess.Write,
                   UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
               }))
        using (var w = new StreamWriter(f))
            w.Write(key.ExportPkcs8PrivateKeyPem());
        return new CngKey(path, key);
    }

    public void Delete()
    {
        File.Delete(_path);
        Dispose();
    }

    public void Dispose() => Key.Dispose();
}

/// <summary>ECDSA over a <see cref="CngKey"/> stand-in; its parameters can be exported, as
/// CertificateRequest and CopyWithPrivateKey need on Linux.</summary>
public sealed class ECDsaCng : ECDsa
{
    private readonly ECDsa _key;

    public ECDsaCng(CngKey key)
    {
        _key = ECDsa.Create(key.Key.ExportParameters(true));
        KeySizeValue = _key.KeySize;
        LegalKeySizesValue = _key.LegalKeySizes;
    }

    public override byte[] SignHash(byte[] hash) => _key.SignHash(hash);
    public override bool VerifyHash(byte[] hash, byte[] signature) => _key.VerifyHash(hash, signature);
    public override ECParameters ExportParameters(bool includePrivateParameters) => _key.ExportParameters(includePrivateParameters);
    public override ECParameters ExportExplicitParameters(bool includePrivateParameters) => _key.ExportExplicitParameters(includePrivateParameters);
    public override void ImportParameters(ECParameters parameters) => _key.ImportParameters(parameters);
    public override void GenerateKey(ECCurve curve) => _key.GenerateKey(curve);

    protected override void Dispose(bool disposing)
    {
        if (disposing) _key.Dispose();
        base.Dispose(disposing);
    }
}
