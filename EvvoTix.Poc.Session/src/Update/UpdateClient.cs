using System.Globalization;

namespace EvvoTix.Poc.Session.Update;

/// <summary>
/// İstemci tarafı güncelleme akışı: manifesti kaynaktan al ve güvenilen anahtarlarla, kurulu sürüm,
/// kanal ve son görülen sıra numarasına göre değerlendir; teklif edilen paketi indirme klasörüne
/// <c>&lt;sıra&gt;/setup.exe</c> olarak (yarım kalan indirmeyi sürdürerek) indir, yanına <c>setup.sig</c>
/// yaz ve boyut, SHA-256 ve imzayı doğrula.
/// </summary>
public sealed class UpdateClient
{
    public const string Channel = "stable";
    public const string SetupFile = "setup.exe";
    private const string SequenceFile = "sequence.txt";

    private readonly IUpdateSource _source;
    private readonly IReadOnlyList<byte[]> _keys;
    private readonly string _installed;
    private readonly string _downloadDir;
    private readonly DiagLog? _log;

    public UpdateClient(IUpdateSource source, IReadOnlyList<byte[]> trustedKeys, string installedVersion,
        string downloadDir, DiagLog? log)
    {
        _source = source;
        _keys = trustedKeys;
        _installed = installedVersion;
        _downloadDir = downloadDir;
        _log = log;
    }

    /// <summary>Son kabul edilen manifestin sıra numarası; daha küçüğü Replay sayılır.</summary>
    private long LastSequence
    {
        get
        {
            try { return long.Parse(File.ReadAllText(Path.Combine(_downloadDir, SequenceFile)), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is IOException or FormatException or OverflowException) { return 0; }
        }
    }

    /// <summary>Yayın ya da teklif yoksa <see cref="UpdateVerdict.UpToDate"/>: kurulacak bir şey yok.</summary>
    public async Task<(UpdateVerdict Verdict, UpdateManifest? Manifest)> CheckAsync(CancellationToken ct)
    {
        var got = await _source.GetManifestAsync(ct).ConfigureAwait(false);
        if (got is null)
        {
            _log?.Event("update.none");
            return (UpdateVerdict.UpToDate, null);
        }
        long last = LastSequence;
        var (verdict, manifest) = UpdateVerifier.Check(got.Value.ManifestJson, got.Value.Signature, _keys,
            _installed, Channel, last);
        if (verdict is UpdateVerdict.Newer or UpdateVerdict.UpToDate && manifest!.Sequence > last)
        {
            Directory.CreateDirectory(_downloadDir);
            File.WriteAllText(Path.Combine(_downloadDir, SequenceFile), manifest.Sequence.ToString(CultureInfo.InvariantCulture));
        }
        _log?.Event("update.checked", ("verdict", verdict), ("version", manifest?.Version));
        return (verdict, manifest);
    }

    /// <summary>Dönüş: <c>setup.exe</c> ve <c>setup.sig</c> içeren klasör. Doğrulanamayan paket silinir.</summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double>? progress, CancellationToken ct)
    {
        // The download address is part of the signed manifest; it must name this source.
        if (!manifest.SetupUrl.StartsWith(_source.AllowedPrefix, StringComparison.Ordinal))
            throw new InvalidDataException("paket adresi bu kaynağa ait değil: " + manifest.SetupUrl);
        var dir = Path.Combine(_downloadDir, manifest.Sequence.ToString(CultureInfo.InvariantCulture));
        Directory.CreateDirectory(dir);
        var part = Path.Combine(dir, SetupFile + ".part");
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        FileStream? dst = null;
        byte[] sig;
        try
        {
            // The source opens the sink at the offset it really sends from, which may be earlier
            // than asked; the partial file is cut back to that point.
            sig = await _source.DownloadAsync(manifest, have, at =>
            {
                dst = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                dst.SetLength(at);
                dst.Position = at;
                return dst;
            }, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            if (dst != null) await dst.DisposeAsync().ConfigureAwait(false);
        }
        _log?.Event("update.downloaded", ("version", manifest.Version), ("from", have));
        if (!UpdateVerifier.VerifyPackage(part, manifest, sig, _keys, out var why))
        {
            File.Delete(part);
            _log?.Event("update.verify_failed", ("why", why));
            throw new InvalidDataException("paket doğrulanamadı: " + why);
        }
        var setup = Path.Combine(dir, SetupFile);
        File.Move(part, setup, overwrite: true);
        UpdateFiles.WriteSig(Path.Combine(dir, UpdateFiles.SetupSig), sig);
        return dir;
    }
}
