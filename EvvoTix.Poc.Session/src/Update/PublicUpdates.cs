using System.Collections.Concurrent;
using System.Text.Json;

namespace EvvoTix.Poc.Session.Update;

/// <summary>
/// Kayıtsız (anonim) arayanların güncelleme denetimi ve indirmesi ile yükleyici sayfası.
/// Açık/kapalı anahtarı <c>public.json</c> dosyasıdır (<c>{"enabled": true}</c>; dosya yoksa kapalı) ve
/// her okumada diskten alınır. Adres başına saatlik sınırlar: denetim ve daha pahalı indirme ayrı sayılır.
/// </summary>
public sealed class PublicUpdates
{
    public const string FileName = "public.json";
    public const int ChecksPerHour = 30;
    public const int DownloadsPerHour = 3;
    private static readonly TimeSpan Window = TimeSpan.FromHours(1);

    private readonly string _path;
    private readonly TimeProvider _clock;
    private readonly ConcurrentDictionary<(string Ip, bool Download), Queue<DateTimeOffset>> _recent = new();

    public PublicUpdates(string dir, TimeProvider clock)
    {
        _path = Path.Combine(dir, FileName);
        _clock = clock;
    }

    public bool Enabled
    {
        get
        {
            try
            {
                return File.Exists(_path) && Json.Bool(JsonSerializer.Deserialize<JsonElement>(File.ReadAllBytes(_path)), "enabled");
            }
            catch (Exception e) when (e is IOException or JsonException) { return false; } // okunamaz = kapalı
        }
    }

    /// <summary>Kayan bir saatlik pencere: sınır doluysa false, yoksa istek sayılır.</summary>
    public bool TryAcquire(string ip, bool download)
    {
        var now = _clock.GetUtcNow();
        var q = _recent.GetOrAdd((ip, download), _ => new Queue<DateTimeOffset>());
        lock (q)
        {
            while (q.Count > 0 && now - q.Peek() >= Window) q.Dequeue();
            if (q.Count >= (download ? DownloadsPerHour : ChecksPerHour)) return false;
            q.Enqueue(now);
            return true;
        }
    }
}
