using System.Globalization;
using System.Text;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Yapılandırılmış olay günlüğü. Her olay günlük dosyasına tek satır yazılır:
/// UTC zaman, olay adı ve alanlar (`ad anahtar=değer …`). Dosya <see cref="MaxBytes"/>
/// boyuta ulaşınca bir kez "log.full" yazılır ve dosyaya yazma durur; <see cref="Observed"/>
/// her olayda yine tetiklenir.
/// </summary>
public sealed class DiagLog
{
    public const long MaxBytes = 8 * 1024 * 1024;

    private readonly object _gate = new();
    private bool _full;

    public string FilePath { get; }

    /// <summary>Her olayda (dosyaya yazılsın ya da yazılmasın) tetiklenir.</summary>
    public event Action<string, (string Key, object? Value)[]>? Observed;

    /// <param name="filePath">Günlük dosyası; verilmezse <see cref="Paths.LogDir"/> altında `diag.log`.</param>
    public DiagLog(string? filePath = null) => FilePath = filePath ?? Path.Combine(Paths.LogDir, "diag.log");

    public void Event(string name, params (string Key, object? Value)[] fields)
    {
        Write(Line(DateTimeOffset.UtcNow, name, fields));
        Observed?.Invoke(name, fields);
    }

    public static string Line(DateTimeOffset at, string name, (string Key, object? Value)[] fields)
    {
        var sb = new StringBuilder(at.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))
            .Append(' ').Append(name);
        foreach (var (k, v) in fields)
        {
            // Values stay on the one line: line breaks are replaced, and a value with a space is quoted.
            var s = (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Replace('\r', ' ').Replace('\n', ' ');
            sb.Append(' ').Append(k).Append('=').Append(s.Contains(' ') ? "\"" + s.Replace("\"", "'") + "\"" : s);
        }
        return sb.ToString();
    }

    private void Write(string line)
    {
        lock (_gate)
        {
            if (_full) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
                var fi = new FileInfo(FilePath);
                if (fi.Exists && fi.Length + line.Length >= MaxBytes)
                {
                    _full = true;
                    line = Line(DateTimeOffset.UtcNow, "log.full", [("bytes", fi.Length)]);
                }
                File.AppendAllText(FilePath, line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* günlük yazılamazsa olay kaybolur */ }
        }
    }
}
