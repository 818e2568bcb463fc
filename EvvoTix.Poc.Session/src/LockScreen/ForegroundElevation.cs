namespace EvvoTix.Poc.Session.LockScreen;

/// <summary>Ön plandaki görünür pencerenin yükseltme (bütünlük) düzeyi.
/// Sorgu sonucu verilen süre boyunca önbellekte tutulur.</summary>
public sealed class ForegroundElevation
{
    public ForegroundElevation(
        TimeSpan cache,
        Func<(bool Visible, int? Pid)>? source = null)
    {
        _cache = cache;
        _gate = new();
        _source = source ?? ElevatedWindow.Foreground;
        // Falls back to the Medium level (0x2000) when the own process's level cannot be read, so
        // comparisons still have a baseline.
        OwnRid = ElevatedWindow.ProcessRid(Environment.ProcessId) ?? 0x2000;
    }

    /// <summary>Kendi süreç bütünlük düzeyi (Medium = 0x2000).</summary>
    public int OwnRid { get; }

    /// <summary>Ön plandaki pencerenin yükseltme yüzeyi RID'i; yüzey yoksa, görünmüyorsa veya süreç açılamıyorsa null.</summary>
    public int? ForegroundRid
    {
        get
        {
            lock (_gate)
            {
                long now = Environment.TickCount64;
                // The first read always queries; afterwards a new query runs only once the cache
                // window has passed, e.g. with a 500 ms cache, reads at 0, 200 and 499 ms share
                // one result.
                if (!_valid || now - _at >= (long)_cache.TotalMilliseconds)
                {
                    // A null result is cached too, so a window with no readable elevation is not
                    // re-queried within the cache window.
                    _rid = ElevatedWindow.HostView(_source());
                    _at = now;
                    _valid = true;
                }

                return _rid;
            }
        }
    }

    /// <summary>Ön plandaki pencere bu süreçten yüksek bir bütünlük düzeyinde mi?</summary>
    public bool ForegroundIsHigher
    {
        get
        {
            // A null RID counts as not higher, so an unknown foreground never triggers elevation
            // handling.
            return ForegroundRid is { } rid && rid > OwnRid;
        }
    }

    private readonly TimeSpan _cache;
    private readonly object _gate;
    private readonly Func<(bool Visible, int? Pid)> _source;
    private bool _valid;
    private long _at;
    private int? _rid;
}
