/*
 * Unit tests of small standalone helpers: connection quality grading, checks on names, ids and
 * fingerprints, the install link built from a server command line, the trust store, the network
 * wake signal, the resource meter, the binary and JSON wire formats, and the line-per-event
 * diagnostic log. Each test calls the helper directly with fixed inputs and checks what it
 * returns. Only the trust store and log tests write into a TempDir.
 */
using System.Text;
using EvvoTix.Poc.Session;

namespace EvvoTix.Poc.Tests;

public class HelperTests
{
    [Fact]
    public void Connection_quality_grades_silence_latency_and_drops()
    {
        // A large second argument alone, 4200 or 4500, is expected to grade Lost. The reason shows
        // it in whole seconds, so 4500 gives 4.
        Assert.Equal(QualityLevel.Lost, ConnectionQuality.Evaluate(10, 4200, 0, 0).Level);
        Assert.Equal("4 sn yanıt yok", ConnectionQuality.Evaluate(10, 4500, 0, 0).Reason);
        // A first argument of 300, or 10 and 5 in the last two, grades Poor. A single loss with a
        // negative last value is only Fair, and -1 in the first argument with nothing else is
        // Good.
        Assert.Equal(QualityLevel.Poor, ConnectionQuality.Evaluate(300, 0, 0, 0).Level);
        Assert.Equal(QualityLevel.Poor, ConnectionQuality.Evaluate(10, 0, 10, 5).Level);
        Assert.Equal(new QualityVerdict(QualityLevel.Fair, "kare kaybı (1)"), ConnectionQuality.Evaluate(10, 0, 1, -50));
        Assert.Equal(new QualityVerdict(QualityLevel.Good, "iyi"), ConnectionQuality.Evaluate(-1, 0, 0, 0));

        var now = DateTime.UtcNow;
        // The detail is expected to show for a Good level with no earlier level and to hide when
        // the level equals the previous one. It shows again when the level worsens from Poor to
        // Lost.
        Assert.True(ConnectionQuality.DetailVisible(now, now.AddSeconds(1), QualityLevel.Good, null));
        Assert.False(ConnectionQuality.DetailVisible(now, now, QualityLevel.Poor, QualityLevel.Poor));
        Assert.True(ConnectionQuality.DetailVisible(now, now, QualityLevel.Lost, QualityLevel.Poor));
    }

    [Fact]
    public void Names_ids_and_fingerprints_are_checked_by_their_rules()
    {
        // Sixty-three lowercase hex letters plus one digit make a valid fingerprint; the uppercase
        // form and a 63-character one both fail.
        var fp = new string('a', 63) + "0";
        Assert.True(GrantStore.ValidFingerprint(fp));
        Assert.False(GrantStore.ValidFingerprint(fp.ToUpperInvariant()));
        Assert.False(GrantStore.ValidFingerprint(fp[..63]));

        Assert.Equal("PC-01", ComputerName.Sanitize("  PC-01 "));
        // Sanitize returns an empty string for a slash or for 41 characters instead of cutting
        // away the bad part. It only trims surrounding spaces.
        Assert.Equal("", ComputerName.Sanitize("pc/01"));
        Assert.Equal("", ComputerName.Sanitize(new string('x', 41)));
        Assert.Equal("a_b-9", MachineId.Sanitize("a_b-9"));
        Assert.Equal("", MachineId.Sanitize("a b"));
        Assert.Equal("", MachineId.For(fp)); // no MachineGuid outside Windows

        // Of these cases only the first passes. Setting the second flag, giving a value in the
        // third slot, or passing empty fingerprints each makes Accepts fail.
        Assert.True(ServerAttestation.Accepts(true, false, null, fp, fp));
        Assert.False(ServerAttestation.Accepts(true, true, null, fp, fp));
        Assert.False(ServerAttestation.Accepts(true, false, fp, fp, fp));
        Assert.False(ServerAttestation.Accepts(true, false, null, "", ""));
    }

    [Fact]
    public void Install_link_prefers_https_then_a_public_advertised_address()
    {
        const string cmd = "server.exe --bind 0.0.0.0:3391 --advertise 192.168.1.5:3391,203.0.113.7:3391";
        // The https form is used when a host name is given. Without one, a public address in the
        // second argument wins, then a public advertised one from the command line, skipping the
        // private entry, then the bind address. No bind gives null, and IsPublic also rejects the
        // shared address range.
        Assert.Equal("https://beltaro.example/beltaro", ServerConsoleInfo.InstallLink(cmd, "203.0.113.9:80", "beltaro.example"));
        Assert.Equal("http://203.0.113.9:80/beltaro", ServerConsoleInfo.InstallLink(cmd, "203.0.113.9:80"));
        Assert.Equal("http://203.0.113.7:3391/beltaro", ServerConsoleInfo.InstallLink(cmd, "not an endpoint"));
        Assert.Equal("http://0.0.0.0:3391/beltaro", ServerConsoleInfo.InstallLink("server.exe --bind 0.0.0.0:3391"));
        Assert.Null(ServerConsoleInfo.InstallLink("server.exe"));
        Assert.False(ServerConsoleInfo.IsPublic("100.64.0.1:1"));
    }

    [Fact]
    public void Trust_store_remembers_peers_across_instances()
    {
        using var dir = new TempDir();
        var fp = new string('b', 64);
        var t = new TrustStore("viewer", dir.Path);
        Assert.False(t.IsTrusted(fp));
        // Trust must persist to the folder so a second instance sees it. FindByNameWithOtherKey
        // finds the name only when it is asked with a different fingerprint.
        t.Trust(fp, "PC-01");
        var again = new TrustStore("viewer", dir.Path);
        Assert.True(again.IsTrusted(fp));
        Assert.Equal("PC-01", again.Find(fp)!.Name);
        Assert.NotNull(again.FindByNameWithOtherKey("PC-01", new string('c', 64)));
        Assert.Null(again.FindByNameWithOtherKey("PC-01", fp));
    }

    [Fact]
    public async Task Network_wake_ends_the_wait_on_a_signal_and_otherwise_times_out()
    {
        // DelayAsync returns false on timeout and true when Signal ends the wait early. On
        // cancellation it throws instead of returning.
        Assert.False(await NetworkWake.DelayAsync(TimeSpan.FromMilliseconds(20), CancellationToken.None));
        var wait = NetworkWake.DelayAsync(TimeSpan.FromSeconds(30), CancellationToken.None);
        NetworkWake.Signal();
        Assert.True(await wait.WaitAsync(TimeSpan.FromSeconds(10)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            NetworkWake.DelayAsync(TimeSpan.FromSeconds(30), new CancellationTokenSource(20).Token));
    }

    [Fact]
    public void Resource_meter_reads_cpu_and_marks_gpu_unmeasured()
    {
        using var m = new ResourceMeter();
        var s = m.Read();
        Assert.True(s.CpuPercent >= 0);
        // A value of -1 marks the GPU figure as not measured.
        Assert.Equal(-1, s.Gpu3D);
    }

    [Fact]
    public void Input_events_and_host_commands_round_trip_and_reject_bad_payloads()
    {
        var e = new InputEvent(InputKind.MouseButton, Code: 1, Down: true, X: -5, Y: 700, Value: 0);
        // An input event encodes to 16 bytes. Setting the first or the third byte to these values,
        // or cutting the data to 15 bytes, must make TryDecode fail.
        Assert.Equal(16, e.Encode().Length);
        Assert.True(InputEvent.TryDecode(e.Encode(), out var back));
        Assert.Equal(e, back);
        var bad = e.Encode(); bad[0] = 9;
        Assert.False(InputEvent.TryDecode(bad, out _));
        bad = e.Encode(); bad[2] = 2;
        Assert.False(InputEvent.TryDecode(bad, out _));
        Assert.False(InputEvent.TryDecode(e.Encode().AsSpan(0, 15), out _));

        Assert.True(HostCommands.TryParse(HostCommands.Encode(new HostCommand(HostCommands.Display, 2)), out var cmd));
        Assert.Equal(new HostCommand("display", 2), cmd);
        // A lock command is expected to parse with its index forced to 0. Index 8 for display, an
        // unknown op and broken JSON are all refused.
        Assert.True(HostCommands.TryParse("{\"op\":\"lock\",\"index\":5}"u8, out cmd));
        Assert.Equal(0, cmd.Index);
        Assert.False(HostCommands.TryParse("{\"op\":\"display\",\"index\":8}"u8, out _));
        Assert.False(HostCommands.TryParse("{\"op\":\"format-c\"}"u8, out _));
        Assert.False(HostCommands.TryParse("{oops"u8, out _));
    }

    [Fact]
    public void Diag_log_writes_one_line_per_event_and_tells_observers()
    {
        using var dir = new TempDir();
        var log = new DiagLog(dir.Sub("logs/server.log"));
        string? seen = null;
        // Observed fires on each Event, so after both calls seen holds only the last event, which
        // has no fields.
        log.Observed += (name, fields) => seen = name + ":" + ServerStatus.SafeDetail(fields!);
        log.Event("relay.failed", ("reason", "two words\nand a line"), ("secret", "x"), ("port", 3391));
        log.Event("plain");
        Assert.Equal("plain:", seen);
        var lines = File.ReadAllLines(log.FilePath, Encoding.UTF8);
        Assert.Equal(2, lines.Length);
        // Values with spaces are quoted and a newline becomes a space, which keeps each event on
        // one line. Plain values stay unquoted.
        Assert.EndsWith(" relay.failed reason=\"two words and a line\" secret=x port=3391", lines[0]);
        Assert.True(ServerStatus.IsNotable("relay.failed"));
    }
}
