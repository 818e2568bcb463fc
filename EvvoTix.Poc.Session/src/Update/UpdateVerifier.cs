/*
 * Decides, in two stages, whether an update may be installed. Check verifies the raw manifest
 * bytes against a caller-supplied list of public keys and parses them only after that passes. It
 * then ranks the manifest against the expected product, platform and channel, the last seen
 * sequence and the installed version. After download, VerifyPackage checks the file's size,
 * SHA-256 and its own signature against the same key list, stopping at the first mismatch with a
 * reason. CompareVersions supplies the version ordering that Evaluate uses.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace EvvoTix.Poc.Session.Update;

public static class UpdateVerifier
{
    /// <summary>
    /// Tries each trusted key in turn and returns true on the first key whose ECDSA SHA-256
    /// verification passes; an empty key list always yields false.
    /// </summary>
    public static bool VerifySignature(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature,
        IEnumerable<byte[]> trustedSpki)
    {
        // Anahtar, MANİFESTTEN GELMEZ.
        foreach (var spki in trustedSpki)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            if (ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256))
                return true;
        }
        return false;
    }

    /// İndirilen paketin imzası: dosya akışıyla.
    public static bool VerifyFileSignature(string path, ReadOnlySpan<byte> signature,
        IEnumerable<byte[]> trustedSpki)
    {
        foreach (var spki in trustedSpki)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            // The file is reopened for each key because verifying reads the stream to its end.
            using var fs = File.OpenRead(path);
            if (ecdsa.VerifyData(fs, signature.ToArray(), HashAlgorithmName.SHA256))
                return true;
        }
        return false;
    }

    /// Kurulum yapılan sürüm monoton artmak ZORUNDA. Eşit veya
    /// eski sürüm = kurulmaz.
    public static UpdateVerdict Evaluate(UpdateManifest m, string installedVersion,
        string channel, long lastSeenSequence)
    {
        // The checks run in a fixed order, so a manifest that is wrong on several counts reports
        // only the first one, e.g. wrong product before wrong channel.
        if (!string.Equals(m.Product, UpdateManifest.ProductName, StringComparison.Ordinal))
            return UpdateVerdict.WrongProduct;
        if (!string.Equals(m.Platform, UpdateManifest.PlatformName, StringComparison.Ordinal))
            return UpdateVerdict.WrongPlatform;    // x64 paket x86'ya gitmez
        if (!string.Equals(m.Channel, channel, StringComparison.Ordinal))
            return UpdateVerdict.WrongChannel;
        // Only a strictly smaller sequence counts as a replay; an equal sequence passes on to the
        // version check.
        if (m.Sequence < lastSeenSequence) return UpdateVerdict.Replay;
        var cmp = CompareVersions(m.Version, installedVersion);
        if (cmp < 0) return UpdateVerdict.Downgrade;
        if (cmp == 0) return UpdateVerdict.UpToDate;
        return UpdateVerdict.Newer;
    }

    /// Tam akış. Sıra kayıtlı hüküm: bozuk/bilinmeyen manifest imzalıysa bile
    /// KURULMAZ; paket imzası/SHA ayrıca VerifyPackage'da (Check yalnız üst
    /// manifeste bakar).
    public static (UpdateVerdict Verdict, UpdateManifest? Manifest) Check(
        byte[] manifestBytes, byte[] signature, IEnumerable<byte[]> trustedSpki,
        string installedVersion, string channel, long lastSeenSequence)
    {
        // The signature covers the exact received bytes and is checked before parsing, so unsigned
        // content never reaches the JSON parser.
        if (!VerifySignature(manifestBytes, signature, trustedSpki))
            return (UpdateVerdict.BadSignature, null);
        UpdateManifest m;
        // Catches the exception types Parse raises for bad JSON, missing or mistyped fields and
        // bad dates; any other exception still propagates.
        try { m = UpdateManifest.Parse(manifestBytes); }
        catch (Exception ex) when (ex is JsonException or InvalidDataException
                                     or KeyNotFoundException or FormatException
                                     or InvalidOperationException)
        {
            return (UpdateVerdict.Malformed, null);
        }
        // Burada indirme/kurma YOK.
        return (Evaluate(m, installedVersion, channel, lastSeenSequence), m);
    }

    /// Monoton karşılaştırma; 1.0.0-poc.9 < 1.0.0-poc.12 (sayısal!), ön sürüm
    /// son sürümden önce, +etiket yok sayılır.
    public static int CompareVersions(string a, string b)
    {
        // Drops any tag after '+' and splits the core from the pre-release part at the first '-'.
        // An unparsable core becomes 0.0, so e.g. 'abc' ranks below '1.0'.
        static (Version Core, string Pre) Split(string s)
        {
            var plus = s.IndexOf('+');
            if (plus >= 0) s = s[..plus];
            var dash = s.IndexOf('-');
            var core = dash < 0 ? s : s[..dash];
            var pre = dash < 0 ? "" : s[(dash + 1)..];
            return (Version.TryParse(core, out var v) ? v : new Version(0, 0), pre);
        }
        var (ca, pa) = Split(a);
        var (cb, pb) = Split(b);
        var c = ca.CompareTo(cb);
        if (c != 0) return c;
        if (pa == pb) return 0;
        if (pa == "") return 1;   // 1.0.0, kendi ön sürümünden yenidir
        if (pb == "") return -1;
        // Compares dot-separated pre-release parts pairwise. For 'poc.9' vs 'poc.12', 'poc' ties
        // under ordinal comparison, then 9 < 12 numerically gives -1. A version that runs out of
        // parts first is older, so 'poc' < 'poc.1'.
        var xa = pa.Split('.'); var xb = pb.Split('.');
        for (var i = 0; i < Math.Max(xa.Length, xb.Length); i++)
        {
            if (i >= xa.Length) return -1;
            if (i >= xb.Length) return 1;
            int k = int.TryParse(xa[i], out var ia) && int.TryParse(xb[i], out var ib)
                ? ia.CompareTo(ib) : string.CompareOrdinal(xa[i], xb[i]);
            if (k != 0) return k;
        }
        return 0;
    }

    /// İndirilen paket: boyut + SHA-256 + imza.
    public static bool VerifyPackage(string path, UpdateManifest m, byte[] packageSignature,
        IEnumerable<byte[]> trustedSpki, out string? why)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists || fi.Length != m.SetupSize) { why = $"boyut {(fi.Exists ? fi.Length : -1)} ≠ {m.SetupSize}"; return false; }
        string hash;
        using (var fs = File.OpenRead(path))
            hash = Convert.ToHexString(SHA256.HashData(fs));
        if (hash != m.SetupSha256) { why = "SHA-256 manifestle uyuşmuyor"; return false; }
        // The signature is checked last, after the cheaper size and hash checks.
        if (!VerifyFileSignature(path, packageSignature, trustedSpki))
        { why = "paket imzası geçersiz"; return false; }
        why = null; return true;
    }
}
