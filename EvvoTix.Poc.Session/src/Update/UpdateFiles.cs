namespace EvvoTix.Poc.Session.Update;

/// <summary>
/// Paket klasörünün dosyaları: <c>manifest.json</c>, <c>manifest.sig</c>, manifestin <c>setup.name</c>
/// alanındaki kurulum dosyası ve <c>setup.sig</c>. İmza dosyaları tek satır base64'tür
/// (ECDSA P-256 / SHA-256, IEEE P1363 biçimi, 64 bayt).
/// </summary>
public static class UpdateFiles
{
    public const string Manifest = "manifest.json";
    public const string ManifestSig = "manifest.sig";
    public const string SetupSig = "setup.sig";

    /// <summary>Bozuk base64 <see cref="InvalidDataException"/> olur.</summary>
    public static byte[] ReadSig(string path)
    {
        try { return Convert.FromBase64String(File.ReadAllText(path).Trim()); }
        catch (FormatException ex) { throw new InvalidDataException("imza dosyası bozuk: " + Path.GetFileName(path), ex); }
    }

    public static void WriteSig(string path, byte[] signature) => File.WriteAllText(path, Convert.ToBase64String(signature));
}
