/*
 * Decides on each Reconcile call whether an agent process should run in the active console
 * session, and kills, keeps or starts one to match. Reconcile, Dispose and the read-only
 * properties all share one lock, which guards the live process, its session and mode, the start
 * counter and the earliest next start time. A single Reconcile first retires a process that has
 * exited, sits in another session, is no longer wanted or must switch to UAC mode. It may then
 * launch a replacement in the same call, subject to a start cap and an exponential delay.
 */
namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>Kilit ekranı aracısının yaşam döngüsü.
/// <para>Aracı, konsol oturumu kilitliyken <b>VEYA</b> UAC yayını istendiğinde çalışır; aksi hâlde kapatılır.
/// Her kapanış nedeniyle teşhis kaydına yazılır.</para>
/// <para>Başlatmalar üstel olarak geri çekilir ve toplam sayıları sınırlıdır; aracı gerekmediğinde sayaç sıfırlanır.</para>
/// </summary>
public sealed class LockAgentSupervisor : IDisposable
{
    /// <summary>Durum, <see cref="Reconcile"/> çağrılarıyla güncellenir.</summary>
    public LockAgentSupervisor(
        IAgentLauncher launcher,
        Func<int> consoleSession,
        Func<int, bool?> isLocked,
        DiagLog log,
        int maxStarts = 4,
        Func<DateTime>? now = null,
        Func<int, bool>? uacWanted = null)
    {
        _launcher = launcher;
        _consoleSession = consoleSession;
        _isLocked = isLocked;
        _log = log;
        _maxStarts = maxStarts;
        _now = now ?? (() => DateTime.UtcNow);
        // By default UAC is never wanted, so only the lock state drives the agent.
        _uacWanted = uacWanted ?? (static _ => false);
    }

    /// <summary>Çalışan aracı süreci var mı.</summary>
    public bool AgentRunning
    {
        get
        {
            // A process that has exited but has not yet been collected by Reconcile already reads
            // as not running.
            lock (_gate) return _proc is { HasExited: false };
        }
    }

    /// <summary>Çalışan aracı UAC kipinde mi başlatıldı?</summary>
    public bool AgentUacMode
    {
        get
        {
            lock (_gate) return _proc is { HasExited: false } && _procUac;
        }
    }

    /// <summary>Son sıfırlamadan bu yana yapılan başlatma sayısı.</summary>
    public int Starts
    {
        get
        {
            lock (_gate) return _starts;
        }
    }

    /// <summary>Bir denetim turu: gereksiz veya çıkmış aracıyı toplar, gerekiyorsa yenisini başlatır.</summary>
    public void Reconcile()
    {
        lock (_gate)
        {
            int s = _consoleSession();
            // Session ids of zero or below count as no active console, which forces locked, uac
            // and wanted to false.
            bool active = s > 0;
            // An unknown lock state (null) is treated as unlocked.
            bool locked = active && _isLocked(s) == true;
            bool uac = active && _uacWanted(s);
            bool wanted = locked || uac;
            // A lock-mode agent is replaced only once the session is unlocked. A UAC-mode agent is
            // kept when the session later locks, because _procUac is already true.
            bool switchToUac = uac && !locked && !_procUac;

            // Aracı çıktıysa, oturum değiştiyse, artık gerekmiyorsa veya UAC kipine geçilecekse kapatılır.
            if (_proc is { } live &&
                (live.HasExited || _procSession != s || !wanted || switchToUac)
               )
            {
                if (!live.HasExited)
                {
                    live.Kill();
                    // The reasons are checked in this order, so a session that changed and also no
                    // longer needs the agent is logged as not wanted.
                    string why = !wanted ? "kilit_acik_kira_yok" : _procSession != s ? "oturum_degisti" : "uac_kipine_gecis";
                    _log?.Event("lockservice.agent_stopped", ("reason", why));
                }
                else
                {
                    _log?.Event("lockservice.agent_exited");
                }

                live.Dispose();
                _proc = null;
                // The value -1 never equals a real session id, so the next comparison cannot match
                // stale state.
                _procSession = -1;
            }

            if (!wanted)
            {
                // The counter and delay reset whenever the agent is not needed, so the start cap
                // applies only within one continuous period of need.
                _starts = 0;
                _nextStart = DateTime.MinValue;
                _limitLogged = false;
                return;
            }

            if (_proc is not null)
            {
                return;
            }

            // After the cap is reached, no further start happens until wanted turns false. The
            // limit event is logged once per such period.
            if (_starts >= _maxStarts)
            {
                if (!_limitLogged)
                {
                    _log?.Event("lockservice.start_limit", ("starts", _starts));
                    _limitLogged = true;
                }

                return;
            }

            DateTime now = _now();
            if (now < _nextStart)
            {
                return;
            }

            _starts++;
            // The delay is set before launching, so a failed launch also waits. After start 1 the
            // wait is 2 s, then 4, 8, 16, and min(32, 30) = 30 s after start 5.
            _nextStart = now + TimeSpan.FromSeconds(Math.Min(30, 1 << _starts));

            try
            {
                // When UAC is wanted, the agent starts in UAC mode even if the session is also
                // locked.
                _proc = _launcher.Launch(s, uac);
                _procSession = s;
                _procUac = uac;
                _log?.Event(
                    "lockservice.agent_started",
                    ("session", s),
                    ("pid", _proc.Id),
                    ("start", _starts),
                    ("mode", uac ? "uac" : "kilit")
                );
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
            {
                // The failed attempt still counts toward the cap. _proc stays null, so a later
                // call retries after the delay. Other exception types escape Reconcile.
                _log?.Event(
                    "lockservice.launch_failed",
                    ("type", ex.GetType().Name),
                    ("code", (ex as System.ComponentModel.Win32Exception)?.NativeErrorCode ?? 0)
                );
            }
        }
    }

    /// <summary>Çalışan aracıyı sonlandırır ve sürecin tutamağını bırakır.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            IAgentProcess? live = _proc;
            if (live is { HasExited: false })
            {
                live.Kill();
            }

            // The start counter and delay are not reset, and a later Reconcile can still launch
            // again.
            _proc?.Dispose();
            _proc = null;
        }
    }

    private readonly IAgentLauncher _launcher;
    private readonly Func<int> _consoleSession;
    private readonly Func<int, bool?> _isLocked;
    private readonly Func<DateTime> _now;
    private readonly DiagLog? _log;
    private readonly int _maxStarts;
    private readonly Func<int, bool> _uacWanted;
    private readonly object _gate = new();
    private IAgentProcess? _proc;
    private int _procSession = -1;

    /// <summary>Çalışan aracı UAC kipinde mi başlatıldı.</summary>
    private bool _procUac;
    private int _starts;
    /// <summary>
    /// MinValue lets the first start happen at once.
    /// </summary>
    private DateTime _nextStart = DateTime.MinValue;
    private bool _limitLogged;
}
