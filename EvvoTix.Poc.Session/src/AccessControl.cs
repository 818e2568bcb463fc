using System.Text.Json;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Cihaz başına (kaynak → hedef) erişim politikası. Bir cihazın hangi cihaza, ne kadar erişebileceğini bu dosya
/// belirler; etkin izin için tek doğruluk kaynağıdır.
///
/// Biçim: `access.json` (sürümlü şema; tmp + atomik taşıma). Dosya mod-zamanı izlenir: elle düzenleme bir sonraki
/// okumada devreye girer.
/// </summary>
public sealed class AccessControl
{
    public const string FileName = "access.json";

    /// <summary>cihaz başına hedef kayıt üst sınırı (savunma: aşırı büyük dosya)</summary>
    public const int MaxTargets = 256;

    private readonly string _path;
    private readonly object _gate = new();
    private Dictionary<string, AccessEntry> _entries = new(StringComparer.Ordinal);
    private DateTime _loadedStamp = DateTime.MinValue;
    private long _loadedLength = -1;
    private long _version;

    /// <summary>Politika değiştikçe artan sayaç. Değer politika durumunu özetlemez; yalnız önceden gözlenen bir
    /// değerle karşılaştırmak içindir. İki kaynak: dosya mod-zamanı (dışarıdan düzenleme; getter'daki
    /// <see cref="Refresh"/> çağrısı) ve `SetRole`/`SetPermits`/`Forget` yoluyla yapılan değişiklik
    /// (`Mutate` içinde artırılır).</summary>
    public long Version { get { Refresh(); return Interlocked.Read(ref _version); } }

    public AccessControl(string dataDir) => _path = Path.Combine(dataDir, FileName);

    public string FilePath => _path;

    public bool Exists => File.Exists(_path);

    /// <summary>tmp dosyaya yazılıp yerine taşınır; yazılan dosyanın mod-zamanı ve boyutu kaydedilir, böylece
    /// kendi yazdığımız dosya yeniden okunmaz.</summary>
    private void Save(Dictionary<string, AccessEntry> m)
    {
        var model = new FileModel(1, m.ToDictionary(x => x.Key, x => new FileEntry(
            RoleName(x.Value.Role),
            x.Value.Targets.ToDictionary(t => t.Key, t => PermNames(t.Value)))));
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(model, new JsonSerializerOptions(Json.Options) { WriteIndented = true }));
        File.Move(tmp, _path, overwrite: true);
        var fi = new FileInfo(_path);
        _loadedStamp = fi.LastWriteTimeUtc;
        _loadedLength = fi.Length;
    }

    /// <summary>Dosya yoksa ya da okunamıyorsa politika boştur (erişim SIFIR). Dönüş: durum yeniden
    /// değerlendirildi mi.</summary>
    public bool Refresh()
    {
        lock (_gate)
        {
            DateTime stamp;
            long length;
            try
            {
                var fi = new FileInfo(_path);
                if (!fi.Exists)
                {
                    // The return value is true, and Version moves on, only when entries are
                    // actually discarded; a missing file with an already empty policy counts as
                    // unchanged.
                    var hadEntries = _entries.Count > 0;
                    _entries = new(StringComparer.Ordinal);
                    _loadedStamp = DateTime.MinValue; _loadedLength = -1;
                    if (hadEntries) Interlocked.Increment(ref _version);
                    return hadEntries;
                }
                stamp = fi.LastWriteTimeUtc;
                length = fi.Length;
            }
            catch (IOException) { return false; }
            // Change detection compares both the UTC write time and the length, so an edit that
            // keeps the same timestamp but changes size is still picked up; Save records both
            // values, so our own write is not re-read.
            if (stamp == _loadedStamp && length == _loadedLength) return false;
            try
            {
                var model = JsonSerializer.Deserialize<FileModel>(File.ReadAllBytes(_path), Json.Options);
                var map = new Dictionary<string, AccessEntry>(StringComparer.Ordinal);
                foreach (var (id, entry) in model?.Devices ?? [])
                {
                    if (!ValidId(id)) continue;
                    var targets = new Dictionary<string, AccessPerm>(StringComparer.Ordinal);
                    // Only the first MaxTargets targets per device are read. Invalid ids and a
                    // target equal to its own source are dropped, so no self-permission can come
                    // from a hand edit.
                    foreach (var (tid, perms) in (entry.Targets ?? []).Take(MaxTargets))
                        if (ValidId(tid) && tid != id) targets[tid] = ParsePerms(perms);
                    map[id] = new AccessEntry(ParseRole(entry.Role), targets);
                }
                _entries = map;
                Interlocked.Increment(ref _version);
            }
            catch (Exception e) when (e is JsonException or IOException or NotSupportedException)
            {
                // bozuk/okunamaz = policy okunmadı → erişim SIFIR
                _entries = new(StringComparer.Ordinal);
                Interlocked.Increment(ref _version);
            }
            _loadedStamp = stamp;
            _loadedLength = length;
            return true;
        }
    }

    public AccessEntry EntryFor(string deviceId)
    {
        Refresh();
        // An unknown device gets Slave with no targets, which Effective maps to None.
        lock (_gate) return _entries.TryGetValue(deviceId, out var e) ? e : new(AccessRole.Slave, new Dictionary<string, AccessPerm>());
    }

    /// <summary>source'un target'a etkin izni. source==target → None. Slave rolü → izin yok.</summary>
    public AccessPerm Effective(string source, string target)
    {
        if (source == target) return AccessPerm.None;
        var e = EntryFor(source);
        // A Slave device gets nothing even if targets are stored for it, so SetRole to Slave
        // revokes access without deleting its rows.
        if (e.Role == AccessRole.Slave) return AccessPerm.None;
        return e.Targets.TryGetValue(target, out var p) ? p : AccessPerm.None;
    }

    public IReadOnlyDictionary<string, AccessEntry> All()
    {
        Refresh();
        lock (_gate) return new Dictionary<string, AccessEntry>(_entries, StringComparer.Ordinal);
    }

    public static AccessPerm DefaultFor(AccessRole role) => role switch
    {
        AccessRole.Full => AccessPerm.All,
        AccessRole.Limited => AccessPerm.See | AccessPerm.View,
        _ => AccessPerm.None, // Slave: izin yok
    };

    public void SetRole(string deviceId, AccessRole role)
        => Mutate(m =>
        {
            var cur = m.TryGetValue(deviceId, out var e) ? e : new AccessEntry(AccessRole.Slave, new Dictionary<string, AccessPerm>());
            m[deviceId] = cur with { Role = role };
        });

    /// <summary>target == source yazılmaz (self-izin kaydı yok). İzinler kanonik yazılır: Control/Login/Files
    /// View'u, View da See'yi açar; izin kalmazsa hedef satırı silinir.</summary>
    public void SetPermits(string source, string target, AccessPerm perms)
        => Mutate(m =>
        {
            if (source == target) return;
            var cur = m.TryGetValue(source, out var e) ? e : new AccessEntry(AccessRole.Slave, new Dictionary<string, AccessPerm>());
            var targets = cur.Targets.ToDictionary(t => t.Key, t => t.Value, StringComparer.Ordinal);
            // Canonical form: Control, Login or Files each imply View, and View implies See.
            // Control alone is stored as See|View|Control, for example.
            if ((perms & (AccessPerm.Control | AccessPerm.Login | AccessPerm.Files)) != 0) perms |= AccessPerm.View;
            if ((perms & AccessPerm.View) != 0) perms |= AccessPerm.See;
            if (perms == AccessPerm.None) targets.Remove(target);
            else targets[target] = perms & AccessPerm.All;
            m[source] = cur with { Targets = targets };
        });

    /// <summary>Cihaz silindiğinde (kalıcı unutma): kaydı + başkalarındaki hedefi de sil (yetim kayıt kalmaz).</summary>
    public void Forget(string deviceId)
        => Mutate(m =>
        {
            m.Remove(deviceId);
            foreach (var k in m.Keys.ToList())
                if (m[k].Targets.ContainsKey(deviceId))
                    m[k] = m[k] with { Targets = m[k].Targets.Where(x => x.Key != deviceId).ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal) };
        });

    /// <summary>İlk geçiş: politika dosyası hiç yoksa, elle eklenmemiş kayıtlı cihazların her biri tam role geçer ve
    /// "host" türündeki diğer cihazlara See/View/Control/Login izni alır. Dosya varsa hiçbir şey yapılmaz.
    /// Dönüş: oluştu mu.</summary>
    public bool Migrate(IEnumerable<(string Id, string Platform, bool Manual)> devices)
    {
        lock (_gate)
        {
            // Runs only when no file exists, so an empty but present file also blocks migration.
            // Manual devices and invalid ids are left out both as sources and as targets.
            if (File.Exists(_path)) return false;  // var olan dosyayı ASLA ezme — geçiş yalnız İLK KEZ
            var rows = devices.Where(d => !d.Manual && ValidId(d.Id)).ToList();
            var map = new Dictionary<string, AccessEntry>(StringComparer.Ordinal);
            foreach (var d in rows)
            {
                var targets = rows.Where(o => o.Id != d.Id && o.Platform == "host")
                    .ToDictionary(o => o.Id, _ => AccessPerm.See | AccessPerm.View | AccessPerm.Control | AccessPerm.Login, StringComparer.Ordinal);
                map[d.Id] = new AccessEntry(AccessRole.Full, targets);
            }
            Save(map);
            // _version is not incremented here, so a Version observed before migration can look
            // unchanged; Save has already recorded the stamp, so Refresh will not raise it either.
            _entries = map;
            return true;
        }
    }

    private void Mutate(Action<Dictionary<string, AccessEntry>> change)
    {
        lock (_gate)
        {
            // Refresh runs inside the same lock so an outside edit is merged before the change is
            // applied rather than overwritten. The copy keeps readers on the old map until Save
            // succeeds; if Save throws, _entries and _version stay as they were.
            Refresh();
            var m = new Dictionary<string, AccessEntry>(_entries, StringComparer.Ordinal);
            change(m);
            Save(m);
            _entries = m;
            Interlocked.Increment(ref _version);
        }
    }

    /// <summary>
    /// Ids are 1 to 32 lowercase hex characters; uppercase ids are rejected rather than normalised,
    /// and the comparer is Ordinal throughout.
    /// </summary>
    public static bool ValidId(string id) => id.Length is > 0 and <= 32 && id.All(char.IsAsciiHexDigitLower);

    public static string RoleName(AccessRole r) => r switch { AccessRole.Full => "full", AccessRole.Limited => "limited", _ => "slave" };

    /// <summary>
    /// Turkish spellings are accepted on read but RoleName always writes English. Anything
    /// unrecognised, including null, becomes Slave, the least access.
    /// </summary>
    public static AccessRole ParseRole(string? s) => s?.ToLowerInvariant() switch
    {
        "full" or "tam" => AccessRole.Full,
        "limited" or "sinirli" or "sınırlı" => AccessRole.Limited,
        _ => AccessRole.Slave,
    };

    public static string[] PermNames(AccessPerm p) => new[]
    {
        (AccessPerm.See, "see"), (AccessPerm.View, "view"), (AccessPerm.Control, "control"),
        (AccessPerm.Login, "login"), (AccessPerm.Files, "files"),
    }.Where(x => (p & x.Item1) != 0).Select(x => x.Item2).ToArray();

    public static AccessPerm ParsePerms(IEnumerable<string> names)
    {
        var p = AccessPerm.None;
        // Unknown names contribute nothing. "all" is read but never written, because PermNames
        // lists individual flags.
        foreach (var n in names ?? []) p |= n.ToLowerInvariant() switch
        {
            "see" => AccessPerm.See, "view" => AccessPerm.View, "control" => AccessPerm.Control,
            "login" => AccessPerm.Login, "files" => AccessPerm.Files, "all" => AccessPerm.All, _ => AccessPerm.None,
        };
        return p;
    }

    private sealed record FileModel(int Version, Dictionary<string, FileEntry> Devices);
    private sealed record FileEntry(string Role, Dictionary<string, string[]> Targets);
}
