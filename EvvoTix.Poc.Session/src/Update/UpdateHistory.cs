using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvvoTix.Poc.Session.Update;

/// <summary>
/// Cihaz başına güncelleme geçmişi: <c>history/&lt;cihaz&gt;.jsonl</c> dosyasında her olay bir JSON satırı
/// (zaman, tür, sürüm, kurulu sürüm, ayrıntı). Türler: "installed" (bildirilen sürüm değişti),
/// "downloaded", "ack", "setup".
/// </summary>
public sealed partial class UpdateHistory
{
    private readonly string _dir;
    private readonly object _gate = new();

    public UpdateHistory(string dir) => _dir = Path.Combine(dir, "history");

    public string FileFor(string deviceId) => Path.Combine(_dir, deviceId + ".jsonl");

    private string InstalledPath => Path.Combine(_dir, "installed.json");

    /// <summary>Cihazın bildirdiği kurulu sürüm öncekinden farklıysa "installed" satırı ekler.</summary>
    public void ObserveInstalled(string deviceId, string version)
    {
        lock (_gate)
        {
            var map = File.Exists(InstalledPath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(InstalledPath), Json.Options) ?? []
                : [];
            map.TryGetValue(deviceId, out var previous);
            if (previous == version) return;
            map[deviceId] = version;
            Directory.CreateDirectory(_dir);
            File.WriteAllText(InstalledPath, JsonSerializer.Serialize(map, Json.Options));
            Add("installed", deviceId, version, previous, previous is null ? "ilk bildirim" : "sürüm değişti");
        }
    }

    public void Add(string kind, string deviceId, string? version, string? installed, string detail)
    {
        var line = JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, kind, version, installed, detail }, Json.Options);
        lock (_gate)
        {
            Directory.CreateDirectory(_dir);
            File.AppendAllText(FileFor(deviceId), line + "\n", new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Setup günlüğünün sonucu: son "Sonuç: kuruldu | geri alındı" satırı ve son "Sürüm: x" satırı.
    /// Sonuç satırı yoksa ya da başka bir sonuçsa null; sürüm satırı yoksa sürüm null.
    /// </summary>
    public static (string Outcome, string? Version)? SetupResult(string setupLogText)
    {
        var outcome = ResultLine().Matches(setupLogText).LastOrDefault()?.Groups[1].Value.Trim();
        if (outcome is not ("kuruldu" or "geri alındı")) return null;
        var version = VersionLine().Matches(setupLogText).LastOrDefault()?.Groups[1].Value;
        return (outcome, version);
    }

    [GeneratedRegex(@"Sonuç:[ \t]*([^\r\n]+)")]
    private static partial Regex ResultLine();

    [GeneratedRegex(@"Sürüm:[ \t]*([0-9A-Za-z.\-+]{1,32})")]
    private static partial Regex VersionLine();
}
