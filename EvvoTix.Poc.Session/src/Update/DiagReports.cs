using System.IO;
using System.Linq;
using System.Text;

namespace EvvoTix.Poc.Session.Update;

// Support reports: short plain-text logs only. No binaries and no archives.

public static class DiagReports {
    // Upper bound for one report, in characters.
    public const int MaxChars = 9000;
    // How many reports one device keeps; the most recent ones stay.
    public const int KeepPerDevice = 20;

    // Keeps only letters, digits, '-', '.' and '_', cuts to 80 characters, trims dots
    // and makes sure the name ends in .log.
    public static string CleanName(string name) {
        // Filtering before the cut means the 80-character limit counts only kept characters; path
        // separators and ':' never survive, so the name stays inside the device folder.
        string r = new string(name.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
        if (r.Length > 80) r = r[..80];
        // Trimming after the cut removes dots the cut may expose; an all-dot or empty result falls
        // back to a fixed name.
        r = r.Trim('.');
        return r.Length == 0 ? "rapor.log" : (r.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ? r : r + ".log");
    }

    // Writes one report under the device's folder and keeps the most recent KeepPerDevice.
    // Returns false without writing on a bad device id, empty or oversized text, or an I/O error.
    public static bool Save(string root, string deviceId, string name, string text) {
        // Only ASCII hex digits pass, so the id cannot carry separators or "..", and Path.Combine
        // stays under root.
        if (deviceId.Length is 0 or > 32 || deviceId.Any(c => !char.IsAsciiHexDigit(c))) return false;
        if (text.Length is 0 or > MaxChars) return false;
        try {
            var dir = Path.Combine(root, deviceId);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, CleanName(name)), text, new UTF8Encoding(false));
            // The new file was just written, so it sorts first and is never deleted; a file that
            // is locked is kept for a later save.
            foreach (var old in new DirectoryInfo(dir).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepPerDevice))
                try { old.Delete(); } catch (IOException) { }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    // ProgramData\BELTARO\Logs (test variant: BELTARO-SetupTest).
    public static string SetupLogDir() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Variant.Current.Name == "BeltaroTest" ? "BELTARO-SetupTest" : "BELTARO", "Logs");

    // The five most recent setup-, service- and crash- logs written after a moment, oldest first.
    public static List<(string Name, string Text, DateTime When)> Pending(string logDir, DateTime since) {
        var list = new List<(string, string, DateTime)>();
        if (!Directory.Exists(logDir)) return list;
        foreach (var f in new DirectoryInfo(logDir).GetFiles("*.log")
            .Where(f => f.Name.StartsWith("setup-", StringComparison.OrdinalIgnoreCase)
                     || f.Name.StartsWith("service-", StringComparison.OrdinalIgnoreCase)
                     || f.Name.StartsWith("crash-", StringComparison.OrdinalIgnoreCase))
            .Where(f => f.LastWriteTimeUtc > since).OrderByDescending(f => f.LastWriteTimeUtc).Take(5).OrderBy(f => f.LastWriteTimeUtc)) {
            try {
                var t = File.ReadAllText(f.FullName);           // only the final MaxChars
                // A log of 12000 characters keeps characters 3000 to 11999, its last 9000.
                if (t.Length > MaxChars) t = t[^MaxChars..];
                list.Add((f.Name, t, f.LastWriteTimeUtc));
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return list;
    }
}
