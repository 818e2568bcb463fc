/*
 * Holds the shared limits, wire format and input checks for syncing a clipboard between two ends,
 * covering text, RTF, HTML, PNG and file trees. The sender fills an Offer, directly or through
 * TryAddPaths, which walks folders into relative-path entries. ItemsOf flattens the Offer into
 * Items, and Manifest writes them as JSON with an id and a sensitive flag. The receiver treats
 * that JSON as untrusted: ParseManifest and ParseItems check every kind, path and size against the
 * caps, and SafeRelativePath rejects paths that escape, are absolute or name devices. Small
 * helpers build and detect a cancel message, read the sensitive flag, and prefix a data chunk with
 * its id and item index.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Pano eşleme (`clip1`): iki ucun paylaşılan biçimleri (Text / RTF / HTML / PNG /
/// dosya). Bu sınıf tavanları, manifesti ve paylaşılan ayrıştırmayı içerir.
/// </summary>
public static class ClipboardSync
{
    public const string Cap = "clip1";
    /// <summary>
    /// This is 1,073,741,824 bytes. TryAddPaths and ParseItems both compare their totals against
    /// it.
    /// </summary>
    public const long MaxTotalBytes = 1024L * 1024 * 1024; // toplam boyut tavanı
    public const int MaxItems = 10_000;                    // dosya/klasör sayısı tavanı
    public const int MaxInlineBytes = 32 * 1024 * 1024;    // metin/RTF/HTML satır içi tavanı
    public const int ChunkBytes = 48 * 1024;
    public const int MaxPathChars = 1024;                  // göreli yolun karakter tavanı

    /// <summary>
    /// The lowercase member names, such as "text" and "file", are the tokens Manifest writes and
    /// ParseItems matches, so renaming a member changes the wire format.
    /// </summary>
    public enum Kind { Text, Rtf, Html, Png, Dir, File }

    /// <summary>Manifest satırı: tür, göreli yol, boyut.</summary>
    public sealed record Item(Kind Kind, string Path, long Size);

    /// <summary>Offer gönderen uçtaki somut sütunlar.</summary>
    public sealed class Offer
    {
        public string? Text;
        public string? Rtf;
        public string? Html;
        public bool Sensitive;
        public byte[]? Png;
        /// <summary>
        /// A null File marks a folder entry of size 0; otherwise File is the local source path. Rel
        /// uses forward slashes and begins with the top-level name.
        /// </summary>
        public readonly List<(string Rel, string? File, long Size)> Files = new();

        public bool HasFiles => Files.Count > 0;
        public bool IsEmpty => Text is null && Rtf is null && Html is null && Png is null && Files.Count == 0;
        /// <summary>
        /// Strings are re-encoded to UTF-8 on every read, so this counts bytes, not characters; "ğ"
        /// counts as 2.
        /// </summary>
        public long TotalBytes => Enc(Text).Length + Enc(Rtf).Length + Enc(Html).Length
            + (Png?.Length ?? 0) + Files.Sum(f => f.Size);

        internal static byte[] Enc(string? s) => s is null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(s);

        /// <summary>Okunamadığı için atlanan dosya sayısı.</summary>
        public int SkippedUnreadable { get; private set; }

        /// <summary>
        /// The file is opened with a 1-byte buffer and read/write/delete sharing, so files other
        /// programs hold open can still pass. Only I/O and access errors are counted as skipped;
        /// other exceptions propagate.
        /// </summary>
        private bool Readable(string file)
        {
            try
            {
                using var _ = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 1);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                SkippedUnreadable++;
                return false;
            }
        }

        /// <summary>Yerel yolları göreli yollu dosya kümesine çevirir.
        /// Reparse noktaları (sembolik bağlar/bağlantı noktaları) atlanır.</summary>
        public bool TryAddPaths(IEnumerable<string> paths, out string? why)
        {
            why = null;
            foreach (var full in paths)
            {
                // TrimEnd lets "D:\Docs\" yield "Docs"; a path with no final name, such as "/",
                // yields an empty string and is skipped.
                var rel = Path.GetFileName(full.TrimEnd('\\', '/'));
                if (rel.Length == 0) continue;
                if (Directory.Exists(full))
                {
                    // The folder itself is added before its contents, so an empty folder still
                    // reaches the receiver.
                    Files.Add((rel, null, 0));
                    // Reparse points are skipped so links are not followed. Inaccessible entries
                    // are silently left out, unlike unreadable files, which are counted.
                    foreach (var e in Directory.EnumerateFileSystemEntries(full, "*",
                        new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                            AttributesToSkip = FileAttributes.ReparsePoint }))
                    {
                        // For example, full "D:\Docs" and e "D:\Docs\a\b.txt" give "Docs/a/b.txt".
                        var r = rel + "/" + Path.GetRelativePath(full, e).Replace('\\', '/');
                        if (Directory.Exists(e)) Files.Add((r, null, 0));
                        else if (Readable(e)) Files.Add((r, e, new FileInfo(e).Length));
                        // Checking inside the walk stops a huge tree early; the 10,001st entry
                        // fails.
                        if (Files.Count > MaxItems) { why = $"en çok {MaxItems} dosya"; return false; }
                    }
                }
                else if (File.Exists(full) && Readable(full))
                {
                    Files.Add((rel, full, new FileInfo(full).Length));
                }
                if (Files.Count > MaxItems) { why = $"en çok {MaxItems} dosya"; return false; }
            }
            // The total also includes any text, RTF, HTML or PNG already set on the Offer.
            if (TotalBytes > MaxTotalBytes) { why = "toplam 1 GB'tan büyük"; return false; }
            return true;
        }
    }

    /// <summary>Manifest: `{"id":…,"s":hassas,"o":[{tür,yol,boyut},…]}`.</summary>
    public static byte[] Manifest(int id, IReadOnlyList<Item> items, bool sensitive = false)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            id,
            s = sensitive,
            o = items.Select(i => new { k = i.Kind.ToString().ToLowerInvariant(), p = i.Path, n = i.Size }),
        });

    /// <summary>
    /// Manifestin okuyucusu. Gönderen güvenilmez: tür adı, yol ve boyut her satırda denetlenir;
    /// red hâlinde Items null, Reason nedeni söyler.
    /// </summary>
    public static (int Id, List<Item>? Items, string? Reason) ParseManifest(ReadOnlySpan<byte> json)
    {
        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(json);
            // id must fit in an Int32. A missing field or a wrong type rejects with id -1, while
            // the "s" field is optional here.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("id", out var id)
                || !id.TryGetInt32(out var n) || !root.TryGetProperty("o", out var o))
                return (-1, null, "manifest alanları eksik");
            // The parsed id is returned even when the items are rejected, so the caller can tie
            // the reason to a transfer.
            var (items, why) = ParseItems(o, "k", "p", "n");
            return (n, items, why);
        }
        catch (JsonException) { return (-1, null, "manifest okunamadı"); }
    }

    /// <summary>Manifest ve tembel anons satırları için ortak denetim; alan adları çağırandan gelir.</summary>
    internal static (List<Item>? Items, string? Reason) ParseItems(JsonElement arr, string kind, string path, string size)
    {
        if (arr.ValueKind != JsonValueKind.Array) return (null, "öğe listesi yok");
        // The length is checked before iterating, so an oversized list is rejected without walking
        // it.
        if (arr.GetArrayLength() > MaxItems) return (null, $"en çok {MaxItems} dosya");
        var list = new List<Item>();
        long total = 0;
        foreach (var e in arr.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) return (null, "geçersiz öğe");
            // Names are compared against lowercase enum names, so "Text" or an unknown name
            // matches nothing and fails the check below.
            var k = Enum.GetValues<Kind>().Where(x => x.ToString().ToLowerInvariant() == Json.Str(e, kind)).ToArray();
            // A size must be an integer that fits an Int64 and is not negative.
            if (k.Length != 1 || !e.TryGetProperty(size, out var ne) || !ne.TryGetInt64(out var n) || n < 0)
                return (null, "geçersiz öğe");
            var rel = Json.Str(e, path);
            bool onDisk = k[0] is Kind.File or Kind.Dir;
            // Inline formats carry no path and at most MaxInlineBytes; files and folders need a
            // safe relative path, and a folder has no size.
            if (onDisk ? !SafeRelativePath(rel) : rel.Length != 0) return (null, "güvensiz dosya yolu");
            // PNG is also an inline kind, so it shares the 32 MiB cap; a Text of 33,554,433 bytes
            // or a Dir of size 5 is rejected.
            if ((k[0] == Kind.Dir && n != 0) || (!onDisk && n > MaxInlineBytes)) return (null, "geçersiz boyut");
            total += n;
            if (total > MaxTotalBytes) return (null, "toplam 1 GB'tan büyük");
            list.Add(new Item(k[0], rel, n));
        }
        return (list, null);
    }

    public static byte[] CancelRequest() => JsonSerializer.SerializeToUtf8Bytes(new { cancel = true });

    public static bool IsCancelRequest(ReadOnlySpan<byte> json)
    {
        // A cancel message is {"cancel":true}, which is 15 bytes, so anything over 64 bytes is
        // refused before parsing.
        if (json.Length > 64) return false;
        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(json);
            return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("cancel", out var c)
                && c.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Manifestin hassas (`s`) bayrağını okur; bozuk JSON'da false döner.</summary>
    public static bool ManifestSensitive(ReadOnlySpan<byte> json)
    {
        try
        {
            // The whole manifest is parsed again, separately from ParseManifest; only the JSON
            // literal true counts.
            var root = JsonSerializer.Deserialize<JsonElement>(json);
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("s", out var s)
                && s.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static List<Item> ItemsOf(Offer o)
    {
        var list = new List<Item>();
        // Inline kinds get empty paths and UTF-8 byte sizes, matching what ParseItems demands and
        // what TotalBytes counts.
        if (o.Text is not null) list.Add(new(Kind.Text, "", Offer.Enc(o.Text).Length));
        if (o.Rtf is not null) list.Add(new(Kind.Rtf, "", Offer.Enc(o.Rtf).Length));
        if (o.Html is not null) list.Add(new(Kind.Html, "", Offer.Enc(o.Html).Length));
        if (o.Png is not null) list.Add(new(Kind.Png, "", o.Png.Length));
        foreach (var (rel, file, size) in o.Files)
            list.Add(new(file is null ? Kind.Dir : Kind.File, rel, file is null ? 0 : size));
        return list;
    }

    /// <summary>Gönderenden gelen göreli yol güvenilmez girdidir:
    /// üst dizine çıkış, mutlak yol ve aygıt adları reddedilir.</summary>
    public static bool SafeRelativePath(string rel)
    {
        // The colon check rules out drive letters and alternate data streams; the backslash and
        // leading-slash checks rule out other separators and rooted paths.
        if (rel.Length > MaxPathChars || rel.Length == 0 || rel.Contains('\\')
            || rel.Contains(':') || rel.StartsWith('/')) return false;
        var invalid = Path.GetInvalidFileNameChars();
        foreach (var part in rel.Split('/'))
        {
            // Empty segments catch "a//b" and a trailing "/".
            if (part.Length == 0 || part is "." or ".." || part.IndexOfAny(invalid) >= 0) return false;
            // Windows strips trailing dots and spaces, so "a." could land on "a".
            if (part.EndsWith('.') || part.EndsWith(' ')) return false;
            // Only the text before the first dot is checked, so "con.txt" and "Com1.log" are
            // rejected, while "COM10" is five characters and passes.
            var up = part.Split('.')[0].ToUpperInvariant();
            if (up is "CON" or "PRN" or "AUX" or "NUL"
                || (up.Length == 4 && (up.StartsWith("COM") || up.StartsWith("LPT")) && char.IsDigit(up[3]))) return false;
        }
        return true;
    }

    /// <summary>`clipf`: i32 id | i32 öğe | parça baytı.</summary>
    public static byte[] ChunkHeader(int id, int item, ReadOnlySpan<byte> data)
    {
        // For id 7, item 2 and 3 data bytes, the result is 11 bytes: 07 00 00 00, then 02 00 00
        // 00, then the data.
        var b = new byte[8 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(b, id);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), item);
        data.CopyTo(b.AsSpan(8));
        return b;
    }
}

/// <summary>Karşı uçtan gelen ve yerel panoya teslim edilecek içerik.</summary>
public sealed record ClipboardDelivery(string? Text, string? Rtf, string? Html, byte[]? Png,
    string? FilesRoot, IReadOnlyList<string> TopLevelPaths, bool FilesDropped,
    IReadOnlyList<(string Rel, long Size)>? FileItems = null,
    bool Sensitive = false);
