/*
 * Tests the lock-screen parts of the host: the named pipe between host and agent with its peer
 * checks and message payloads, recovery from a stale socket, refusal of clients from another
 * session, the supervisor that starts, restarts and stops the agent, the secure desktop input and
 * elevation gates, launching the host into the login session, and the system-owned marker. Fake
 * agent processes and a recording launcher replace real ones. The supervisor's clock, lock state
 * and UAC wish are captured variables that the test changes between Reconcile calls.
 */
using System.Diagnostics;
using System.IO.Pipes;
using EvvoTix.Poc.Session;
using EvvoTix.Poc.Session.Host;
using EvvoTix.Poc.Session.LockScreen;

namespace EvvoTix.Poc.Tests;

public class LockScreenTests
{
    /// <summary>
    /// Eight hex characters of a new GUID keep pipe names from clashing between tests.
    /// </summary>
    static string NewPipeName() => "evvotix-test-" + Guid.NewGuid().ToString("N")[..8];

    static async Task<(NamedPipeServerStream Server, NamedPipeClientStream Client)> ConnectAsync(string name)
    {
        var server = LockPipeSecurity.CreateServer(name, LockPipeSecurity.SystemOnly());
        var client = LockPipeSecurity.CreateClient(name);
        // The server wait and the client connect must overlap, and the whole handshake is capped
        // at ten seconds.
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync(5000)).WaitAsync(TimeSpan.FromSeconds(10));
        return (server, client);
    }

    [Fact]
    public async Task The_lock_pipe_verifies_both_ends_and_carries_the_protocol()
    {
        var name = NewPipeName();
        var (server, client) = await ConnectAsync(name);
        // On Unix, .NET backs a named pipe with a Unix domain socket named CoreFxPipe_ plus the
        // name in the temp folder. The test requires that only the owner can read and write it.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite,
            File.GetUnixFileMode(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name)));
        // A null result means the verifier accepted the peer; otherwise it returns the refusal
        // text.
        Assert.Null(new LockPipeSecurity.SystemClientVerifier().Verify(server));
        // Both ends belong to this process. A host verifier given this process's path accepts, one
        // given another path refuses, and the service verifier refuses because the server is not
        // in session 0.
        Assert.Null(new LockPipeSecurity.InstalledHostVerifier(Environment.ProcessPath!).Verify(client));
        Assert.Equal("sunucu beklenen Remote Host değil", new LockPipeSecurity.InstalledHostVerifier("/usr/bin/other").Verify(client));
        Assert.Equal("sunucu hizmet oturumunda (0) değil", new LockPipeSecurity.InstalledServiceVerifier(Environment.ProcessPath!).Verify(client));
        Assert.Equal((Win32Session.CurrentSessionId, (string?)null),
            new InstalledHostClientVerifier(Environment.ProcessPath!).Verify(server));

        await using var host = new LockPipeConnection(server, LockRole.Host);
        await using var agent = new LockPipeConnection(client, LockRole.Agent);
        // Each payload helper round-trips: hello carries the session and process id, start carries
        // 4000 and true, and a display index travels as a 4-byte int.
        await agent.WriteAsync(LockMsg.Hello, LockPipeProtocol.Hello(Win32Session.CurrentSessionId, Environment.ProcessId), default);
        var hello = await host.ReadAsync(default);
        Assert.Equal((Win32Session.CurrentSessionId, Environment.ProcessId), LockPipeProtocol.ParseHello(hello!.Value.Payload));
        await host.WriteAsync(LockMsg.Start, LockPipeProtocol.Start(4000, true), default);
        var start = await agent.ReadAsync(default);
        Assert.Equal((LockMsg.Start, (4000u, true)), (start!.Value.Type, LockPipeProtocol.ParseStart(start.Value.Payload)));
        await host.WriteAsync(LockMsg.Display, BitConverter.GetBytes(1), default); // routed display 1
        var display = await agent.ReadAsync(default);
        Assert.Equal((LockMsg.Display, 1), (display!.Value.Type, BitConverter.ToInt32(display.Value.Payload)));
    }

    [Fact]
    public async Task A_dead_hosts_pipe_is_made_again_but_a_live_one_stays_first()
    {
        var name = NewPipeName();
        var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name);
        // A process that holds the pipe, listening, then is killed and leaves its file behind.
        using var other = Process.Start(new ProcessStartInfo("python3", ["-c",
            $"import socket,time; s=socket.socket(socket.AF_UNIX); s.bind('{socket}'); s.listen(); print(); time.sleep(30)"])
            { RedirectStandardOutput = true })!;
        // The script prints a line only after it binds and listens on the pipe's socket path, so
        // this read waits until the socket exists.
        await other.StandardOutput.ReadLineAsync();
        // While a live listener holds the socket, creating the server fails.
        Assert.Throws<UnauthorizedAccessException>(() => LockPipeSecurity.CreateServer(name, LockPipeSecurity.SystemOnly()));
        other.Kill();
        await other.WaitForExitAsync();
        // After the kill the socket file remains, yet ConnectAsync can still create the server
        // over it.
        Assert.True(File.Exists(socket));
        var (server, client) = await ConnectAsync(name);
        server.Dispose();
        client.Dispose();
    }

    [Fact]
    public async Task A_pipe_client_from_another_session_is_refused()
    {
        var name = NewPipeName();
        using var server = LockPipeSecurity.CreateServer(name, LockPipeSecurity.SystemOnly());
        var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name);
        // setsid starts the client in a new session, which both verifiers must treat as a foreign
        // one.
        using var other = Process.Start(new ProcessStartInfo("setsid", ["python3", "-c",
            $"import socket,time; s=socket.socket(socket.AF_UNIX); s.connect('{socket}'); time.sleep(10)"]))!;
        try
        {
            await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("istemci başka bir Windows oturumunda", new LockPipeSecurity.SystemClientVerifier().Verify(server));
            Assert.Equal((-1, "istemci kurulu Remote Host değil"), new InstalledHostClientVerifier(Environment.ProcessPath!).Verify(server));
        }
        finally { other.Kill(); }
    }

    sealed class Agent(int id) : IAgentProcess
    {
        public int Id => id;
        public bool HasExited { get; set; }
        public bool Killed;
        public void Kill() { Killed = true; HasExited = true; }
        public void Dispose() { }
    }

    sealed class Launcher : IAgentLauncher
    {
        public readonly List<(int Session, bool Uac, Agent Agent)> Started = [];
        public IAgentProcess Launch(int sessionId, bool uacMode)
        {
            // Ids count up from 100 in launch order, one per recorded start.
            var a = new Agent(100 + Started.Count);
            Started.Add((sessionId, uacMode, a));
            return a;
        }
    }

    [Fact]
    public void The_supervisor_starts_restarts_with_backoff_and_stops_the_agent()
    {
        var launcher = new Launcher();
        var now = new DateTime(2026, 1, 1);
        bool locked = true, uac = false;
        using var dir = new TempDir();
        // The session provider returns 2 on every call. Lock state and UAC wish come from captured
        // variables, two starts are allowed, and now is a hand-moved clock.
        using var sup = new LockAgentSupervisor(launcher, () => 2, _ => locked, new DiagLog(dir.Sub("log")), maxStarts: 2,
            now: () => now, uacWanted: _ => uac);
        sup.Reconcile();
        Assert.Equal((2, false), (launcher.Started[0].Session, launcher.Started[0].Uac));
        launcher.Started[0].Agent.HasExited = true;
        sup.Reconcile();                       // exited: collected, but the 2 s backoff holds the restart
        Assert.Single(launcher.Started);
        now = now.AddSeconds(2);
        sup.Reconcile();
        Assert.Equal(2, launcher.Started.Count);
        uac = true;                            // a lock-screen agent cannot show a UAC prompt outside the lock
        locked = false;
        sup.Reconcile();
        // Once unlocked with a UAC wish, the running non-UAC agent is killed but not restarted,
        // because both allowed starts are used.
        Assert.True(launcher.Started[1].Agent.Killed);
        Assert.Equal(2, launcher.Started.Count); // start limit reached
        (uac, now) = (false, now.AddMinutes(1));
        sup.Reconcile();                       // not wanted: the budget starts over
        uac = true;
        // The third launch runs in UAC mode, and the supervisor reports it.
        sup.Reconcile();
        Assert.True(launcher.Started[2].Uac && sup.AgentUacMode);
    }

    [Fact]
    public void Secure_desktop_input_and_foreground_elevation_decisions()
    {
        var locked = new SecureDesktopState(Locked: true, IsUacPrompt: false);
        var uacPrompt = new SecureDesktopState(Locked: false, IsUacPrompt: true);
        var desktop = new SecureDesktopState(false, false);
        // On the lock screen, input passes without UAC mode; a UAC prompt needs UAC mode, and an
        // agent in UAC mode may not show video of the ordinary desktop.
        Assert.True(AgentInputGate.Allowed(locked, uacMode: false));
        Assert.False(AgentInputGate.Allowed(uacPrompt, uacMode: false));
        Assert.True(AgentInputGate.Allowed(uacPrompt, uacMode: true));
        Assert.False(AgentInputGate.VideoAllowed(desktop, uacMode: true));
        Assert.True(AgentInputGate.VideoAllowed(desktop, uacMode: false));

        // This test runs as uid 0, which stands for SYSTEM: its own level is System (0x4000).
        int calls = 0;
        (bool, int?) fg = (true, Environment.ProcessId);
        // The probe returns a flag and a process id and counts its calls; its result is cached for
        // one minute.
        var e = new ForegroundElevation(TimeSpan.FromMinutes(1), () => { calls++; return fg; });
        Assert.Equal(0x4000, e.OwnRid);
        Assert.Equal(0x4000, e.ForegroundRid);
        Assert.False(e.ForegroundIsHigher);
        fg = (false, Environment.ProcessId);
        // Within the cache window the changed probe result is not seen, and the probe ran only
        // once.
        Assert.Equal(0x4000, e.ForegroundRid); // cached
        Assert.Equal(1, calls);
        Assert.Null(new ForegroundElevation(TimeSpan.Zero, () => (false, Environment.ProcessId)).ForegroundRid);
        Assert.Null(new ForegroundElevation(TimeSpan.Zero).ForegroundRid); // no window in front here
    }

    [Fact]
    public async Task The_keeper_launches_the_host_in_the_login_session_and_reads_its_exit()
    {
        var clock = new ManualClock(DateTimeOffset.UtcNow);
        var keeper = new HostKeeper(clock);
        // Exactly one active session is expected, and it is this process's own.
        var session = Assert.Single(UserSessions.Active());
        Assert.Equal(Win32Session.CurrentSessionId, session);
        Assert.True(UserSessions.HasUser(session));
        // Even with no host running, a launch waits until LogonGrace has passed on the manual
        // clock.
        Assert.False(keeper.ShouldLaunch(session, hostRunning: false)); // logon grace
        clock.Advance(HostKeeper.LogonGrace);
        Assert.True(keeper.ShouldLaunch(session, false));

        using var dir = new TempDir();
        var exe = dir.Sub("host.sh");
        // The script records its working directory, then the user with its first argument, and
        // exits with ExitIntentionallyOff.
        File.WriteAllText(exe, $"#!/bin/sh\npwd > out.txt\necho \"$USER $1\" >> out.txt\nexit {HostKeeper.ExitIntentionallyOff}\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The quoted two-word argument must arrive as a single $1.
        using var host = UserSessions.Launch(session, exe, "\"iki kelime\"");
        keeper.Launched(session);
        int code = -1;
        // Polls up to 200 times at 25 ms, about five seconds, for the exit code.
        for (int i = 0; i < 200 && !host.TryGetExit(out code); i++) await Task.Delay(25);
        Assert.Equal(HostKeeper.ExitIntentionallyOff, code);
        Assert.Equal([dir.Path, "root iki kelime"], File.ReadAllLines(dir.Sub("out.txt")));
        // After that exit code is reported and LaunchSpacing passes, ShouldLaunch stays false.
        keeper.Exited(session, code, TimeSpan.FromSeconds(1));
        clock.Advance(HostKeeper.LaunchSpacing);
        Assert.False(keeper.ShouldLaunch(session, false)); // the host said it is off on purpose
    }

    [Fact]
    public void A_marker_counts_only_when_the_system_account_owns_it()
    {
        using var dir = new TempDir();
        BeltaroOpenedSession.Mark(dir.Path, 4);
        Assert.True(BeltaroOpenedSession.IsMarked(dir.Path, 4));  // written by uid 0, the SYSTEM account here
        // Moving ownership of the marker away from uid 0 makes IsMarked false.
        using (var chown = Process.Start("chown", ["65534", Path.Combine(dir.Path, "session-4.txt")])!)
            chown.WaitForExit();
        Assert.False(BeltaroOpenedSession.IsMarked(dir.Path, 4));
    }
}
