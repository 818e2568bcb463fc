using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace EvvoTix.Poc.Session;

/// <summary>Viewer tarafı: gelen pano içeriğini toplar ve işin nasıl bittiğini raporlar.</summary>
public sealed class ClipboardReceiver : IDisposable
{
    /// <summary>Toplamı bu boyutu aşan iş de dosya aktarımı sayılır.</summary>
    public const long LargeTransfer = 4L << 20;

    /// <summary>İndirmeden sonra diskte en az bu kadar boş yer kalmalı; yoksa iş reddedilir.</summary>
    public const long MinFreeAfter = 512L << 20;

    public event Action<ClipboardDelivery>? Completed;
    public event Action<string>? Rejected;

    /// <summary>Her parçadan sonra ilerleme bildirilir.</summary>
    public event Action<long, long>? Progress;   // alınan toplam, beklenen toplam

    /// <summary>Manifest kabul edildiğinde: toplam boyut ve kaç dosya geleceği.</summary>
    public event Action<long, int>? Started;
    private readonly string _tempRoot;
    private readonly object _gate = new();
    private bool _sensitive;

    /// <summary>
    /// Directories under the temp root older than 24 hours are deleted here; a folder that cannot
    /// be deleted is skipped, and a failure to list the root is ignored, so construction never
    /// throws for IO or access errors.
    /// </summary>
    public ClipboardReceiver(string tempRoot)
    {
        _tempRoot = tempRoot;
        try
        {
            if (Directory.Exists(tempRoot))
                foreach (var d in new DirectoryInfo(tempRoot).GetDirectories()
                                      .Where(d => DateTime.UtcNow - d.CreationTimeUtc > TimeSpan.FromHours(24)))
                {
                    try { d.Delete(true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Testler için boş alan ölçümünü değiştirir. NULL dönerse "ölçülemiyor" demektir;
    /// iş reddedilmez, hata sayılmaz.</summary>
    internal Func<long?>? FreeBytesOverride { get; set; }

    private long? FreeBytes()
    {
        // When the test hook is set, it fully replaces the real measurement, and the temp root is
        // not created.
        if (FreeBytesOverride is { } forced) return forced();
        try
        {
            // The folder is created first so that GetFullPath and GetPathRoot resolve to the drive
            // that will actually receive the files.
            Directory.CreateDirectory(_tempRoot);
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_tempRoot))!).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Bilinemiyor ≠ yetersiz.
            return null;
        }
    }

    private int _id = -1;
    private List<ClipboardSync.Item>? _items;
    private long[]? _got = [];
    private MemoryStream[]? _mem = [];      // düz veri kalemleri için
    private FileStream? _file;              // aktif dosya
    private string? _dir;                   // bu işin geçici klasörü
    private int _fileItem = -1;

    /// <summary>Dosya ve klasör kalemlerinin diske yazılmasına izin verilip verilmediği; varsayılan hayır.</summary>
    public Func<bool> FilesAllowed { get; set; } = () => false;

    bool _filesDropped;

    /// <summary>Manifest geçersizse işi başlatma; durumu sıfırla ve reddi bildir.</summary>
    public void OnManifest(ReadOnlySpan<byte> json)
    {
        var (id, items, reason) = ClipboardSync.ParseManifest(json);
        lock (_gate)
        {
            // Any unfinished previous job is dropped before parsing is evaluated, so even a
            // rejected manifest cancels the transfer in progress.
            Reset(deletePartial: true);        // yarım kalmış önceki iş de temizlensin
            if (items is null) { Rejected?.Invoke(reason ?? "geçersiz"); return; }
            // An empty manifest leaves the receiver idle and raises neither Completed nor
            // Rejected.
            if (items.Count == 0) return;

            // Sığıyor mu? Yazmaya başlamadan ÖNCE bak.
            long need = items.Where(i => i.Kind == ClipboardSync.Kind.File).Sum(i => i.Size);
            // Free space is checked only when files will really be written; an unknown measurement
            // (null) lets the job through. Example: 1000 MB free and 600 MB incoming leaves 400
            // MB, which is below the 512 MB floor, so the job is rejected.
            if (need > 0 && FilesAllowed() && FreeBytes() is { } left && left - need < MinFreeAfter)
            { Rejected?.Invoke($"yetersiz disk alanı ({need >> 20} MB gelecek, {left >> 20} MB boş)"); return; }
            _filesDropped = false;
            // Dosyalara izin yoksa dosya kalemleri alınır ama diske yazılmaz.
            if (items.Any(i => i.Kind is ClipboardSync.Kind.File or ClipboardSync.Kind.Dir)
                && !FilesAllowed())
                _filesDropped = true;

            _id = id;
            _items = items;
            _sensitive = ClipboardSync.ManifestSensitive(json);
            // Arayüz için önceden toplam boyut ve dosya sayısı.
            Started?.Invoke(items.Sum(i => i.Size), items.Count(i => i.Kind == ClipboardSync.Kind.File));
            // Counters and buffers are indexed by manifest position, and chunk frames address
            // items by that same index.
            _got = new long[items.Count];
            _mem = new MemoryStream[items.Count];
            if (!_filesDropped && items.Any(i => i.Kind is ClipboardSync.Kind.File or ClipboardSync.Kind.Dir))
            {
                _dir = Path.Combine(_tempRoot,
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
                Directory.CreateDirectory(_dir);
                // Boş klasörlerin kendilerini oluştur (içeriği gelmez ama yapı korunsun).
                for (int k = 0; k < items.Count; k++)
                {
                    var it = items[k];
                    // Directories and zero-length files never receive chunks, so they are created
                    // here; otherwise they would never appear on disk.
                    if (it.Kind == ClipboardSync.Kind.Dir) Directory.CreateDirectory(SafeFull(it.Path));
                    else if (it.Kind == ClipboardSync.Kind.File && it.Size == 0)
                    { Directory.CreateDirectory(Path.GetDirectoryName(SafeFull(it.Path))!); File.WriteAllBytes(SafeFull(it.Path), []); }
                }
            }
            // A manifest whose items are all zero-sized is already complete and is delivered
            // immediately.
            TryComplete();
        }
    }

    /// <summary>Bir kalemin veri parçası: dosyalar doğrudan diske yazılır, diğer kalemler bellekte toplanır.</summary>
    public void OnChunk(ReadOnlySpan<byte> frame)
    {
        // Frame layout is an item-relative job id as little-endian int32, then the item index as
        // int32, then payload. Frames shorter than the 8-byte header are ignored silently.
        if (frame.Length < 8) return;
        int id = BinaryPrimitives.ReadInt32LittleEndian(frame);
        int item = BinaryPrimitives.ReadInt32LittleEndian(frame[4..]);
        var data = frame[8..];
        lock (_gate)
        {
            // Chunks for a stale job id or an out-of-range index are dropped without rejecting, so
            // late frames from an earlier job cannot corrupt the current one.
            if (id != _id || _items is null || item < 0 || item >= _items.Count) return;
            var it = _items[item];
            // The overflow check runs before writing, so no bytes beyond the declared size ever
            // reach disk or memory.
            if (_got![item] + data.Length > it.Size)      // manifestten fazla veri
            { Rejected?.Invoke("bildirilenden fazla veri"); Reset(true); return; }

            if (it.Kind == ClipboardSync.Kind.File)
            {
                // Dropped file data is still counted so that the job can reach completion and
                // deliver its text and image parts.
                if (_filesDropped) { _got![item] += data.Length; TryComplete(); return; }
                // Only one file stream is open at a time; switching to another item closes the
                // current one, and FileMode.Create truncates any earlier content.
                if (_fileItem != item)
                {
                    _file?.Dispose();
                    var path = SafeFull(it.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
                    _fileItem = item;
                }
                _file!.Write(data);
            }
            else if (it.Kind != ClipboardSync.Kind.Dir)
                (_mem![item] ??= new MemoryStream((int)Math.Min(it.Size, 32L << 20))).Write(data);

            _got![item] += data.Length;
            // The stream is closed as soon as the file is complete, so the delivered file is not
            // held locked.
            if (_got[item] == it.Size && _fileItem == item) { _file?.Dispose(); _file = null; _fileItem = -1; }
            Progress?.Invoke(_got!.Sum(), _items!.Sum(i => i.Size));
            TryComplete();
        }
    }


    /// <summary>Yol içindeki .. ile geçici klasörün dışına çıkılamaz; tam yola çözülerek doğrulanır.</summary>
    private string SafeFull(string rel)
    {
        // The trailing separator in the prefix check stops a sibling folder that shares the name
        // prefix from passing; ".." segments are resolved by GetFullPath before the comparison.
        var full = Path.GetFullPath(Path.Combine(_dir!, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(Path.GetFullPath(_dir!) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("güvensiz dosya yolu");
        return full;
    }

    private void TryComplete()
    {
        if (_items is null) return;
        // Delivery happens only when every item's received count equals its declared size exactly.
        for (int i = 0; i < _items.Count; i++) if (_got![i] != _items[i].Size) return;

        string? Str(ClipboardSync.Kind k)
        {
            var idx = _items.FindIndex(x => x.Kind == k);
            return idx >= 0 ? Encoding.UTF8.GetString(_mem![idx]?.ToArray() ?? []) : null;
        }
        var pngIdx = _items.FindIndex(x => x.Kind == ClipboardSync.Kind.Png);
        // Roots are the distinct first path segments, so a tree is handed over as its top-level
        // entries. For example, "a/b.txt" and "a/c.txt" give the single root "a".
        var roots = _filesDropped || _dir == null ? new List<string>() :
            _items.Where(x => x.Kind is ClipboardSync.Kind.File or ClipboardSync.Kind.Dir)
                  .Select(x => x.Path.Split('/')[0]).Distinct().Select(n => Path.Combine(_dir, n)).ToList();
        var details = _filesDropped ? new List<(string, long)>() :
            _items.Where(x => x.Kind is ClipboardSync.Kind.File or ClipboardSync.Kind.Dir)
                  .Select(x => (x.Path, x.Size)).ToList();
        var d = new ClipboardDelivery(Str(ClipboardSync.Kind.Text), Str(ClipboardSync.Kind.Rtf),
            Str(ClipboardSync.Kind.Html), pngIdx >= 0 ? (_mem![pngIdx]?.ToArray() ?? []) : null,
            _filesDropped ? null : _dir, roots, _filesDropped, details, _sensitive);
        // Reset runs before raising Completed so that a handler starting a new job sees a clean
        // state; the folder stays on disk for the receiver of the delivery.
        Reset(deletePartial: false);                      // başarılı: temizlik teslimatı alanın sorumluluğu
        Completed?.Invoke(d);
    }

    /// <summary>Seans bitti / teslimat alındı: dosya yazıcıyı kapat, tamamlanmamış klasörü sil.</summary>
    private void Reset(bool deletePartial)
    {
        _file?.Dispose(); _file = null; _fileItem = -1;
        // The folder is removed only if at least one item is incomplete, so a finished delivery is
        // never deleted.
        if (deletePartial && _dir is not null && _items is not null
            && _got!.Where((g, i) => g != _items[i].Size).Any())
        {
            try { Directory.Delete(_dir, true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        _items = null; _id = -1; _dir = null; _got = []; _mem = [];
    }

    /// <summary>Dosya/klasör içeren ya da büyük bir iş sürüyor mu.</summary>
    public bool FileTransferInProgress
    {
        get { lock (_gate) {
                // True while any job containing files or directories is open, or while a job
                // totalling 4 MiB or more is open.
                return _items is { } its && (its.Any(i => i.Kind is ClipboardSync.Kind.File or ClipboardSync.Kind.Dir)
                    || its.Sum(i => i.Size) >= LargeTransfer);
            } }
    }

    /// <summary>Yarıda iptal: yarım kalan dosyalar da silinir.</summary>
    public void Abort()
    {
        lock (_gate) Reset(deletePartial: true);
    }

    public void Dispose()
    { lock (_gate) { Reset(deletePartial: true); } }
}
