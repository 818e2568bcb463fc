using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;

namespace EvvoTix.Poc.Session.Ice;

/// <summary>
/// One WebRTC peer: an ICE agent plus one data channel "rdx" that carries our frame
/// protocol. Used on both sides.
/// </summary>
public sealed partial class IceLink : IAsyncDisposable
{
    /// <summary>
    /// Label of the single data channel; both sides must use the same string for the channel to
    /// match.
    /// </summary>
    public const string ChannelLabel = "rdx";

    /// <summary>
    /// libdatachannel raises its events on its own native threads, so the
    /// handlers are static [UnmanagedCallersOnly] methods and find their context
    /// by the integer id.
    /// </summary>
    private static readonly ConcurrentDictionary<int, IceLink> s_pcs = new();
    /// <summary>
    /// Keyed by libdatachannel channel id; entries are removed through Forget so callbacks for a
    /// dead channel find nothing and do nothing.
    /// </summary>
    private static readonly ConcurrentDictionary<int, DataChannelStream> s_dcs = new();

    private readonly int _pc;
    private readonly IceOptions _opt;
    private readonly Action<IceSignal> _send;

    /// <summary>
    /// Guards _remoteSet together with _pendingCandidates so a candidate cannot be queued after the
    /// queue has been drained.
    /// </summary>
    private readonly object _gate = new();
    // Candidates that arrived before the remote description.
    private readonly List<(string Cand, string? Mid)> _pendingCandidates = [];
    private bool _remoteSet;

    private readonly TaskCompletionSource<DataChannelStream> _channel =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    // Fatal: ICE gave up, or the peer closed or failed.
    private readonly TaskCompletionSource _failed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// 0 while live, 1 once DisposeAsync has run; switched with Interlocked so teardown happens
    /// only once.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Public fields so Interlocked.Increment can take them by ref; they are bumped from native
    /// callback threads.
    /// </summary>
    public int LocalCandidates;
    public int RemoteCandidates;

    /// <summary>State of the WebRTC peer, set by the libdatachannel peer handler.</summary>
    internal RtcNative.State State { get; private set; }

    /// <summary>
    /// Raised on every state change of the peer.
    /// </summary>
    internal event Action<RtcNative.State>? StateChanged;

    public static bool Available => RtcNative.Available;

    private IceLink(int pc, IceOptions opt, Action<IceSignal> send)
    {
        _pc = pc;
        _opt = opt;
        _send = send;
    }

    /// <summary>A string in unmanaged memory, UTF-8 with a terminating zero.</summary>
    private static nint Utf8(string s)
    {
        // The explicit "\0" makes the buffer null-terminated; the caller owns the HGlobal block
        // and must free it.
        var bytes = Encoding.UTF8.GetBytes(s + "\0");
        var p = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, p, bytes.Length);
        return p;
    }

    internal static void Forget(DataChannelStream s) => s_dcs.TryRemove(s.Id, out _);

    // --- public API ------------------------------------------------------------

    /// <summary>
    /// Takes an SDP or a candidate from the other side.
    /// </summary>
    public void HandleSignal(IceSignal s)
    {
        // After dispose the native peer may already be deleted, so signals are dropped rather than
        // passed to a stale handle.
        if (Volatile.Read(ref _disposed) != 0)
            return;
        switch (s.Kind)
        {
            // The type must be exactly "offer" or "answer"; any other sdp signal falls through the
            // switch and is ignored.
            case "sdp" when s.Sdp is not null && s.Type is "offer" or "answer":
                if (RtcNative.SetRemoteDescription(_pc, s.Sdp, s.Type) < 0)
                {
                    _failed.TrySetResult(); // garbage or incompatible SDP is fatal
                    break;
                }
                // Candidates that arrived while we waited for the remote description.
                List<(string Cand, string? Mid)> pending;
                // The pending list is copied and cleared under the lock, but AddRemote runs
                // outside it so native calls never hold _gate.
                lock (_gate)
                {
                    _remoteSet = true;
                    pending = [.. _pendingCandidates];
                    _pendingCandidates.Clear();
                }
                foreach (var (cand, mid) in pending)
                {
                    AddRemote(cand, mid);
                }
                break;
            case "cand" when s.Cand is not null:
                lock (_gate)
                {
                    // Candidates handed to libdatachannel before a remote description exists would
                    // be rejected, so they wait here.
                    if (!_remoteSet)
                    {
                        // Past 64 queued candidates, further early ones are silently dropped.
                        if (_pendingCandidates.Count < 64) // cap: a foreign peer must not fill our memory
                            _pendingCandidates.Add((s.Cand, s.Mid));
                        break;
                    }
                }
                AddRemote(s.Cand, s.Mid);
                break;
            case "ice-failed":
                _failed.TrySetResult();
                break;
        }
    }

    private void AddRemote(string cand, string? mid)
    {
        // Over 512 characters the candidate is skipped and not counted.
        if (cand.Length > 512) // foreign peer: no megabyte strings into native code
            return;
        // Only candidates the native side accepts (result >= 0) count toward RemoteCandidates.
        if (RtcNative.AddRemoteCandidate(_pc, cand, mid) >= 0)
            Interlocked.Increment(ref RemoteCandidates);
    }

    /// <summary>
    /// Waits until the data channel opens or the WebRTC peer fails.
    /// </summary>
    public async Task<DataChannelStream?> WaitOpenAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
        t.CancelAfter(timeout);
        // The delay task never finishes by itself; it only wakes WhenAny when the linked token
        // fires, from the timeout or from ct.
        var done = await Task.WhenAny(
            _channel.Task,
            _failed.Task,
            Task.Delay(Timeout.Infinite, t.Token)).ConfigureAwait(false);
        // Outside cancellation throws; a timeout or a fatal state gives null.
        ct.ThrowIfCancellationRequested();
        // Result cannot block here, because the channel task has already completed.
        return done == _channel.Task ? _channel.Task.Result : null;
    }

    /// <summary>"local ↔ remote" from libdatachannel, for the logs.</summary>
    public unsafe string? SelectedPair()
    {
        // Each endpoint string gets 256 bytes of stack buffer; if the native call fails, null is
        // returned.
        var local = stackalloc byte[256];
        var remote = stackalloc byte[256];
        if (RtcNative.GetSelectedCandidatePair(_pc, local, 256, remote, 256) < 0)
            return null;
        return RtcNative.Str(local) + " ↔ " + RtcNative.Str(remote);
    }

    // --- candidate filter ------------------------------------------------------

    /// <summary>
    /// Removes from the SDP the candidate lines that do not pass CandidateFilter.
    /// </summary>
    private string FilterSdp(string sdp)
    {
        if (_opt.CandidateFilter is null)
            return sdp;
        // SDP lines end in CRLF; splitting and joining on "\r\n" keeps that framing unchanged.
        var kept = sdp.Split("\r\n")
            .Where(l => !l.StartsWith("a=candidate:", StringComparison.Ordinal)
                || _opt.CandidateFilter(l[2..])); // "a=candidate:..." → "candidate:..."
        return string.Join("\r\n", kept);
    }

    /// <summary>
    /// Mirrors a UDP host candidate as srflx with the public address: the same port,
    /// raddr/rport the original host. null if the candidate does not qualify.
    /// </summary>
    internal static string? MirrorCandidate(string cand, System.Net.IPAddress pub)
    {
        var f = (cand.StartsWith("a=", StringComparison.Ordinal) ? cand[2..] : cand)
            .Split(' ');
        // Expected field layout: candidate:foundation, component, transport, priority, address,
        // port, "typ", type.
        if (f.Length < 8 || !f[0].StartsWith("candidate:", StringComparison.Ordinal)
            || f[2].ToUpperInvariant() != "UDP" || f[7] != "host")
            return null;
        if (!System.Net.IPAddress.TryParse(f[4], out var a) || a.AddressFamily != pub.AddressFamily)
            return null;
        // Priority is a fixed base plus (256 - component); component 1 gives 1694498560 + 255 =
        // 1694498815.
        uint prio = 1694498560u + (256 - uint.Parse(f[1]));
        // A "p" is added to the foundation so the mirror never reuses the host candidate's
        // foundation.
        return $"candidate:{f[0]["candidate:".Length..]}p {f[1]} UDP {prio} {pub} {f[5]} typ srflx raddr {f[4]} rport {f[5]}";
    }

    // --- native callbacks ------------------------------------------------------

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnLocalDescription(int pc, byte* sdp, byte* type, void* ptr)
    {
        try
        {
            // An unknown pc means the link was disposed or never registered, and the event is
            // dropped.
            if (s_pcs.TryGetValue(pc, out var self) && RtcNative.Str(sdp) is {} s && RtcNative.Str(type) is {} t)
                self._send(new IceSignal("sdp", t, self.FilterSdp(s), null, null));
        }
        // An exception out of [UnmanagedCallersOnly] kills the process: all are swallowed.
        catch
        {
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnLocalCandidate(int pc, byte* cand, byte* mid, void* ptr)
    {
        try
        {
            if (!s_pcs.TryGetValue(pc, out var self) || RtcNative.Str(cand) is not { } c)
                return;
            var m = RtcNative.Str(mid);
            if (self._opt.CandidateFilter is null
                || self._opt.CandidateFilter(c.StartsWith("a=") ? c[2..] : c)) // "a=candidate:..."
            {
                // Counts only the real local candidates that pass the filter and are sent.
                Interlocked.Increment(ref self.LocalCandidates); // the mirror is not counted
                self._send(new IceSignal("cand", null, null, c, m));
            }
            // A mirrored srflx with the public address, if one is set.
            if (self._opt.PublicAddress is { } pub && MirrorCandidate(c, pub) is { } mirror
                && (self._opt.CandidateFilter is null || self._opt.CandidateFilter(mirror)))
                self._send(new IceSignal("cand", null, null, mirror, m));
        }
        catch
        {
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnStateChange(int pc, RtcNative.State state, void* ptr)
    {
        try
        {
            if (!s_pcs.TryGetValue(pc, out var self))
                return;
            self.State = state;
            // Disconnected counts as fatal too; waiters are woken just as on Failed or Closed.
            if (state is RtcNative.State.Failed or RtcNative.State.Closed or RtcNative.State.Disconnected)
                self._failed.TrySetResult();
            self.StateChanged?.Invoke(state);
        }
        catch
        {
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnDataChannel(int pc, int dc, void* ptr)
    {
        try
        {
            if (!s_pcs.TryGetValue(pc, out var self))
            {
                RtcNative.Delete(dc); // the peer is gone, so nobody needs the channel
                return;
            }
            // A second channel from a foreign peer on top of the main one is closed at once, not at Dispose.
            if (self._channel.Task.IsCompleted)
            {
                RtcNative.Close(dc);
                RtcNative.Delete(dc);
                return;
            }
            self.Attach(dc);
        }
        catch
        {
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnOpen(int id, void* ptr)
    {
        try { if (s_dcs.TryGetValue(id, out var s)) s.SignalOpen(); } catch { }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnClosed(int id, void* ptr)
    {
        try { if (s_dcs.TryGetValue(id, out var s)) s.SignalClosed(); } catch { }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnError(int id, byte* err, void* ptr)
    {
        try
        {
            if (s_dcs.TryGetValue(id, out var s))
                s.SignalClosed(); // a channel error counts as the channel closing
        }
        catch
        {
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnAvailable(int id, void* ptr)
    {
        try { if (s_dcs.TryGetValue(id, out var s)) s.SignalAvailable(); } catch { }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnBufferedLow(int id, void* ptr)
    {
        try { if (s_dcs.TryGetValue(id, out var s)) s.SignalLow(); } catch { }
    }

    /// <summary>
    /// Idempotent. Unregisters from s_pcs first, so later native callbacks for this pc become
    /// no-ops.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return ValueTask.CompletedTask;
        _failed.TrySetResult(); // wakes the waiter in WaitOpenAsync
        s_pcs.TryRemove(_pc, out _);
        if (_channel.Task.IsCompletedSuccessfully)
            _channel.Task.Result.Dispose();
        int pc = _pc;
        return new ValueTask(Task.Run(() => // Close+Delete may block, so the calling thread is not held
        {
            RtcNative.ClosePeerConnection(pc);
            RtcNative.DeletePeerConnection(pc);
        }));
    }
}
