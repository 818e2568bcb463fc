namespace EvvoTix.Poc.Session;

/// <summary>
/// Her oturumda tek host çalıştırılır. Önce giriş sonrası bekleme süresi geçer, başlatmalar
/// arasında aralık bırakılır; üst üste üç kısa çalışmadan sonra beş dakikalık sessizlik konur.
/// Zaman sınayıcıdan (TimeProvider) gelir.
/// </summary>
public sealed class HostKeeper
{
    public static readonly TimeSpan LogonGrace = TimeSpan.FromSeconds(45);
    public static readonly TimeSpan LaunchSpacing = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan ShortRun = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan Backoff = TimeSpan.FromMinutes(5);
    public const int ExitIntentionallyOff = 64;
    public const int MaxShortRuns = 3;

    private sealed class SessionState
    {
        public DateTimeOffset FirstSeen;
        public DateTimeOffset LastLaunch = DateTimeOffset.MinValue;
        public bool Off;
        public int ShortRuns;
        public DateTimeOffset QuietUntil = DateTimeOffset.MinValue;
    }

    private readonly Dictionary<int, SessionState> _sessions = [];
    private TimeProvider _clock;

    public HostKeeper(TimeProvider clock) => _clock = clock;

    /// <summary>Bu oturumda şimdi host başlatılmalı mı?</summary>
    public bool ShouldLaunch(int session, bool hostRunning)
    {
        var now = _clock.GetUtcNow();
        // The first call for a session records FirstSeen, so the logon grace counts from when the
        // session was first seen.
        if (!_sessions.TryGetValue(session, out var state))
            _sessions[session] = state = new SessionState() { FirstSeen = now };
        // A running host clears Off, so a later exit is handled as a normal exit again.
        if (hostRunning) { state.Off = false; return false; } // çalışıyorsa "kapalı" işaretini kaldır
        if (state.Off) return false;
        // For example, a session first seen at 0s gets no launch before 45s.
        if (now - state.FirstSeen < LogonGrace) return false;
        if (now - state.LastLaunch < LaunchSpacing) return false;
        // QuietUntil starts at MinValue, so there is no quiet period until a backoff is set.
        return now >= state.QuietUntil;
    }

    /// <summary>
    /// Unknown sessions are ignored, so ShouldLaunch must have registered the session first.
    /// </summary>
    public void Launched(int session) { if (_sessions.TryGetValue(session, out var s)) s.LastLaunch = _clock.GetUtcNow(); }

    public void Exited(int session, int exitCode, TimeSpan ranFor)
    {
        if (!_sessions.TryGetValue(session, out var s)) return;
        // Exit code 64 stops relaunches until the host is seen running again.
        if (exitCode == ExitIntentionallyOff) { s.Off = true; return; }
        // A run of 60s or longer resets the count of short runs.
        if (ranFor >= ShortRun) { s.ShortRuns = 0; return; }
        // The third short run in a row sets five minutes of quiet and restarts the count.
        if (++s.ShortRuns < MaxShortRuns) return;
        s.QuietUntil = _clock.GetUtcNow() + Backoff;
        s.ShortRuns = 0;
    }

    /// <summary>Artık etkin olmayan oturumların kaydını siler.</summary>
    public void Retain(IEnumerable<int> activeSessions)
    {
        var keep = activeSessions.ToHashSet();
        // Keys are copied to a list before removal so the dictionary is not changed while it is
        // enumerated.
        foreach (var k in _sessions.Keys.Where(k => !keep.Contains(k)).ToList()) _sessions.Remove(k);
    }
}
