/*
 * Drives a viewer and a host PeerChannel, opened by PeerPair over the test server's relay, and
 * checks what each side lets through: input and commands with and without control, clock pings,
 * stats and bye, the idle timeout and pinning. It also covers clipboard transfers with
 * cancellation, manifest validation and lazy clipboard offers. Each test waits on channel events
 * through TaskCompletionSource objects bounded by Within, or polls counters with Until, so a
 * message that never comes fails the test instead of hanging it. Sink collects applied input under
 * a lock so tests can compare it to what was sent.
 */
using System.Text;
using EvvoTix.Poc.Session;

namespace EvvoTix.Poc.Tests;

public class PeerSessionTests
{
    /// <summary>
    /// Bounds an awaited task to 20 seconds; past that WaitAsync throws TimeoutException and the
    /// test fails instead of hanging.
    /// </summary>
    static async Task<T> Within<T>(Task<T> t) => await t.WaitAsync(TimeSpan.FromSeconds(20));

    /// <summary>
    /// Input sink that only records each event the host applies, so a test can compare them with
    /// what the viewer sent.
    /// </summary>
    sealed class Sink : IInputSink
    {
        public readonly List<InputEvent> Got = [];
        public void Apply(InputEvent e) { lock (Got) Got.Add(e); }
    }

    /// <summary>Holds the sender after each chunk until the test lets it go on.</summary>
    sealed class Hold(ManualResetEventSlim gate) : IProgress<(long Sent, long Total)>
    {
        /// <summary>
        /// Report blocks the calling thread itself, not an awaiting task, which is why the test
        /// that uses it starts the send through Task.Run.
        /// </summary>
        public void Report((long Sent, long Total) value) => gate.Wait();
    }

    /// <summary>
    /// Polls every 25 ms, at most 400 times (about 10 seconds), then asserts once more so a
    /// condition never reached fails as a plain assertion.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 400 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task A_relayed_session_carries_input_commands_clock_stats_and_bye()
    {
        // With defaults the host grants control and no pin is given, so the viewer pins the
        // fingerprint hint from its ticket.
        await using var p = await new PeerPair().OpenAsync();
        Assert.Equal("relay", p.HostTransport.Kind);
        // Both sides must show the same SAS, and the viewer must hold the name and screen size the
        // host passed to AcceptAsHostAsync in PeerPair.
        Assert.Equal(p.Host.Sas, p.Viewer.Sas);
        Assert.True(p.Viewer.ControlGranted && p.Host.ControlGranted && p.Viewer.PeerVerified);
        Assert.Equal((1920, 1080, "HOST"), (p.Viewer.PeerScreenWidth, p.Viewer.PeerScreenHeight, p.Viewer.PeerName));

        var sink = new Sink();
        p.Host.InputSink = sink;
        var cmd = new TaskCompletionSource<HostCommand>();
        p.Host.CommandReceived += c => cmd.TrySetResult(c);
        var stats = new TaskCompletionSource<string>();
        p.Viewer.StatsReceived += s => stats.TrySetResult(s.GetProperty("fps").ToString());

        // A valid mouse move is sent, then three raw bytes that are not an encoded event; the host
        // must apply the move and count the junk as one rejected input.
        var move = new InputEvent(InputKind.MouseMove, X: 100, Y: 200);
        Assert.True(await p.Viewer.TrySendInputAsync(move, default));
        await p.Viewer.SendRawInputForTestAsync([1, 2, 3], default);
        Assert.True(await p.Viewer.TrySendCommandAsync(new HostCommand(HostCommands.Display, 1), default));
        // The command has its own event to await, while input does not, so Until then polls the
        // host's rejection counter.
        Assert.Equal(new HostCommand(HostCommands.Display, 1), await Within(cmd.Task));
        await Until(() => p.Host.InputRejected == 1);
        Assert.Equal([move], sink.Got);

        // One ping yields one clock sample; RttUs is in microseconds, so the accepted range is 0
        // to 5 seconds.
        await p.Viewer.PingAsync(default);
        await Until(() => p.Viewer.Clock.Samples == 1);
        Assert.InRange(p.Viewer.Clock.RttUs, 0, 5_000_000);
        // Stats travel as JSON; the viewer reads the fps property back as text, so the number 30
        // arrives as the string 30.
        await p.Host.SendStatsAsync(new { fps = 30 }, default);
        Assert.Equal("30", await Within(stats.Task));

        var closed = new TaskCompletionSource<string>();
        p.Host.Closed += why => closed.TrySetResult(why);
        // The host's Closed reason is a fixed prefix followed by the text the viewer passed to
        // ByeAsync.
        await p.Viewer.ByeAsync("bitti");
        Assert.Equal("karşı taraf sonlandırdı: bitti", await Within(closed.Task));
    }

    [Fact]
    public async Task Without_control_input_and_commands_are_refused_on_both_sides()
    {
        // grantControl false makes the host consent without control, so the viewer still has
        // consent but no control.
        await using var p = await new PeerPair().OpenAsync(grantControl: false);
        var sink = new Sink();
        p.Host.InputSink = sink;
        Assert.True(p.Viewer.ConsentGranted);
        // The viewer refuses both locally; the final assert shows the refused input counted once
        // in InputBlockedLocally.
        Assert.False(await p.Viewer.TrySendInputAsync(new InputEvent(InputKind.Key, Down: true, Value: 65), default));
        Assert.False(await p.Viewer.TrySendCommandAsync(new HostCommand(HostCommands.Lock, 0), default));
        // The raw senders skip the local check, so well-formed input and command messages reach
        // the host, which must refuse each itself and count one of each.
        await p.Viewer.SendRawInputForTestAsync(new InputEvent(InputKind.Key, Value: 65).Encode(), default);
        await p.Viewer.SendRawCommandForTestAsync(HostCommands.Encode(new HostCommand(HostCommands.Lock, 0)), default);
        await Until(() => p.Host.InputRejected == 1 && p.Host.CommandsRejected == 1);
        Assert.Empty(sink.Got);
        Assert.Equal(1, p.Viewer.InputBlockedLocally);
    }

    [Fact]
    public async Task A_host_that_is_not_the_pinned_one_is_refused()
    {
        // The pair is not opened here; OpenAsync is called inside ThrowsAsync so its failure can
        // be caught.
        await using var p = new PeerPair();
        // A pin of the same length as a fingerprint but not the host's makes the viewer's connect
        // throw, carrying both the pinned and the seen value.
        var wrong = new string('a', 64);
        var ex = await Assert.ThrowsAsync<PinMismatchException>(() => p.OpenAsync(pin: wrong));
        Assert.Equal(wrong, ex.Expected);
        Assert.Equal(p.HostId.Fingerprint, ex.Seen);
    }

    [Fact]
    public async Task A_silent_peer_is_closed_by_the_idle_timeout()
    {
        await using var p = await new PeerPair().OpenAsync();
        var closed = new TaskCompletionSource<string>();
        p.Host.Closed += why => closed.TrySetResult(why);
        // The timeout is lowered only after the session is open; with nothing sent afterwards the
        // host must close on its own with the idle reason.
        p.Host.IdleTimeout = TimeSpan.FromMilliseconds(300);
        Assert.Contains("veri gelmedi", await Within(closed.Task));
    }

    [Fact]
    public async Task Clip1_sends_text_and_a_folder_of_files_to_the_receiver()
    {
        await using var p = await new PeerPair().OpenAsync();
        using var src = new TempDir();
        Directory.CreateDirectory(src.Sub("docs/sub"));
        // Two full chunks plus 17 bytes makes the file span three chunks, the last one partial;
        // seed 4 gives the same content on each run.
        var big = new byte[ClipboardSync.ChunkBytes * 2 + 17];
        new Random(4).NextBytes(big);
        File.WriteAllBytes(src.Sub("docs/sub/big.bin"), big);
        // An empty file checks that a zero-length entry is still created on the receiving side.
        File.WriteAllText(src.Sub("docs/empty.txt"), "");
        using var rxDir = new TempDir();
        // FilesAllowed returning true lets this receiver accept files, not only text.
        using var rx = new ClipboardReceiver(rxDir.Path) { FilesAllowed = () => true };
        p.Viewer.ClipboardIn = rx;
        var done = new TaskCompletionSource<ClipboardDelivery>();
        rx.Completed += d => done.TrySetResult(d);

        var offer = new ClipboardSync.Offer { Text = "merhaba ğ" };
        // Adding the folder brings in its whole tree, and the delivery keeps docs as its single
        // top-level entry under FilesRoot.
        Assert.True(offer.TryAddPaths([src.Sub("docs")], out _));
        Assert.True(await p.Host.SendClipboardAsync(offer, null, default));
        var d = await Within(done.Task);
        Assert.Equal("merhaba ğ", d.Text);
        Assert.Equal([Path.Combine(d.FilesRoot!, "docs")], d.TopLevelPaths);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(d.FilesRoot!, "docs", "sub", "big.bin")));
        Assert.True(File.Exists(Path.Combine(d.FilesRoot!, "docs", "empty.txt")));
        // Once the receiver reports completion, the host must no longer count a transfer as
        // active.
        Assert.False(p.Host.ClipboardTransferActive);
    }

    [Fact]
    public async Task The_receiver_cancels_a_file_transfer_and_the_session_stays()
    {
        await using var p = await new PeerPair().OpenAsync();
        using var src = new TempDir();
        // Four chunks long, so the sender is still mid-file when Hold stops it after its first
        // chunk.
        File.WriteAllBytes(src.Sub("big.bin"), new byte[ClipboardSync.ChunkBytes * 4]);
        using var rxDir = new TempDir();
        using var rx = new ClipboardReceiver(rxDir.Path) { FilesAllowed = () => true };
        p.Viewer.ClipboardIn = rx;
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // Started, so that thread is not held by the assertions that follow.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        rx.Started += (_, _) => started.TrySetResult();
        var cancelled = new TaskCompletionSource();
        p.Host.ClipboardCancelledByPeer += () => cancelled.TrySetResult();

        var offer = new ClipboardSync.Offer();
        Assert.True(offer.TryAddPaths([src.Sub("big.bin")], out _));
        using var hold = new ManualResetEventSlim();
        // Task.Run keeps the blocked Report call off the test's own thread.
        var send = Task.Run(() => p.Host.SendClipboardAsync(offer, new Hold(hold), default));
        await started.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(p.Viewer.ClipboardTransferActive);
        // The viewer cancels while the sender is parked; the gate opens only after the host hears
        // of the cancel, so the sender resumes into a cancelled transfer and returns false.
        p.Viewer.CancelClipboardTransfer();
        await cancelled.Task.WaitAsync(TimeSpan.FromSeconds(20));
        hold.Set();
        Assert.False(await Within(send));
        Assert.False(p.Viewer.ClipboardTransferActive);
        // Cancellation must leave no folder under the receiver's root, and neither channel may
        // close.
        Assert.Empty(Directory.GetDirectories(rxDir.Path));
        Assert.False(p.Host.IsClosed || p.Viewer.IsClosed);
    }

    [Fact]
    public void A_manifest_that_breaks_the_rules_is_refused_with_its_reason()
    {
        using var dir = new TempDir();
        using var rx = new ClipboardReceiver(dir.Path) { FilesAllowed = () => true };
        var why = new List<string>();
        rx.Rejected += why.Add;
        // Local helper that builds a file item, with a default size of 1.
        ClipboardSync.Item F(string path, long size = 1) => new(ClipboardSync.Kind.File, path, size);
        // Each manifest breaks one rule: a parent-directory path, a reserved device name, a text
        // item carrying a path, a total of MaxTotalBytes plus one, a folder with a size, an
        // unknown kind, and bytes that are not JSON.
        rx.OnManifest(ClipboardSync.Manifest(1, [F("../evil.txt")]));
        rx.OnManifest(ClipboardSync.Manifest(2, [F("a/nul.txt")]));
        rx.OnManifest(ClipboardSync.Manifest(3, [new(ClipboardSync.Kind.Text, "x.txt", 1)]));
        rx.OnManifest(ClipboardSync.Manifest(4, [F("a", ClipboardSync.MaxTotalBytes), F("b")]));
        rx.OnManifest(ClipboardSync.Manifest(5, [new(ClipboardSync.Kind.Dir, "d", 5)]));
        rx.OnManifest("{\"id\":6,\"o\":[{\"k\":\"exe\",\"p\":\"a\",\"n\":1}]}"u8);
        rx.OnManifest("not json"u8);
        // Reasons must arrive one per manifest in order, the three path cases sharing one message.
        Assert.Equal(["güvensiz dosya yolu", "güvensiz dosya yolu", "güvensiz dosya yolu",
            "toplam 1 GB'tan büyük", "geçersiz boyut", "geçersiz öğe", "manifest okunamadı"], why);
        // No refused manifest may create a folder.
        Assert.Empty(Directory.GetDirectories(dir.Path));
    }

    [Fact]
    public async Task A_lazy_offer_is_fetched_only_when_pasted()
    {
        await using var p = await new PeerPair().OpenAsync();
        using var rxDir = new TempDir();
        using var rx = new ClipboardReceiver(rxDir.Path) { FilesAllowed = () => true };
        p.Viewer.ClipboardIn = rx;
        // The holder's link needs a receiver of its own, which this test never uses; the taker's
        // link wraps the receiver that gets deliveries.
        using var holder = new LazyClipboardLink(p.Host, new ClipboardReceiver(rxDir.Sub("unused")), null);
        using var taker = new LazyClipboardLink(p.Viewer, rx, null);
        rx.Completed += d => taker.TryTakeDelivery(d);
        var announced = new TaskCompletionSource<LazyClipboardLink.RemoteOffer>();
        taker.Announced += o => announced.TrySetResult(o);
        int resolved = 0;
        var offer = new ClipboardSync.Offer { Text = "tembel", Html = "<b>tembel</b>" };

        // Announcing sends only the item list; the callback supplies the real content when asked
        // and counts how often it runs.
        Assert.True(await holder.AnnounceAsync(ClipboardSync.ItemsOf(offer), false, (files, _) =>
        {
            Interlocked.Increment(ref resolved);
            return Task.FromResult<ClipboardSync.Offer?>(offer);
        }));
        var remote = await Within(announced.Task);
        Assert.Equal(2, remote.Items.Count);
        // Nothing has been resolved at announce time.
        Assert.Equal(0, resolved);
        // GetInline is a synchronous call that waits for the fetch, so it runs through Task.Run.
        var text = await Task.Run(() => remote.GetInline(ClipboardSync.Kind.Text));
        Assert.Equal("tembel", Encoding.UTF8.GetString(text!));
        Assert.Equal("<b>tembel</b>", Encoding.UTF8.GetString(remote.GetInline(ClipboardSync.Kind.Html)!));
        // Text and then HTML were read, yet the offer was resolved once, so both kinds came from
        // one fetch.
        Assert.Equal(1, resolved);

        // A newer announcement replaces the old one: fetching the old id fails instead of hanging.
        var second = new TaskCompletionSource<LazyClipboardLink.RemoteOffer>();
        taker.Announced += o => second.TrySetResult(o);
        var failed = new TaskCompletionSource<string>();
        taker.FetchFailed += why => failed.TrySetResult(why);
        Assert.True(await holder.AnnounceBlockedAsync("parola alanı"));
        Assert.Equal("parola alanı", (await Within(second.Task)).BlockedWhy);
        // A RemoteOffer built with the first announcement's id is fetched after the newer
        // announcement; Get returns null and FetchFailed gives the reason.
        var stale = new LazyClipboardLink.RemoteOffer(taker, remote.Id, remote.Items, false);
        Assert.Null(await Task.Run(() => stale.Get(files: false)));
        Assert.Equal("pano değişti", await Within(failed.Task));
    }
}
