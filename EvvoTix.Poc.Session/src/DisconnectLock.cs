namespace EvvoTix.Poc.Session;

/// <summary>
/// Bağlantı bitince oturumu kilitleme kararı: kontrolü olan bir bağlantı karşı taraftan
/// sonlandırılırsa hemen, bağlantı düşerse kısa bir beklemeden sonra kilitlenir.
/// </summary>
public static class DisconnectLock
{
    /// <summary>Kapanma nedenini sınıflar: karşı taraf mı kapattı, biz mi kapattık yoksa bağlantı mı düştü.</summary>
    public static Kind Classify(string why) =>
        why.StartsWith("karşı taraf sonlandırdı", StringComparison.Ordinal) ? Kind.RemoteEnded
        : why.StartsWith("yerelden sonlandırıldı", StringComparison.Ordinal) || why == "kapatıldı" ? Kind.LocalEnded
        : Kind.ConnectionLost;

    /// <summary>Ne kadar sonra kilitlenmeli; kilitlenmeyecekse null.</summary>
    public static TimeSpan? Decide(Kind kind, bool hadControl, bool enabled, bool otherControlActive)
    {
        // There is no lock when the feature is disabled, the viewer had no control, another
        // controlling connection is still active, or the connection was ended locally.
        if (!enabled || !hadControl || otherControlActive || kind == Kind.LocalEnded) return null;
        // A lost connection waits 15s before locking, while a remote end locks immediately.
        return kind == Kind.ConnectionLost ? Grace : TimeSpan.Zero;
    }

    /// <summary>Bağlantı düştüğünde kilitlemeden önce beklenen süre.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(15);
    public enum Kind { RemoteEnded, LocalEnded, ConnectionLost }
}

/// <summary>
/// İlk bağlantı başladığında Windows kilitliyse, o bağlantı bitince yeniden kilitlemeyi ister.
/// </summary>
public sealed class FirstConnectionLock
{
    public enum Action { None, Lock }
    readonly HashSet<string> _active = [];
    bool _decided;

    public string? FirstConnectionSessionId { get; private set; }

    /// <summary>İlk bağlantı başladığında o andaki kilit durumu.</summary>
    public bool? InitiallyLocked { get; private set; }

    public int ActiveCount => _active.Count;

    public void OnStarted(string sessionId, bool windowsLocked)
    {
        // Only the first connection of an idle period records the lock state; overlapping
        // connections never overwrite it.
        if (_active.Count == 0)
        {
            FirstConnectionSessionId = sessionId;
            InitiallyLocked = windowsLocked;
            _decided = false;
        }
        _active.Add(sessionId);
    }

    /// <summary>Karar verilmemişse ilk bağlantının kimliğini yenisine taşır.</summary>
    public void OnReplaced(string oldSessionId, string newSessionId)
    {
        // The first-connection ID moves only while no decision has been made.
        if (FirstConnectionSessionId == oldSessionId && !_decided) FirstConnectionSessionId = newSessionId;
    }

    public Action OnEnded(string sessionId)
    {
        // Unknown or already-ended IDs return None and change nothing.
        if (!_active.Remove(sessionId)) return Action.None;
        var ret = Action.None;
        // The decision is made at most once per idle period, and Lock is returned only if Windows
        // was locked when the first connection started.
        if (sessionId == FirstConnectionSessionId && !_decided)
        {
            _decided = true;
            if (InitiallyLocked == true) ret = Action.Lock;
        }
        // When the last connection ends, all state resets so the next connection starts a fresh
        // period.
        if (_active.Count == 0)
        {
            FirstConnectionSessionId = null;
            InitiallyLocked = null;
            _decided = false;
        }
        return ret;
    }
}
