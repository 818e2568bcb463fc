/*
 * Opens the byte stream for one session: a direct ICE data channel when both ends can use one,
 * otherwise the server relay. The result also says which kind was chosen, plus the selected
 * candidate pair or the reason for falling back. The viewer is the controlling agent and, when it
 * gives up on ICE, sends a "relay" signal through the server. The host is the controlled agent and
 * takes whichever comes first: an open channel that carries data, that relay signal, or
 * HostDecisionTimeout. On both sides a background task reads the session's signals into the link,
 * and the finally block stops that reader and calls EndSignals before the ICE branch is left.
 */
using System.IO;
using System.Threading.Channels;
using EvvoTix.Poc.Session.Ice;

namespace EvvoTix.Poc.Session;

/// <summary>
/// Bir oturum köprüsü (stream) açar: önce doğrudan bağlantı (ICE),
/// kurulamazsa sunucu üzerinden aktarma. Viewer aktarmaya geçtiğinde bunu
/// karşı tarafa bildirir; host da o durumda aktarmaya düşer.
/// </summary>
public static class SessionTransport
{
    /// <summary>Bildirilen özellik — host ve viewer ikisi de taşımalı.</summary>
    public const string IceCap = "ice1";

    /// <summary>Host tarafı doğrudan teklifin karşı taraftan yanıt bekleme üst sınırı.</summary>
    public static TimeSpan HostDecisionTimeout { get; set; } = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Kind is "direct" or "relay" in every result built here, and Path is set only on direct
    /// results. FallbackReason is null exactly on direct results, because every relay path assigns
    /// a reason first.
    /// </summary>
    public sealed record Result(Stream Stream, string Kind, string? Path, string? FallbackReason);

    /// <summary>
    /// ICE is attempted only when options are given, the native link is available and both ends
    /// advertise IceCap. NoIceReason tests the same conditions in the same order, so its text names
    /// the first one that fails.
    /// </summary>
    private static bool UseIce(ServerClient client, IceOptions? ice, ServerClient.SessionTicket t)
        => ice is not null && IceLink.Available
           && client.Caps.Contains(IceCap) && t.PeerSupports(IceCap);

    /// <summary>ICE denemesi yapılmayacaksa nedenini verir (null: yapılacak).</summary>
    private static string? NoIceReason(ServerClient client, IceOptions? ice, ServerClient.SessionTicket t)
    {
        if (ice is null) return "ICE kapalı";
        if (!IceLink.Available) return "datachannel.dll yok";
        if (!client.Caps.Contains(IceCap)) return "bu uç doğrudan bağlantı bildirmedi";
        if (!t.PeerSupports(IceCap)) return "karşı uç doğrudan bağlantıyı desteklemiyor (eski sürüm)";
        return null;
    }

    /// <summary>Viewer: oturum kurulu, köprüyü açar.</summary>
    public static async Task<Result> ViewerOpenAsync(
        ServerClient client, DeviceIdentity me, ServerClient.SessionTicket t,
        IceOptions? ice, DiagLog? log, CancellationToken ct)
    {
        // The reason is computed before the branch so that a relay result with no ICE attempt
        // still says why ICE was skipped. Inside the branch it is overwritten with the failure
        // text.
        var reason = NoIceReason(client, ice, t);
        if (UseIce(client, ice, t))
        {
            var signals = client.Signals(t.SessionId);
            IceLink? link = null;
            // The pump token is linked so that finally can stop the background reader even while
            // the caller's token is still live.
            using var pumpCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                // Outgoing signals go through Send, which does not wait for delivery.
                link = IceLink.Create(controlling: true, ice!, s => Send(client, t.SessionId, s));
                // This reader is not awaited; it runs alongside WaitOpenAsync, and cancelling the
                // pump token ends it quietly.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await foreach (IceSignal s in signals.ReadAllAsync(pumpCts.Token).ConfigureAwait(false))
                            link.HandleSignal(s);
                    }
                    catch (OperationCanceledException) { }
                });

                var sw = System.Diagnostics.Stopwatch.StartNew();
                // A null result means the channel did not open within ConnectTimeout. For example,
                // a 10-second timeout formats as "10 sn" in the reason, with no decimals.
                DataChannelStream? dc = await link.WaitOpenAsync(ice!.ConnectTimeout, ct).ConfigureAwait(false);
                if (dc is not null)
                {
                    var path = link.SelectedPair();
                    log?.Event("transport.direct", ("ms", sw.ElapsedMilliseconds),
                        ("local", link.LocalCandidates), ("remote", link.RemoteCandidates));
                    return new Result(dc, "direct", path, null);
                }
                reason = $"doğrudan bağlantı {ice.ConnectTimeout.TotalSeconds:0} sn içinde kurulamadı " +
                         $"(yerel {link.LocalCandidates} / uzak {link.RemoteCandidates} aday)";
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                reason = "doğrudan bağlantı hatası: " + ex.Message;
            }
            catch (OperationCanceledException) when (link is not null)
            {
                // Cancelled by the caller: no stream comes of the link, so it is released here.
                await link.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            finally
            {
                // This runs on every exit, including the direct return, so the reader stops and
                // the session's signal feed is ended before the stream is handed out.
                pumpCts.Cancel();
                client.EndSignals(t.SessionId);
            }
            // The link is disposed here only on fallback. The direct path returned its stream, and
            // the cancel path already disposed the link and rethrew.
            if (link is not null) await link.DisposeAsync().ConfigureAwait(false);
            log?.Event("transport.fallback", ("reason", reason));
            // This tells the host to stop waiting; the host's reader completes relayRequested when
            // it sees this kind. It is sent with ct, so a cancellation here throws instead of
            // opening the relay.
            await client.SendSignalAsync(t.SessionId,
                new IceSignal("relay", null, null, null, null), ct).ConfigureAwait(false);
        }
        return new Result(await ServerClient.OpenRelayAsync(client.Config, me, t, ct, client.ConnectedAddress).ConfigureAwait(false),
            "relay", null, reason);
    }

    /// <summary>
    /// Host: viewer'ın aktarma isteği, doğrudan bağlantının açılması ya da
    /// zaman aşımı — hangisi önce gelirse. Eski viewer'da doğrudan yanıt hiç
    /// gelmez, zaman aşımında aktarmaya düşülür.
    /// </summary>
    public static async Task<Result> HostAcceptAsync(
        ServerClient client, DeviceIdentity me, ServerClient.SessionTicket t,
        IceOptions? ice, DiagLog? log, CancellationToken ct)
    {
        var reason = NoIceReason(client, ice, t);
        if (UseIce(client, ice, t))
        {
            var signals = client.Signals(t.SessionId);
            // TrySetResult is called from the reader task; running continuations asynchronously
            // keeps the awaiting method off that thread.
            var relayRequested = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            IceLink? link = null;
            try
            {
                link = IceLink.Create(controlling: false, ice!, s => Send(client, t.SessionId, s));
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await foreach (IceSignal s in signals.ReadAllAsync(waitCts.Token).ConfigureAwait(false))
                        {
                            // Relay signals are consumed here and never reach the link. A repeated
                            // one is ignored by TrySetResult.
                            if (s.Kind == "relay") relayRequested.TrySetResult();
                            else link.HandleSignal(s);
                        }
                    }
                    catch (OperationCanceledException) { }
                });

                // The direct wait and the decision delay start together with the same limit.
                // WaitDirectAsync turns a timeout or cancellation into null instead of throwing.
                Task<DataChannelStream?> direct = WaitDirectAsync(link, HostDecisionTimeout, waitCts.Token);
                Task decision = Task.Delay(HostDecisionTimeout, waitCts.Token);
                Task completed = await Task.WhenAny(direct, relayRequested.Task, decision).ConfigureAwait(false);
                if (completed == direct)
                {
                    // The direct task has already completed, so reading Result does not block.
                    DataChannelStream? dc = direct.Result;
                    if (dc is not null)
                    {
                        log?.Event("transport.direct", ("local", link.LocalCandidates), ("remote", link.RemoteCandidates));
                        return new Result(dc, "direct", link.SelectedPair(), null);
                    }
                    // The channel opened but carried no data, so the host keeps waiting for the
                    // viewer's relay signal or for whatever is left of the shared deadline.
                    completed = await Task.WhenAny(relayRequested.Task, decision).ConfigureAwait(false);
                }
                // A cancelled delay is returned by WhenAny without throwing. This line turns
                // caller cancellation into an exception, so the catch below disposes the link.
                ct.ThrowIfCancellationRequested();
                reason = completed == relayRequested.Task
                    ? "viewer aktarmaya geçti"
                    : "viewer kararı gelmedi; aktarma deneniyor";
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                reason = "doğrudan bağlantı hatası: " + ex.Message;
            }
            catch (OperationCanceledException) when (link is not null)
            {
                // Cancelled by the caller: no stream comes of the link, so it is released here.
                await link.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            finally
            {
                // This cancels the pending delay, WaitDirectAsync and the reader loop, on the
                // direct return as well as on fallback.
                waitCts.Cancel();
                client.EndSignals(t.SessionId);
            }
            if (link is not null) await link.DisposeAsync().ConfigureAwait(false);
            log?.Event("transport.fallback", ("reason", reason));
        }
        return new Result(await ServerClient.OpenRelayAsync(client.Config, me, t, ct, client.ConnectedAddress).ConfigureAwait(false),
            "relay", null, reason);
    }

    /// <summary>
    /// A direct channel counts only once it is open and WaitForDataAsync returns true. A false
    /// result, a null channel or a cancellation all give null.
    /// </summary>
    private static async Task<DataChannelStream?> WaitDirectAsync(IceLink link, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            DataChannelStream? dc = await link.WaitOpenAsync(timeout, ct).ConfigureAwait(false);
            if (dc is null) return null;
            return await dc.WaitForDataAsync(ct).ConfigureAwait(false) ? dc : null;
        }
        catch (OperationCanceledException) { return null; }
    }

    /// <summary>
    /// The send is fire-and-forget. The empty continuation absorbs the send task's outcome,
    /// including faults, and CancellationToken.None keeps the session's token from stopping sends.
    /// </summary>
    private static void Send(ServerClient client, string sid, IceSignal s) =>
        client.SendSignalAsync(sid, s, CancellationToken.None).ContinueWith(_ => { },
            TaskScheduler.Default);
}
