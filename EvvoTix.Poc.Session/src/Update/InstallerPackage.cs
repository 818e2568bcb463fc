/*
 * A signed installer folder is verified and then copied into the data directory's installer
 * folder, and the manifest that was published can be read back. Publish checks the manifest
 * signature, then checks the setup file against that manifest, and only then copies, under a lock,
 * staging each file as .tmp before moving it into place.
 */
namespace EvvoTix.Poc.Session.Update;

/// <summary>
/// Sunucunun <c>/beltaro</c> adresinde sunduğu yükleyici (<c>&lt;veri&gt;/installer</c>). Yalnız güvenilen
/// anahtarlarla imzalı bir paket yayınlanır: manifest imzası, boyut, SHA-256 ve paket imzası tutmazsa
/// yayındaki paket olduğu gibi kalır.
/// </summary>
public sealed class InstallerPackage
{
    private readonly string _dir;
    private readonly IReadOnlyList<byte[]> _keys;
    private readonly object _gate = new();

    public InstallerPackage(string dataDir, IReadOnlyList<byte[]> trustedKeys)
    {
        _dir = Path.Combine(dataDir, "installer");
        _keys = trustedKeys;
    }

    public string FilePath => Path.Combine(_dir, InstallerDownload.FileName);

    private string ManifestPath => Path.Combine(_dir, UpdateFiles.Manifest);

    /// <summary><paramref name="sourceDir"/>: <see cref="UpdateFiles"/> düzeninde imzalı paket klasörü.</summary>
    public UpdateManifest Publish(string sourceDir)
    {
        // Both checks run before any write, so an exception here leaves the published files as
        // they were.
        var bytes = File.ReadAllBytes(Path.Combine(sourceDir, UpdateFiles.Manifest));
        if (!UpdateVerifier.VerifySignature(bytes, UpdateFiles.ReadSig(Path.Combine(sourceDir, UpdateFiles.ManifestSig)), _keys))
            throw new InvalidDataException("yükleyici manifest imzası geçersiz");
        var m = UpdateManifest.Parse(bytes);
        // GetFileName drops any directory part of the manifest's setup name, so only a file
        // directly in sourceDir is used.
        var setup = Path.Combine(sourceDir, Path.GetFileName(m.SetupName));
        if (!UpdateVerifier.VerifyPackage(setup, m, UpdateFiles.ReadSig(Path.Combine(sourceDir, UpdateFiles.SetupSig)), _keys, out var why))
            throw new InvalidDataException("yükleyici doğrulanamadı: " + why);
        lock (_gate)
        {
            Directory.CreateDirectory(_dir);
            File.Copy(setup, FilePath + ".tmp", overwrite: true);
            File.WriteAllBytes(ManifestPath + ".tmp", bytes);
            // Each move replaces its target in one step, so readers see the whole old file or the
            // whole new one.
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
            File.Move(ManifestPath + ".tmp", ManifestPath, overwrite: true);
        }
        return m;
    }

    /// <summary>Yayındaki yükleyicinin manifesti; yayın yoksa ya da okunamıyorsa null.</summary>
    public UpdateManifest? Current()
    {
        try
        {
            // The manifest is parsed only when the installer file exists. A missing manifest
            // throws an IOException, which yields null.
            return File.Exists(FilePath) ? UpdateManifest.Parse(File.ReadAllBytes(ManifestPath)) : null;
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidDataException
                                  or KeyNotFoundException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }
}
