using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoTix.Poc.Session
{
/// <summary>
/// Kodlanmış video karelerini birden çok alıcıya dağıtır. Önceki gönderimi bitmemiş alıcı kareyi atlar ve
/// bir sonraki anahtar kareye kadar bekler; atlama olduğunda yeni bir anahtar kare istenir.
/// </summary>
public sealed class VideoFanOut : IVideoSink
{
    /// <summary>Zorunlu olmayan anahtar kare istekleri arasındaki en kısa süre.</summary>
    public static readonly TimeSpan KeyRequestSpacing = TimeSpan.FromMilliseconds(700);

    private readonly TimeProvider _clock;
    private bool _closed;
    /// <summary>Capture döngüsü Send içindeyken başka thread'lerden gelen Add/Remove/Close çağrıları için kilit.</summary>
    private readonly object _gate = new();
    /// <summary>
    /// Every read or change of the list happens under _gate. Send walks it on the capture thread
    /// while Add and Remove come from other threads.
    /// </summary>
    private readonly List<Member> _members = new();
    /// <summary>Son anahtar kare isteğinin zaman damgası; başlangıç değeri ilk isteği engellemez.</summary>
    private long _lastKeyRequest = long.MinValue / 2;

    /// <param name="clock">Enjekte edilebilir saat; verilmezse sistem saati kullanılır.</param>
    public VideoFanOut(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;

    /// <summary>Bir anahtar kare (IDR) gerektiğinde tetiklenir.</summary>
    public event Action? KeyframeRequested;

    public bool IsClosed { get { lock (_gate) return _closed; } }
    /// <summary>Kapanmamış üye sayısı.</summary>
    public int Count { get { lock (_gate) return _members.Count(m => !m.Sink.IsClosed); } }

    /// <summary>Alıcıyı ekler (zaten üyeyse bir şey yapmaz) ve hemen bir anahtar kare ister.</summary>
    public void Add(IVideoSink sink)
    {
        lock (_gate)
        {
            // A duplicate Add is ignored. The sink is not subscribed twice, so it does not receive
            // frames twice.
            if (_members.Any(m => ReferenceEquals(m.Sink, sink))) return;
            _members.Add(new Member(sink));
        }
        // Subscribing happens outside the lock. A sink that raises KeyframeRequested during
        // subscription then cannot block on _gate.
        sink.KeyframeRequested += OnMemberKeyframeRequested;
        // A new member starts with NeedKey set. Forcing a request here lets it start without
        // waiting out the 700 ms spacing.
        RequestKey(force: true);
    }

    /// <summary>Alıcıyı çıkarır.</summary>
    public void Remove(IVideoSink sink)
    {
        lock (_gate) _members.RemoveAll(m => ReferenceEquals(m.Sink, sink));
        sink.KeyframeRequested -= OnMemberKeyframeRequested;
    }

    public void Close()
    {
        lock (_gate) _closed = true;
    }

    /// <summary>Alıcıya gönderilen ve atlanan kare sayıları; üye değilse (0, 0).</summary>
    public (long Sent, long Skipped) StatsFor(IVideoSink sink)
    {
        lock (_gate)
        {
            var m = _members.FirstOrDefault(x => ReferenceEquals(x.Sink, sink));
            return m == null ? (0, 0) : (m.Sent, m.Skipped);
        }
    }

    /// <summary>Alıcının bekleyen gönderimi; üye değilse tamamlanmış görev.</summary>
    internal Task PendingFor(IVideoSink sink)
    {
        lock (_gate) return _members.FirstOrDefault(x => ReferenceEquals(x.Sink, sink))?.Pending ?? Task.CompletedTask;
    }

    /// <summary>
    /// Requests from a member bypass the spacing, so a decoder that asks for a keyframe is always
    /// answered.
    /// </summary>
    private void OnMemberKeyframeRequested() => RequestKey(force: true);

    private void RequestKey(bool force)
    {
        var now = _clock.GetTimestamp();
        lock (_gate)
        {
            // Unforced requests within 700 ms of the last one are dropped. For example, a request
            // at 300 ms is dropped, and one at 700 ms goes through. The starting value is
            // long.MinValue / 2 so the subtraction cannot overflow while still counting as long
            // ago.
            if (!force && _clock.GetElapsedTime(_lastKeyRequest, now) < KeyRequestSpacing) return;
            _lastKeyRequest = now;
        }
        // The event is raised outside the lock. A handler may call back into Add, Remove or Send
        // without deadlocking.
        KeyframeRequested?.Invoke();
    }

    public Task SendVideoAsync(ulong frameId, long captureUs, bool key, float encodeMs, ReadOnlySpan<byte> data, CancellationToken ct)
    {
        var pending = new List<Task>();
        var anyGap = false;
        lock (_gate)
        {
            // Closed sinks are pruned, and unsubscribed, on every frame. Their Sent and Skipped
            // counts go with them, and StatsFor then returns (0, 0).
            foreach (var gone in _members.Where(m => m.Sink.IsClosed).ToList())
            {
                _members.Remove(gone);
                gone.Sink.KeyframeRequested -= OnMemberKeyframeRequested;
            }
            foreach (var m in _members)
            {
                // The member is still sending the previous frame. It skips this one and must then
                // resume at a keyframe, because the decoder's reference chain is broken.
                if (!m.Pending.IsCompleted) { m.NeedKey = true; m.Skipped++; anyGap = true; continue; }
                // After a skip, or on joining, delta frames are useless to the member until a
                // keyframe arrives.
                if (m.NeedKey && !key) { m.Skipped++; anyGap = true; continue; }
                m.NeedKey = false;
                Task p;
                // A sink that throws synchronously is handled by the catch below, and a fault that
                // comes later is absorbed by Swallow. Either way, one bad viewer does not stop the
                // others.
                try { p = Swallow(m.Sink.SendVideoAsync(frameId, captureUs, key, encodeMs, data, ct)); }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException) { p = Task.CompletedTask; }
                m.Pending = p;
                m.Sent++;
                pending.Add(p);
            }
        }
        // A gap only triggers a spaced request. Several skipping members in a row then produce at
        // most one keyframe every 700 ms.
        if (anyGap) RequestKey(force: false);
        // WhenAny completes as soon as the fastest member finishes. Slow members do not hold up
        // capture; they skip frames instead.
        return pending.Count switch { 0 => Task.CompletedTask, 1 => pending[0], _ => Task.WhenAny(pending) };
    }

    private static async Task Swallow(Task t)
    {
        try { await t.ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException) { }
    }

    public async Task ByeAsync(string? reason)
    {
        List<IVideoSink> snapshot;
        lock (_gate) snapshot = _members.Select(m => m.Sink).ToList();
        // The snapshot is taken under the lock, but the awaits happen outside it. Sinks that take
        // their time saying goodbye therefore do not block Send.
        await Task.WhenAll(snapshot.Select(s => s.ByeAsync(reason))).ConfigureAwait(false);
    }

    private sealed class Member
    {
        public readonly IVideoSink Sink;
        /// <summary>Alıcının son gönderimi; bitmeden yeni kare gönderilmez.</summary>
        public Task Pending;
        /// <summary>Atlamadan sonra alıcı yalnız bir anahtar kare ile devam eder.</summary>
        public bool NeedKey;
        public long Sent;
        public long Skipped;
        /// <summary>
        /// NeedKey starts true, so a new member never begins on a delta frame.
        /// </summary>
        public Member(IVideoSink sink) { Sink = sink; Pending = Task.CompletedTask; NeedKey = true; }
    }
}
}
