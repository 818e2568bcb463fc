namespace EvvoTix.Poc.Session;

/// <summary>Pure decision table for the mirror clipboard: which side's content may become the local offer.</summary>
public static class ClipboardOriginPolicy
{
    /// <summary>
    /// Refused when the content belongs to someone other than the owner, otherwise nothing to send.
    /// </summary>
    public static PasteOffer WhenNothingToSend(object? origin, object owner) =>
        origin != null && origin != owner ? PasteOffer.Refused : PasteOffer.Nothing;

    /// <summary>A policy-only Refused must never reach the command wire payload.</summary>
    public static bool SendPasteCommand(PasteOffer r) =>
        r != PasteOffer.Refused;

    /// <summary>
    /// When does a completed announcement become the local clipboard offer?
    /// </summary>
    public static Announce ShouldAnnounce(
        bool explicitPaste, uint seq, uint baselineSeq, uint? announcedSeq,
        bool lastUsable, object? origin, object owner,
        bool forward = false, bool remoteNewer = false)
    {
        // Order matters: own-session content is reported before any newer-remote or sequence
        // check.
        if (origin == owner) return Announce.FromThisSession;
        if (remoteNewer) return Announce.RemoteNewer;
        // An explicit paste re-announces an already announced sequence only when the last one was
        // not usable.
        if (announcedSeq == seq && (!explicitPaste || lastUsable)) return Announce.No;
        if (explicitPaste || forward) return Announce.Yes;
        // Without an explicit paste or forward, the baseline sequence or any known origin
        // suppresses the announcement.
        if (seq == baselineSeq || origin != null) return Announce.No;
        return Announce.Yes;
    }

    /// <summary>
    /// Whose copy Send should forward, or null when there is nothing to forward.
    /// </summary>
    public static object? ForwardTarget(object origin, InputOwnerTracker.Entry? last,
        long nowMs, TimeSpan window, Func<object, bool> isIncoming)
        => origin == null ? null : CopierOf(origin, last, nowMs, window, isIncoming);

    /// <summary>
    /// The incoming peer that last caused input within the window, unless the origin is
    /// foreign or itself incoming.
    /// </summary>
    public static object? CopierOf(object origin, InputOwnerTracker.Entry? last,
        long nowMs, TimeSpan window, Func<object, bool> isIncoming)
    {
        // Foreign-window or incoming-origin content has no copier, so nothing is forwarded for it.
        if (origin == ForeignBeltaro.Instance || origin != null && isIncoming(origin)) return null;
        // Within the window the boundary is inclusive: with a 15 s window, input at 1000 ms still
        // counts at 16000 ms.
        return last is { } l && isIncoming(l.Who) && nowMs - l.AtMs <= (long)window.TotalMilliseconds ? l.Who : null;
    }

    /// <summary>
    /// Whether this build should announce a clipboard copy onward to the given session.
    /// </summary>
    public static bool HostAnnouncesTo(object session, object? origin, object? copier)
    {
        // With a known copier only that session is announced to; otherwise only content of no
        // known origin is announced.
        if (copier != null) return copier == session;
        return origin == null;
    }

    /// <summary>
    /// Whether the remote content that arrived with this sequence is newer than the owner's own copy.
    /// </summary>
    public static bool RemoteIsNewer(uint seq, uint? remoteArrivalSeq, bool hasRemote, object? origin, object owner)
        => hasRemote && remoteArrivalSeq == seq && origin != owner;

    /// <summary>
    /// A paste is refused when the origin is another incoming viewer.
    /// </summary>
    public static string? HostPasteRefusal(object? origin, object requester, Func<object, bool> isIncoming)
        => origin == null || origin == requester ||
            origin == ForeignBeltaro.Instance || !isIncoming(origin)
                ? null : "başka izleyicinin panosu";

    /// <summary>
    /// A private constructor makes Instance the only value, so origin checks compare by reference.
    /// </summary>
    public sealed class ForeignBeltaro
    {
        ForeignBeltaro() { }
        public override string ToString() => "başka BELTARO penceresi";
        public static readonly ForeignBeltaro Instance = new();
    }

    public enum Announce { No, Yes, FromThisSession, RemoteNewer }

    public enum HostPaste { Paste, PlaceOwnThenPaste, Refuse }

    /// <summary>
    /// The host-side paste judgement: decides how the paste is issued, or refuses it with a reason.
    /// </summary>
    public static (HostPaste How, string? Reason) DecideHostPaste(
        int requestedId, object? origin, int? currentOfferId, object requester, int? latestOwnId,
        Func<object, bool> isIncoming)
    {
        // Deny only for a non-requester incoming origin.
        var refuseOnly = HostPasteRefusal(origin, requester, isIncoming) != null;
        // A positive requestedId names a specific offer; zero or less falls through to the plain
        // refusal check.
        if (requestedId > 0)
        {
            // The requester's own current offer is pasted directly.
            if (origin == requester && currentOfferId == requestedId)
                return (HostPaste.Paste, null);
            if (refuseOnly || origin == requester)
            {
                // Placing the requester's own copy is allowed only for its latest id; an older id
                // is refused as stale.
                if (latestOwnId != requestedId)
                    return (HostPaste.Refuse, "eski içerik");
                return (HostPaste.PlaceOwnThenPaste, null);
            }
            return (HostPaste.Paste, null);
        }
        // Unlike this path, a specific-id request may override an other-viewer refusal by placing
        // the requester's own latest copy.
        return refuseOnly ? (HostPaste.Refuse, "başka izleyicinin panosu") : (HostPaste.Paste, null);
    }

    /// <summary>
    /// Refuses while someone other than the owner applied input within the window.
    /// </summary>
    public static string? InputOwnerRefusal(object? owner, InputOwnerTracker.Entry? last,
        long nowMs, TimeSpan window)
        => last is not { } l || ReferenceEquals(l.Who, owner)
                || nowMs - l.AtMs > (long)window.TotalMilliseconds ? null : "başka izleyici yapıştırıyor";
}

/// <summary>
/// When this client last applied input, and from whom.
/// </summary>
public sealed class InputOwnerTracker
{
    /// <summary>
    /// How long after applying input a clipboard from the same seat may still be busy.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(3);

    /// <summary>The forwarding grace window.</summary>
    public static readonly TimeSpan ForwardWindow = TimeSpan.FromSeconds(15);

    /// <summary>
    /// AtMs comes from the tracker's clock, so it is only comparable with that same clock.
    /// </summary>
    public readonly record struct Entry(object Who, long AtMs);

    /// <summary>
    /// Only the single most recent input is kept; earlier viewers are forgotten.
    /// </summary>
    Entry? _last;
    readonly Func<long> _now;

    /// <param name="now">Milliseconds from any monotonic source; defaults to
    /// <see cref="Environment.TickCount64"/>.</param>
    public InputOwnerTracker(Func<long>? now = null) => _now = now ?? (() => Environment.TickCount64);

    public long NowMs => _now();

    readonly object _gate = new();

    /// <summary>
    /// The lock keeps Note and Last consistent across the threads delivering input.
    /// </summary>
    public void Note(object who) { lock (_gate) _last = new Entry(who, _now()); }

    public Entry? Last { get { lock (_gate) return _last; } }

    public IInputSink Wrap(IInputSink inner, object who) =>
        new Noting(inner, this, who);

    /// <summary>Refuses while anyone who is not the owner is communicating.</summary>
    public string? RefusalFor(object owner) => ClipboardOriginPolicy.InputOwnerRefusal(owner, Last, _now(), Window);

    /// <summary>Wraps the injection sink to record whoever last caused input.
    /// Mouse presses and keys count.</summary>
    sealed class Noting(IInputSink inner, InputOwnerTracker t, object who) : IInputSink
    {
        public void Apply(InputEvent e)
        {
            // Only presses and keys mark ownership; other event kinds pass through without
            // updating the tracker.
            if (e.Kind is InputKind.MouseButton or InputKind.Key) t.Note(who);
            inner.Apply(e);
        }
    }
}
