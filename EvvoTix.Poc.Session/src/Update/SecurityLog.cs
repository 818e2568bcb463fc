using System.Text;
using System.Text.Json;

namespace EvvoTix.Poc.Session.Update;

/// <summary>
/// Güncelleme dağıtımının denetim kaydı: her olay <c>security.jsonl</c> dosyasına bir JSON satırı
/// olarak eklenir (zaman, olay, eylemi yapan türü "cihaz" | "server", cihaz, ad, sürüm, ayrıntı).
/// </summary>
public sealed class SecurityLog
{
    public const string FileName = "security.jsonl";
    private readonly string _path;
    private readonly object _gate = new();

    public SecurityLog(string dir) => _path = Path.Combine(dir, FileName);

    public string FilePath => _path;

    public void Add(string ev, string actorKind, string deviceId, string deviceName, string? version, string detail)
    {
        var line = JsonSerializer.Serialize(new
        {
            at = DateTimeOffset.UtcNow, ev, actor = actorKind, device = deviceId, name = deviceName, version, detail,
        }, Json.Options);
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, line + "\n", new UTF8Encoding(false));
        }
    }
}
