/*
 * Stores host options and a stay-off-until-reboot marker as small files in a caller-supplied
 * directory. Load falls back to defaults, with LockOnDisconnect true, when the file is missing,
 * unreadable or malformed, or when it deserializes to null. HostExitGate records the boot time at
 * exit. On a later autostart it compares that record with the current boot time to decide whether
 * to stay off.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Diskte JSON olarak saklanan kalıcı host ayarları. Dosya yoksa ya da okunamıyorsa
/// varsayılanlar kullanılır.
/// </summary>
public sealed record HostSettings(bool LockOnDisconnect = true)
{
    public const string FileName = "settings.json";

    public static HostSettings Load(string dir)
    {
        try
        {
            var path = Path.Combine(dir, FileName);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(path), Json.Options) ?? new HostSettings()
                : new HostSettings();
        }
#pragma warning disable CA1031
        catch (Exception ex)
            when (ex is IOException or JsonException or UnauthorizedAccessException)
#pragma warning restore CA1031
        { return new HostSettings(); }
    }

    public void Save(string dir)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, FileName), JsonSerializer.Serialize(this, Json.Options));
    }
}

/// <summary>
/// "Yeniden başlatmaya kadar kapalı kal" işareti: çıkışta o anki açılış zamanı dosyaya yazılır.
/// </summary>
public static class HostExitGate
{
    public const string FileName = "exit-until-reboot.txt";
    static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Boot time is estimated as the current time minus the milliseconds since system start. Two
    /// calls in the same boot can differ slightly, and the two-minute Tolerance absorbs this.
    /// </summary>
    public static DateTimeOffset BootTime(TimeProvider? clock = null) =>
        (clock ?? TimeProvider.System).GetUtcNow()
        - TimeSpan.FromMilliseconds(Environment.TickCount64);

    public static void MarkExit(string dir, DateTimeOffset boot)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, FileName), boot.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Otomatik başlatmada, işaret aynı açılışa aitse kapalı kalınır; aksi halde işaret silinir.</summary>
    public static bool ShouldStayOff(string dir, bool autostart, DateTimeOffset boot)
    {
        var path = Path.Combine(dir, FileName);
        if (!File.Exists(path)) return false;
        // A marker that cannot be parsed counts as a different boot. Example: a stored value of
        // 08:00:00 and a current estimate of 08:01:30 differ by 90 s, which is within 2 minutes,
        // so it is the same boot.
        var sameBoot = DateTimeOffset.TryParse(File.ReadAllText(path).Trim(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var at)
            && (boot - at).Duration() <= Tolerance;
        if (autostart && sameBoot) return true;
        // Every other case deletes the marker, including a manual start in the same boot. A delete
        // that fails with an IOException is ignored.
        try { File.Delete(path); }
        catch (IOException) { }
        return false;
    }
}
