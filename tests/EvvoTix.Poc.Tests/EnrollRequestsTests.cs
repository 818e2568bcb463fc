/*
 * Tests of EnrollRequests, a queue of enrollment requests keyed by 64-character fingerprints. It
 * is stored in a temporary folder and timed by a ManualClock, so its lifetimes can be stepped
 * through. Requests are refused while the queue is closed. An item is approved through the code
 * that Sas.Compute derives from the server and device fingerprints.
 */
using EvvoTix.Poc.Session;

namespace EvvoTix.Poc.Tests;

public class EnrollRequestsTests
{
    static readonly string Server = new('5', 64);
    static string Fp(char c) => new(c, 64);

    [Fact]
    public void Owner_opens_the_queue_and_approves_by_code()
    {
        using var dir = new TempDir();
        var clock = new ManualClock(DateTimeOffset.Parse("2026-01-01T10:00:00Z"));
        var q = new EnrollRequests(dir.Path, Server, clock);
        Assert.Equal(EnrollRequests.Outcome.Closed, q.Request(Fp('a'), "PC-01", "10.0.0.1"));
        Assert.Empty(q.Pending());

        q.SetEnabled(true);
        Assert.Equal(EnrollRequests.Outcome.New, q.Request(Fp('a'), "PC-01", "10.0.0.1"));
        clock.Advance(TimeSpan.FromMinutes(1));
        // A repeat request from the same fingerprint, even from another address, is expected to
        // answer Pending and not add a second item.
        Assert.Equal(EnrollRequests.Outcome.Pending, q.Request(Fp('a'), "PC-01", "10.0.0.2"));
        var item = Assert.Single(q.Pending());
        Assert.Equal(Sas.Compute(Server, Fp('a')), item.Code(Server));

        // Take is expected to accept the code in any letter case and to remove the item, so taking
        // it again returns null.
        var taken = q.Take(item.Code(Server).ToUpperInvariant());
        Assert.Equal(Fp('a'), taken!.Fingerprint);
        Assert.Empty(q.Pending());
        Assert.Null(q.Take(Fp('a')));
    }

    [Fact]
    public void Rejection_caps_names_and_expiry()
    {
        using var dir = new TempDir();
        var clock = new ManualClock(DateTimeOffset.Parse("2026-01-01T10:00:00Z"));
        var q = new EnrollRequests(dir.Path, Server, clock);
        q.SetEnabled(true);
        // A malformed fingerprint is answered with Full; there is no separate outcome for it.
        Assert.Equal(EnrollRequests.Outcome.Full, q.Request("not-a-fingerprint", "x", "10.0.0.1"));

        q.Request(Fp('a'), "bad/name", "10.0.0.1");
        Assert.Equal("adsız", q.Pending()[0].Name);
        Assert.True(q.Reject(Fp('a')));
        Assert.False(q.Reject(Fp('a')));
        Assert.Empty(q.Pending());
        q.Request(Fp('b'), "b", "10.0.0.1");
        q.Request(Fp('c'), "c", "10.0.0.1");
        // The rejected item still holds one of the address's three places.
        Assert.Equal(EnrollRequests.Outcome.Full, q.Request(Fp('d'), "d", "10.0.0.1"));
        // Asking again with the rejected fingerprint returns Rejected. After that, the request
        // that was just refused as Full is expected to be accepted.
        Assert.Equal(EnrollRequests.Outcome.Rejected, q.Request(Fp('a'), "a", "10.0.0.1"));
        Assert.Equal(EnrollRequests.Outcome.New, q.Request(Fp('d'), "d", "10.0.0.1"));

        // After one full Lifetime has passed, no item is expected to be listed as pending.
        clock.Advance(EnrollRequests.Lifetime);
        Assert.Empty(q.Pending());
        q.SetEnabled(false);
        Assert.False(q.Enabled);
    }
}
