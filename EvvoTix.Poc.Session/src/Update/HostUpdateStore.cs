using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoTix.Poc.Session.Update;

/// <summary>Yayınlanmış host paketi: manifest ve imzası, kurulum dosyası ve imzası, paket klasörü.</summary>
public sealed record PublishedUpdate(UpdateManifest Manifest, byte[] ManifestBytes, byte[] ManifestSig,
    string SetupPath, byte[] SetupSig, string Folder);

/// <summary>Cihazın bakım modu; <see cref="Until"/> anına kadar sürer.</summary>
public sealed record MaintenanceWindow(DateTimeOffset Until);

/// <summary>
/// Sunucunun host güncellemesi deposu (<c>&lt;veri&gt;/updates</c>). Dosyaları operatörün aracı yazar;
/// sunucu her çağrıda diskten okur:
/// <list type="bullet">
/// <item><description><c>current/</c>: yayınlanmış paket (<see cref="UpdateFiles"/> düzeni);</description></item>
/// <item><description><c>offers.json</c>: cihaz başına öneriler, <see cref="OfferEntry"/> dizisi;</description></item>
/// <item><description><c>maintenance.json</c>: cihaz kimliği → bakım modunun bitiş anı;</description></item>
/// <item><description><c>first-install.json</c>: henüz sürüm bildirmemiş olsa da ilk kurulumu alabilecek cihaz kimlikleri.</description></item>
/// </list>
/// </summary>
public sealed class HostUpdateStore
{
    public const string CurrentFolder = "current";
    public const string OffersFile = "offers.json";
    public const string MaintenanceFile = "maintenance.json";
    public const string FirstInstallFile = "first-install.json";

    private readonly string _dir;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();

    /// <summary>Öneri kipi dosyada "offer" / "force" / "none" olarak yazılır.</summary>
    private static readonly JsonSerializerOptions Options =
        new(Json.Options) { Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) } };

    public HostUpdateStore(string dir, TimeProvider? clock = null)
    {
        _dir = dir;
        _clock = clock ?? TimeProvider.System;
        Security = new SecurityLog(dir);
    }

    public SecurityLog Security { get; }

    /// <summary>Yayınlanmış paket; yoksa, eksikse ya da manifest okunamıyorsa null.</summary>
    public PublishedUpdate? Current()
    {
        var folder = Path.Combine(_dir, CurrentFolder);
        try
        {
            var bytes = File.ReadAllBytes(Path.Combine(folder, UpdateFiles.Manifest));
            var m = UpdateManifest.Parse(bytes);
            var setup = Path.Combine(folder, Path.GetFileName(m.SetupName));
            if (!File.Exists(setup)) return null;
            return new PublishedUpdate(m, bytes, UpdateFiles.ReadSig(Path.Combine(folder, UpdateFiles.ManifestSig)),
                setup, UpdateFiles.ReadSig(Path.Combine(folder, UpdateFiles.SetupSig)), folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
                                  or InvalidDataException or KeyNotFoundException or FormatException
                                  or InvalidOperationException)
        {
            return null;
        }
    }

    public IReadOnlyList<OfferEntry> Offers() => Read<List<OfferEntry>>(OffersFile) ?? [];

    public OfferEntry? OfferFor(string deviceId) => Offers().FirstOrDefault(o => o.Device == deviceId && o.Mode != OfferMode.None);

    /// <summary>Cihazın önerisini kaldırır ve güvenlik kaydına yazar.</summary>
    public void Unoffer(string deviceId, string by, string deviceName)
    {
        OfferEntry? removed;
        lock (_gate)
        {
            var offers = Offers().ToList();
            removed = offers.FirstOrDefault(o => o.Device == deviceId);
            if (removed is null) return;
            offers.RemoveAll(o => o.Device == deviceId);
            Write(OffersFile, offers);
        }
        Security.Add("update.unoffered", "server", deviceId, deviceName, Current()?.Manifest.Version,
            $"{UpdatePush.ModeText(removed.Mode)} önerisi kaldırıldı: {by}");
    }

    /// <summary>Süresi dolmamış bakım modu; yoksa null.</summary>
    public MaintenanceWindow? MaintenanceOf(string deviceId) =>
        Read<Dictionary<string, DateTimeOffset>>(MaintenanceFile) is { } map && map.TryGetValue(deviceId, out var until)
            && until > _clock.GetUtcNow() ? new MaintenanceWindow(until) : null;

    public bool MaintenanceOn(string deviceId) => MaintenanceOf(deviceId) != null;

    public bool FirstInstallAllowed(string deviceId) => (Read<List<string>>(FirstInstallFile) ?? []).Contains(deviceId);

    /// <summary>Cihaz bir sürüm bildirdi: ilk kurulum izni biter.</summary>
    public void EndFirstInstall(string deviceId)
    {
        lock (_gate)
        {
            var ids = Read<List<string>>(FirstInstallFile);
            if (ids is null || !ids.Remove(deviceId)) return;
            Write(FirstInstallFile, ids);
        }
    }

    /// <summary>Dosyaların zaman ve boyutlarından damga; herhangi biri diskte değişince değişir.</summary>
    public string ChangeStamp() => string.Join("|",
        new[] { OffersFile, MaintenanceFile, FirstInstallFile,
                Path.Combine(CurrentFolder, UpdateFiles.Manifest), Path.Combine(CurrentFolder, UpdateFiles.SetupSig) }
            .Select(f => new FileInfo(Path.Combine(_dir, f)))
            .Select(fi => fi.Exists ? $"{fi.LastWriteTimeUtc.Ticks}:{fi.Length}" : "-"));

    /// <summary>Okunamayan ya da bozuk dosya yok sayılır.</summary>
    private T? Read<T>(string file) where T : class
    {
        try
        {
            var path = Path.Combine(_dir, file);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Options) : null;
        }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    private void Write<T>(string file, T value)
    {
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, file);
        File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(value, Options));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
