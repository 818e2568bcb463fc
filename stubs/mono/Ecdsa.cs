// STAND-IN (stubs/mono): for the installer's net48 build under Mono only. Mono 6.8 has no ECDSA and
// no CertificateRequest, so ECDSA P-256, the named key store and the self-signed certificate are
// done here with BouncyCastle, under the names the linked library sources use (declared in
// EvvoTix.Poc.Session, they are found before System.Security.Cryptography's). Keys are kept exactly
// as the library's Linux stand-in (stubs/cng) keeps them: an owner-only PKCS#8 PEM file per key
// name under the local application data folder, so the installer and the host share them.
// Signatures are IEEE P1363 (r || s), as .NET's ECDsa gives them.
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace EvvoTix.Poc.Session;

/// <summary>ECDSA P-256 with SHA-256 over BouncyCastle keys.</summary>
public class ECDsa : IDisposable
{
    internal ECPublicKeyParameters? Public;
    internal ECPrivateKeyParameters? Private;

    public static ECDsa Create() => new();

    public byte[] ExportSubjectPublicKeyInfo() =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Public ?? throw new CryptographicException("anahtar yok")).GetDerEncoded();

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        Public = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(source.ToArray());
        Private = null;
        bytesRead = source.Length;
    }

    public byte[] SignData(byte[] data, HashAlgorithmName hash)
    {
        var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
        signer.Init(true, Private ?? throw new CryptographicException("özel anahtar yok"));
        var rs = signer.GenerateSignature(Sha256(data));
        var sig = new byte[64];
        rs[0].ToByteArrayUnsigned().CopyTo(sig, 32 - rs[0].ToByteArrayUnsigned().Length);
        rs[1].ToByteArrayUnsigned().CopyTo(sig, 64 - rs[1].ToByteArrayUnsigned().Length);
        return sig;
    }

    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash) =>
        VerifyData(data.AsSpan(), signature.AsSpan(), hash);

    public bool VerifyData(Stream data, byte[] signature, HashAlgorithmName hash)
    {
        using var buffer = new MemoryStream();
        data.CopyTo(buffer);
        return VerifyData(buffer.ToArray(), signature, hash);
    }

    public bool VerifyData(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, HashAlgorithmName hash)
    {
        if (signature.Length != 64 || Public is null) return false;
        var verifier = new ECDsaSigner();
        verifier.Init(false, Public);
        return verifier.VerifySignature(Sha256(data.ToArray()),
            new BigInteger(1, signature.Slice(0, 32).ToArray()), new BigInteger(1, signature.Slice(32).ToArray()));
    }

    private static byte[] Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(data);
    }

    public virtual void Dispose() { }
}

/// <summary>A named, persisted P-256 key (stand-in for the CNG key store).</summary>
public sealed class CngKey : IDisposable
{
    private readonly string _path;

    private CngKey(string path, ECPrivateKeyParameters key)
    {
        _path = path;
        Key = key;
    }

    internal ECPrivateKeyParameters Key { get; }

    public static bool Exists(string keyName, CngProvider provider) => Exists(keyName, provider, CngKeyOpenOptions.None);

    public static bool Exists(string keyName, CngProvider provider, CngKeyOpenOptions options) =>
        File.Exists(CngKeyFiles.Of(keyName, (options & CngKeyOpenOptions.MachineKey) != 0));

    public static CngKey Open(string keyName, CngProvider provider) => Open(keyName, provider, CngKeyOpenOptions.None);

    public static CngKey Open(string keyName, CngProvider provider, CngKeyOpenOptions options)
    {
        var path = CngKeyFiles.Of(keyName, (options & CngKeyOpenOptions.MachineKey) != 0);
        if (!File.Exists(path)) throw new CryptographicException("Anahtar yok: " + keyName);
        var pem = File.ReadAllText(path);
        var body = pem.Substring(pem.IndexOf('\n') + 1, pem.LastIndexOf("-----END", StringComparison.Ordinal) - pem.IndexOf('\n') - 1);
        return new CngKey(path, (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(body)));
    }

    public static CngKey Create(CngAlgorithm algorithm, string? keyName, CngKeyCreationParameters? creationParameters)
    {
        if (algorithm != CngAlgorithm.ECDsaP256 || keyName is null)
            throw new NotSupportedException("Yalnız adlı ECDsaP256 anahtarları");
        var path = CngKeyFiles.Of(keyName, (creationParameters?.KeyCreationOptions & CngKeyCreationOptions.MachineKey) != 0);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var key = (ECPrivateKeyParameters)gen.GenerateKeyPair().Private;
        var der = PrivateKeyInfoFactory.CreatePrivateKeyInfo(key).GetDerEncoded();
        // CreateNew: an existing key is never overwritten, as with CNG; the file is made owner-only
        // before the key is written into it.
        using (var f = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
        {
            chmod(path, 0x180 /* 0600 */);
            using var w = new StreamWriter(f);
            w.Write("-----BEGIN PRIVATE KEY-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks)
                .Replace("\r\n", "\n") + "\n-----END PRIVATE KEY-----\n");
        }
        return new CngKey(path, key);
    }

    public void Delete() => File.Delete(_path);

    public void Dispose() { }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int chmod(string path, int mode);
}

/// <summary>ECDSA over a <see cref="CngKey"/> stand-in.</summary>
public sealed class ECDsaCng : ECDsa
{
    public ECDsaCng(CngKey key)
    {
        Private = key.Key;
        Public = new ECPublicKeyParameters("EC", key.Key.Parameters.G.Multiply(key.Key.D).Normalize(), SecObjectIdentifiers.SecP256r1);
    }
}

/// <summary>A self-signed certificate request for an ECDSA P-256 key.</summary>
public sealed class CertificateRequest(string subjectName, ECDsa key, HashAlgorithmName hashAlgorithm)
{
    public Collection<System.Security.Cryptography.X509Certificates.X509Extension> CertificateExtensions { get; } = [];

    public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        var gen = new X509V3CertificateGenerator();
        var name = new X509Name(subjectName);
        gen.SetSerialNumber(new BigInteger(1, Guid.NewGuid().ToByteArray()));
        gen.SetIssuerDN(name);
        gen.SetSubjectDN(name);
        gen.SetNotBefore(notBefore.UtcDateTime);
        gen.SetNotAfter(notAfter.UtcDateTime);
        gen.SetPublicKey(key.Public);
        foreach (var e in CertificateExtensions)
            gen.AddExtension(e.Oid!.Value, e.Critical, Asn1Object.FromByteArray(e.RawData));
        var cert = gen.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", key.Private));
        return new X509Certificate2(cert.GetEncoded());
    }
}

/// <summary>What net48 and Mono lack on certificates: the EC public key, SPKI, and a certificate's private key.</summary>
public static class CertificateKeys
{
    private static readonly ConditionalWeakTable<X509Certificate2, ECDsa> s_private = new();

    public static byte[] ExportSubjectPublicKeyInfo(this PublicKey key) =>
        new SubjectPublicKeyInfo(new AlgorithmIdentifier(new DerObjectIdentifier(key.Oid.Value),
            Asn1Object.FromByteArray(key.EncodedParameters.RawData)), key.EncodedKeyValue.RawData).GetDerEncoded();

    public static ECDsa? GetECDsaPublicKey(this X509Certificate2 cert)
    {
        if (cert.PublicKey.Oid.Value != "1.2.840.10045.2.1") return null;
        var k = ECDsa.Create();
        k.ImportSubjectPublicKeyInfo(cert.PublicKey.ExportSubjectPublicKeyInfo(), out _);
        return k;
    }

    public static X509Certificate2 CopyWithPrivateKey(this X509Certificate2 cert, ECDsa key)
    {
        var copy = new X509Certificate2(cert.RawData);
        s_private.Add(copy, key);
        return copy;
    }

    /// <summary>The key a certificate was joined with by <see cref="CopyWithPrivateKey"/>, for the TLS stand-in.</summary>
    internal static ECPrivateKeyParameters? PrivateKeyOf(X509Certificate2 cert) =>
        s_private.TryGetValue(cert, out var k) ? k.Private : null;
}
