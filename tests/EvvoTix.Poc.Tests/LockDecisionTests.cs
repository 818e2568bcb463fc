/*
 * Checks the pure decisions behind locking after a session: how an end reason maps to a lock
 * delay, which of several overlapping connections triggers a relock, and when the opened-session
 * marker file counts.
 */
using EvvoTix.Poc.Session;

namespace EvvoTix.Poc.Tests;

public class LockDecisionTests
{
    [Fact]
    public void Disconnect_lock_follows_how_the_connection_ended()
    {
        // Reason strings are classified first. Decide then maps the kind to a delay: zero for a
        // remote end, Grace for a lost connection and null for a local close.
        var remote = DisconnectLock.Classify("karşı taraf sonlandırdı: bye");
        var local = DisconnectLock.Classify("kapatıldı");
        var lost = DisconnectLock.Classify("zaman aşımı");
        Assert.Equal(TimeSpan.Zero, DisconnectLock.Decide(remote, hadControl: true, enabled: true, otherControlActive: false));
        Assert.Equal(DisconnectLock.Grace, DisconnectLock.Decide(lost, true, true, false));
        Assert.Null(DisconnectLock.Decide(local, true, true, false));
        // Any one of no control, the feature turned off, or another controlling session still
        // active suppresses the lock.
        Assert.Null(DisconnectLock.Decide(remote, hadControl: false, true, false));
        Assert.Null(DisconnectLock.Decide(remote, true, enabled: false, false));
        Assert.Null(DisconnectLock.Decide(remote, true, true, otherControlActive: true));
    }

    [Fact]
    public void First_connection_relocks_only_when_windows_was_locked_at_its_start()
    {
        var f = new FirstConnectionLock();
        f.OnStarted("s1", windowsLocked: true);
        f.OnStarted("s1b", windowsLocked: false);   // does not overwrite the first state
        // OnReplaced hands s1's starting state to s1b. Ending s1 then does nothing, the first end
        // of s1b locks once, and a repeated end is ignored.
        f.OnReplaced("s1", "s1b");
        Assert.Equal(FirstConnectionLock.Action.None, f.OnEnded("s1"));
        Assert.Equal(FirstConnectionLock.Action.Lock, f.OnEnded("s1b"));
        Assert.Equal(FirstConnectionLock.Action.None, f.OnEnded("s1b"));
        Assert.Equal(0, f.ActiveCount);

        f.OnStarted("s3", windowsLocked: false);
        Assert.Equal(FirstConnectionLock.Action.None, f.OnEnded("s3"));
    }

    [Fact]
    public void Opened_session_marker_needs_a_trusted_owner()
    {
        // Same mapping as DisconnectLock, but it needs true as the first argument and false as the
        // third.
        Assert.Equal(TimeSpan.Zero, BeltaroOpenedSession.Decide(true, DisconnectLock.Kind.RemoteEnded, false));
        Assert.Equal(BeltaroOpenedSession.DropGrace, BeltaroOpenedSession.Decide(true, DisconnectLock.Kind.ConnectionLost, false));
        Assert.Null(BeltaroOpenedSession.Decide(false, DisconnectLock.Kind.RemoteEnded, false));
        Assert.Null(BeltaroOpenedSession.Decide(true, DisconnectLock.Kind.LocalEnded, false));
        Assert.Null(BeltaroOpenedSession.Decide(true, DisconnectLock.Kind.RemoteEnded, true));

        using var dir = new TempDir();
        // With no marker file the owner reader is never called, which the throwing delegate
        // proves.
        Assert.False(BeltaroOpenedSession.IsMarked(dir.Path, 3, _ => throw new InvalidOperationException("no file, no owner read")));
        BeltaroOpenedSession.Mark(dir.Path, 3);
        Assert.False(BeltaroOpenedSession.IsMarked(dir.Path, 3, _ => null)); // unreadable owner is no proof
        // Clearing twice does not throw.
        BeltaroOpenedSession.Clear(dir.Path, 3);
        BeltaroOpenedSession.Clear(dir.Path, 3);
        Assert.False(BeltaroOpenedSession.IsMarked(dir.Path, 3, _ => null));
    }
}
