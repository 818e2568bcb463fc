namespace EvvoTix.Poc.Session;

public readonly record struct QualityVerdict(QualityLevel Level, string Reason);

/// <summary>
/// İki yandan gelen ham ölçümlerden tek, kullanıcıya anlamlı bir karar.
///
/// fair = gecikme ya da kayıp fark ediliyor, poor = tıklamalar gecikebilir,
/// lost = karşı taraftan yanıt gelmiyor.
/// </summary>
public static class ConnectionQuality
{
    public const double FairRttMs = 120;
    public const double PoorRttMs = 300;
    public const double LostAfterMs = 4000;
    public const long FairDrops = 1;
    public const long PoorDrops = 15;

    public static QualityVerdict Evaluate(double rttMs, double sinceLastReplyMs, long hostDropped, long viewerDropped)
    {
        // Silence is checked first: after 4 s without a reply the level is Lost regardless of RTT.
        // For example, 4500 ms is shown as "4 sn".
        if (sinceLastReplyMs >= LostAfterMs)
            return new QualityVerdict(QualityLevel.Lost, $"{Math.Floor(sinceLastReplyMs / 1000):0} sn yanıt yok");

        // Negative counters are clamped to zero so that one bad value cannot cancel the other
        // side's drops.
        long drops = Math.Max(0, hostDropped) + Math.Max(0, viewerDropped);
        // For both Poor and Fair, the reason names latency when it crossed its threshold and drops
        // otherwise. Even a single drop makes the level Fair.
        if (rttMs >= PoorRttMs || drops >= PoorDrops)
            return new QualityVerdict(QualityLevel.Poor, rttMs >= PoorRttMs ? $"gecikme yüksek ({rttMs:0} ms)" : $"kare kaybı ({drops})");
        if (rttMs >= FairRttMs || drops >= FairDrops)
            return new QualityVerdict(QualityLevel.Fair, rttMs >= FairRttMs ? $"gecikme ({rttMs:0} ms)" : $"kare kaybı ({drops})");
        // A negative RTT means it has not been measured, and is shown as "iyi".
        return new QualityVerdict(QualityLevel.Good, rttMs >= 0 ? $"{rttMs:0} ms" : "iyi");
    }

    /// <summary>
    /// Ayrıntı balonunun görünüp görünmeyeceği: gösterim süresi dolmadıysa ya da seviye
    /// poor/lost olup kullanıcının kapattığı seviyeden daha kötüyse açık kalır.
    /// </summary>
    public static bool DetailVisible(DateTime nowUtc, DateTime shownUntil, QualityLevel level, QualityLevel? dismissed)
    {
        bool hold = nowUtc < shownUntil;
        // Because the comparison is level > dismissed, it relies on the enum order placing worse
        // levels higher; dismissing Poor still lets Lost reopen the balloon.
        bool worseThanDismissed = level is QualityLevel.Poor or QualityLevel.Lost
                          && (dismissed is null || level > dismissed);
        return hold || worseThanDismissed;
    }
}
