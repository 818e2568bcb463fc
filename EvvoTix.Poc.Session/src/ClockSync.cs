namespace EvvoTix.Poc.Session;

/// <summary>
/// Ping/pong ile karşı tarafın saat farkı ve gidiş-dönüş süresi (NTP usulü):
/// t1 ve t4 yerel, t2 ve t3 karşı tarafın <see cref="Clock.NowUs"/> değerleri.
/// Son örnekler içinde gidiş-dönüşü en kısa olan esas alınır; kuyrukta bekleyen
/// bir pong farkı bozmaz.
/// </summary>
public sealed class ClockSync
{
    private const int Window = 8;
    private readonly object _gate = new();
    private readonly Queue<(long Rtt, long Offset)> _samples = new();

    /// <summary>Karşı saat − yerel saat (µs); örnek yoksa 0.</summary>
    public long OffsetUs { get { lock (_gate) return Best().Offset; } }

    /// <summary>Gidiş-dönüş süresi (µs), karşı tarafın işlem süresi hariç; örnek yoksa -1.</summary>
    public long RttUs { get { lock (_gate) return Best().Rtt; } }

    public int Samples { get { lock (_gate) return _samples.Count; } }

    public void Add(long t1, long t2, long t3, long t4)
    {
        long rtt = (t4 - t1) - (t3 - t2);
        // A negative round trip means the times do not belong together; such a sample is dropped.
        if (rtt < 0) return;
        lock (_gate)
        {
            _samples.Enqueue((rtt, ((t2 - t1) + (t3 - t4)) / 2));
            if (_samples.Count > Window) _samples.Dequeue();
        }
    }

    private (long Rtt, long Offset) Best() => _samples.Count == 0 ? (-1, 0) : _samples.MinBy(s => s.Rtt);
}
