/*
 * Builds and checks the small JSON commands sent to a host, and reads which commands and input
 * capabilities a host reports in its stats. Encode writes an object with op and index. TryParse
 * accepts only objects whose op is listed in Supported. HostSupports and HostHasInputCap scan a
 * stats array for an exact, case-sensitive string match.
 */
using System.Text.Json;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Hosta gönderilen komutlar (JSON: op + index) ve hostun istatistiklerinde bildirdiği
/// komut ve giriş yetenekleri.
/// </summary>
public static class HostCommands
{
    public const string Display = "display";
    public const string TaskManager = "taskmgr";
    public const string Restart = "restart";
    public const string Cursor = "cursor";
    public const string Lock = "lock";
    public const string Paste = "paste";
    public const int MaxDisplays = 8;
    public const string KeyLocks = "keylocks";

    /// <summary>
    /// Only these ops pass TryParse. KeyLocks is an input capability rather than a command, so it
    /// is kept out of this list.
    /// </summary>
    public static readonly string[] Supported = [Display, TaskManager, Restart, Cursor, Lock, Paste];
    public static readonly string[] InputCaps = [KeyLocks];

    /// <summary>Host istatistiklerindeki "inputCaps" dizisi bu yeteneği içeriyor mu?</summary>
    public static bool HostHasInputCap(JsonElement stats, string cap)
    {
        // A missing property or a non-array value counts as the capability being absent, not as an
        // error.
        if (!stats.TryGetProperty("inputCaps", out var caps) || caps.ValueKind != JsonValueKind.Array) return false;
        foreach (var item in caps.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String && item.GetString() == cap) return true;
        return false;
    }

    public static byte[] Encode(HostCommand c) =>
        JsonSerializer.SerializeToUtf8Bytes(new { op = c.Op, index = c.Index }, Json.Options);

    /// <summary>Boş, 256 bayttan uzun, bilinmeyen ya da geçersiz ekran numaralı komutları reddeder.</summary>
    public static bool TryParse(ReadOnlySpan<byte> payload, out HostCommand cmd)
    {
        // cmd is assigned on every path, so callers must check the return value rather than cmd to
        // detect failure.
        cmd = new HostCommand("", 0);
        // The size is checked before parsing, so empty or oversized payloads never reach the JSON
        // parser.
        if (payload.Length > 256 || payload.Length == 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(payload.ToArray());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            var op = Json.Str(root, "op");
            if (!Supported.Contains(op)) return false;
            var index = Json.Int(root, "index", 0);
            // A display index must be 0 to 7, so index 8 is rejected. For any other op the index
            // is forced to 0 on the next line.
            if (op == Display && (index < 0 || index >= MaxDisplays)) return false;
            cmd = new HostCommand(op, op == Display ? index : 0);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Host istatistiklerindeki "commands" dizisi bu komutu içeriyor mu?</summary>
    public static bool HostSupports(JsonElement stats, string op)
    {
        if (!stats.TryGetProperty("commands", out var commands) || commands.ValueKind != JsonValueKind.Array) return false;
        foreach (var item in commands.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String && item.GetString() == op) return true;
        return false;
    }
}
