/*
 * Defines the records that make up one server status snapshot (devices with their update progress
 * and update controls, active sessions, recent requests and recent errors) along with helpers that
 * turn parts of it into display text. ControlText and UpdateText render an UpdateControl or
 * UpdateInfo as one Turkish or English line, choosing the language per call. IsNotable selects
 * which event names count as notable. SafeDetail turns an event's key/value fields into a short
 * "key=value" string, keeping only keys in the SafeFields set.
 */
using System;
using System.Globalization;

namespace EvvoTix.Poc.Session;

// status.json'ın şeması: Server bu nesneyi serileştirir; durum ekranı aynı sözleşmeyi okuyup gösterir.
public static class ServerStatus
{
    public const int Schema = 1;

    public sealed record Snapshot(
        int Schema, string Version, DateTimeOffset StartedAt, long UptimeSeconds,
        int Connections, int ActiveRelays,
        System.Collections.Generic.IReadOnlyList<DeviceInfo> Devices,
        System.Collections.Generic.IReadOnlyList<SessionItem> ActiveSessions,
        System.Collections.Generic.IReadOnlyList<RequestItem> RecentRequests,
        System.Collections.Generic.IReadOnlyList<ErrorItem> RecentErrors,
        DateTimeOffset GeneratedAt,
        // Tüm oturumlardan geçen toplam ham bayt.
        long TotalRelayedBytes = 0)
    {
        /// <summary>
        /// Declaring the property explicitly, initialised from the positional parameter, keeps it
        /// init-settable. Callers that omit the argument get 0.
        /// </summary>
        public long TotalRelayedBytes { get; init; } = TotalRelayedBytes;
    }

    /// <summary>
    /// The last four parameters have defaults, so a device can be built from the first seven values
    /// only.
    /// </summary>
    public sealed record DeviceInfo(
        string Name, string Role, bool Revoked, bool Online,
        DateTimeOffset? OnlineSince, DateTimeOffset? LastSeen, DateTimeOffset Registered,
        string? Alias = null,
        bool Retired = false,
        UpdateInfo? Update = null,
        UpdateControl? Control = null);

    /// <summary>
    /// Offer and Ack take the string values listed beside them. ControlText shows any unlisted Ack
    /// verbatim, and any Offer other than "offer" or "force" adds no text.
    /// </summary>
    public sealed record UpdateControl(
        string? Offer,                 // null | "offer" | "force"
        bool Critical,
        DateTimeOffset? OfferAt,
        string? OfferBy,
        bool Pushable,
        bool Industrial,
        DateTimeOffset? MaintenanceUntil,
        string? Ack,                   // accepted|declined|deferred|installing|failed|refused|cancelled
        string? AckDetail,
        DateTimeOffset? AckAt);

    /// <summary>
    /// Sent and Total are byte counts. UpdateText takes the download rate as (Sent - From) over the
    /// time from Since to At, so From is the byte count already present at Since.
    /// </summary>
    public sealed record UpdateInfo(
        string? Installed, string Phase, string? Version,
        long Sent, long Total, long From,
        DateTimeOffset Since, DateTimeOffset At);

    public sealed record SessionItem(
        string Host, string Viewer, DateTimeOffset StartedAt,
        string? Handle = null, long ToViewerBytes = 0, long ToHostBytes = 0);

    public sealed record RequestItem(string Host, string Viewer, bool Control, DateTimeOffset At);

    public sealed record ErrorItem(DateTimeOffset At, string Event, string Detail);

    /// <summary>
    /// Each applicable fact adds one fragment, and the fragments are joined with " · ". A null
    /// control, or one with nothing set, yields an empty string.
    /// </summary>
    public static string ControlText(UpdateControl c, bool turkish)
    {
        string T(string tr, string en) => turkish ? tr : en;
        if (c is null) return "";
        var parts = new System.Collections.Generic.List<string>();
        if (c.Offer == "offer") parts.Add(c.Critical ? T("KRİTİK güncelleme önerildi", "CRITICAL update offered")
                                                     : T("güncelleme önerildi", "update offered"));
        if (c.Offer == "force") parts.Add(T("ZORLA güncelleme bekliyor", "FORCE update pending"));
        if (c.MaintenanceUntil is { } until)
            parts.Add(T($"bakım modu {until.ToLocalTime():HH:mm}'e kadar", $"maintenance until {until.ToLocalTime():HH:mm}"));
        if (c.Ack is not null)
        {
            // When AckAt is null, the acknowledgement appears without a time.
            var at = c.AckAt is { } a ? $" {a.ToLocalTime():HH:mm}" : "";
            var what = c.Ack switch
            {
                "accepted" => T("bilgisayarda kabul edildi", "accepted on the computer"),
                "declined" => T("bilgisayarda reddedildi / daha sonra", "declined / later on the computer"),
                "deferred" => T("bağlantı bitince kurulacak", "installs when the connection ends"),
                "installing" => T("kuruluyor", "installing"),
                "failed" => T("başarısız", "failed"),
                "refused" => T("REDDEDİLDİ", "REFUSED"),
                "cancelled" => T("iptal edildi", "cancelled"),
                var o => o,
            };
            // For example, Ack "failed", AckAt 14:05 local and AckDetail "disk full" produce
            // "failed 14:05 (disk full)".
            parts.Add(what + at + (c.AckDetail is { } d ? " (" + d + ")" : ""));
        }
        return string.Join(" · ", parts);
    }

    public static string UpdateText(UpdateInfo u, DateTimeOffset now, bool turkish)
    {
        string T(string tr, string en) => turkish ? tr : en;
        string Mb(long l) => (l / 1048576.0).ToString("0", CultureInfo.InvariantCulture);
        if (u is null) return "";
        var cur = u.Installed ?? "?";
        // The arrow appears only when Version is set and differs from Installed. For example,
        // Installed null and Version "2.1" give "? → 2.1".
        var ver = u.Version is { } v && v != u.Installed ? cur + " → " + v : cur;
        // Integer percentage, truncated: Sent 50 of Total 200 gives 25. A Total of 0 or less shows
        // 0 rather than dividing by zero.
        var pct = u.Total > 0 ? (int)(u.Sent * 100 / u.Total) : 0;
        switch (u.Phase)
        {
            case "current":
                return ver + T(" · güncel", " · up to date");
            case "available":
                return ver + T(" · yeni sürüm var, bilgisayarda onay bekleniyor",
                               " · update available, waiting for approval on the computer");
            case "held":
                return ver + T(" · güncelleme mevcut (bu cihaza sunulmadı; kurulmaz)",
                               " · update available (not offered to this device; nothing installs)");
            case "busy":
                return ver + T(" · Server başka cihazlara gönderiyor, sırada", " · Server busy with other downloads, queued");
            case "stalled":
                return ver + T($" · indirme takıldı (%{pct}); kaldığı yerden devam edecek",
                               $" · download stalled ({pct}%); will resume");
            case "downloaded":
                return ver + T($" · indirildi {u.At.ToLocalTime():HH:mm}; kuruluyor / kurulum bekleniyor",
                               $" · downloaded {u.At.ToLocalTime():HH:mm}; installing / waiting to install");
            case "downloading":
                // 90 sn'dir ilerleme bildirilmediyse indirme durmuş sayılır.
                if (now - u.At > TimeSpan.FromSeconds(90))
                    return ver + T($" · indirme durdu (%{pct}, {u.At.ToLocalTime():HH:mm}); kaldığı yerden devam edecek",
                                   $" · download stopped ({pct}%, {u.At.ToLocalTime():HH:mm}); will resume");
                // Elapsed time is floored at one second, so At equal to Since cannot divide by
                // zero.
                var secs = Math.Max(1, (u.At - u.Since).TotalSeconds);
                var rate = (u.Sent - u.From) / secs;
                // The remaining time is capped at 86399 seconds. At 1 byte/s or less there is no
                // estimate and the ETA shows "?". For example, 60 MB left at 2 MB/s gives 30 s,
                // shown as "0:30".
                var rem = TimeSpan.FromSeconds(rate > 1 ? Math.Min((u.Total - u.Sent) / rate, 86399) : 0);
                // Minutes come from TotalMinutes, so they can exceed 59. The 86399-second cap
                // shows as "1439:59".
                var eta = rate > 1 ? $"{(int)rem.TotalMinutes}:{rem.Seconds:00}" : "?";
                return ver + T($" · indiriyor %{pct} · {Mb(u.Sent)}/{Mb(u.Total)} MB · {rate / 1048576.0:0.0} MB/sn · ~{eta} kaldı",
                               $" · downloading {pct}% · {Mb(u.Sent)}/{Mb(u.Total)} MB · {rate / 1048576.0:0.0} MB/s · ~{eta} left");
            // An unrecognised phase shows only the version part.
            default:
                return ver;
        }
    }

    // Son olaylarda gösterilecekler: hatalar, retler, engeller ve çökme kayıtları.
    public static bool IsNotable(string name) =>
        name.EndsWith(".failed", StringComparison.Ordinal)
        || name.EndsWith(".fatal", StringComparison.Ordinal)
        || name.Contains("rejected", StringComparison.Ordinal)
        || name.Contains("blocked", StringComparison.Ordinal)
        || name.EndsWith("_failed", StringComparison.Ordinal)
        || name.Contains("refused", StringComparison.Ordinal)
        || name is "log.full" or "diag.crash";

    /// <summary>
    /// Fields whose key is not in SafeFields are skipped. Each kept value is formatted with the
    /// invariant culture, cut to 80 characters, and pairs are separated by single spaces. For
    /// example, ("reason","timeout"), ("user","x"), ("port",443) give "reason=timeout port=443".
    /// </summary>
    public static string SafeDetail((string, object)[] fields)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var (k, v) in fields)
        {
            if (!SafeFields.Contains(k)) continue; // pass-through kapalı
            var val = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
            if (val.Length > 80) val = val[..80];
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(k).Append('=').Append(val);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keys are matched ordinally and case-sensitively, so "Reason" or "PORT" would be dropped.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> SafeFields =
        new(StringComparer.Ordinal) { "reason", "type", "code", "error", "why", "port" };
}
