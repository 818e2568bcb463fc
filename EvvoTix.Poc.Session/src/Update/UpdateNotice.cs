namespace EvvoTix.Poc.Session.Update;

/// Arka plan denetiminin durum makinesi. Saf ve zaman
/// sağlayıcıyla — test edilebilir; UI hiçbir şey bilmez.

public sealed class UpdateNotice(TimeProvider clock)
{
    private DateTimeOffset _snoozedUntil;
    private bool _askWhenIdle;

    /// Fetch ARALIĞI.
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(2);
    /// "Sonraya Kaldı" süresi = fetch aralığı − 5 dk.
    public static readonly TimeSpan Snooze = CheckInterval - TimeSpan.FromMinutes(5);

    /// Üzerinde konuşulan sürüm; değişince erteleme sıfırlanır.
    public string? Available { get; private set; }

    public UpdateNoticeAction Found(string version, bool sessionActive)
    {
        // A different version cancels any snooze, so "Later" applies only to the version it was
        // given for.
        if (Available != version)
        {
            Available = version;
            _snoozedUntil = default;
        }
        if (clock.GetUtcNow() < _snoozedUntil) return UpdateNoticeAction.None;
        // While a session is active the prompt is deferred and remembered for Tick to raise once
        // the session ends.
        if (sessionActive) { _askWhenIdle = true; return UpdateNoticeAction.WaitForIdle; }
        _askWhenIdle = false;
        return UpdateNoticeAction.Prompt;
    }

    /// Oturum BOŞALDI: bekleyen soru varsa ve erteleme sürmüyorsa sorar.
    public UpdateNoticeAction Tick(bool sessionActive)
    {
        // Tick prompts only once per deferral; it clears the pending flag when it returns Prompt.
        if (!_askWhenIdle || sessionActive || Available is null) return UpdateNoticeAction.None;
        if (clock.GetUtcNow() < _snoozedUntil) return UpdateNoticeAction.None;
        _askWhenIdle = false;
        return UpdateNoticeAction.Prompt;
    }

    public void Later()
    {
        // Later also drops a pending idle prompt, so Tick stays silent until Found is called
        // again.
        _snoozedUntil = clock.GetUtcNow() + Snooze;
        _askWhenIdle = false;
    }

    /// Eldeki sürüm artık bayat; erteleme ve bekleyen soru da silinir.
    public void Clear()
    {
        Available = null; _askWhenIdle = false; _snoozedUntil = default;
    }
}
