/*
 * Tests the installer core against an in-process server: parsing its embedded config, enrolling
 * through the operator approval queue, checking for and downloading a signed package, running
 * setup through the desktop opener, and sending setup logs back. The enrolment and package tests
 * first call ForgetHost to wipe this machine's host identity and config. The collection runs alone
 * because that identity and the setup log folder are shared between tests.
 */
using System.Text.Json;
using EvvoTix.Poc.BeltaroInstaller;
using EvvoTix.Poc.Session;
using EvvoTix.Poc.Session.Update;

namespace EvvoTix.Poc.Tests;

/// <summary>The installer works on this machine's one host identity and the setup log folder, so its tests run alone.</summary>
[CollectionDefinition("Installer", DisableParallelization = true)]
public class InstallerCollection;

[Collection("Installer")]
public class InstallerTests
{
    /// <summary>This computer as before any install: no host config, no host key.</summary>
    static void ForgetHost()
    {
        DeviceIdentity.Delete("host");
        if (Directory.Exists(Paths.RoleDir("host"))) Directory.Delete(Paths.RoleDir("host"), true);
    }

    /// <summary>
    /// Builds the embedded config from the harness address and the server fingerprint in upper
    /// case; parsing lower-cases it, as the config test shows.
    /// </summary>
    static InstallerConfig Config(ServerHarness h) => InstallerConfig.Parse(JsonDocument.Parse(
        $"{{\"addresses\":[\"{h.Address}\"],\"serverFingerprint\":\"{h.Server.Fingerprint.ToUpperInvariant()}\"}}").RootElement)!;

    /// <summary>Approving a request as the README says: take it from the queue, add its device record.</summary>
    static string Approve(ServerHarness h, string code)
    {
        // Take removes the pending request from the queue and returns it.
        var item = h.Server.EnrollRequests.Take(code)!;
        var path = Path.Combine(h.DataDir, "devices.json");
        var list = File.Exists(path) ? System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))!.AsArray() : [];
        // A random 8-byte id as 16 lower-case hex characters, returned so the caller can compare
        // it with the saved client config.
        var id = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
        list.Add(new System.Text.Json.Nodes.JsonObject { ["id"] = id, ["name"] = item.Name, ["role"] = "host",
            ["fingerprint"] = item.Fingerprint, ["created"] = DateTimeOffset.UtcNow, ["revoked"] = false });
        File.WriteAllText(path, list.ToJsonString());
        return id;
    }

    /// <summary>
    /// Calls the callback directly on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// to the captured synchronization context.
    /// </summary>
    sealed class Reports<T>(Action<T> on) : IProgress<T> { public void Report(T value) => on(value); }

    [Fact]
    public void The_embedded_config_needs_an_address_and_a_valid_fingerprint()
    {
        var fp = new string('A', 64);
        // The empty second address is dropped, and the upper-case 64-character fingerprint comes
        // back lower-cased.
        var ok = InstallerConfig.Parse(JsonDocument.Parse($"{{\"addresses\":[\"10.0.0.1:3391\",\"\"],\"serverFingerprint\":\"{fp}\"}}").RootElement)!;
        Assert.Equal(["10.0.0.1:3391"], ok.Addresses);
        Assert.Equal(new string('a', 64), ok.ServerFingerprint);
        // Parse returns null both for an empty address list and for a short fingerprint such as
        // abc.
        Assert.Null(InstallerConfig.Parse(JsonDocument.Parse($"{{\"addresses\":[],\"serverFingerprint\":\"{fp}\"}}").RootElement));
        Assert.Null(InstallerConfig.Parse(JsonDocument.Parse("{\"addresses\":[\"10.0.0.1:3391\"],\"serverFingerprint\":\"abc\"}").RootElement));
    }

    [Fact]
    public async Task Enrolment_shows_the_code_and_completes_once_the_operator_approves()
    {
        ForgetHost();
        await using var h = new ServerHarness();
        h.Server.EnrollRequests.SetEnabled(true);
        using var work = new TempDir();
        var core = new InstallerCore(Config(h), UpdateKeys.Trusted, work.Sub("w"));
        Assert.True(InstallerCore.NeedsEnrollment);
        var shown = new TaskCompletionSource<string>();
        // The run stays pending while it reports (Code, Detail) pairs; TrySetResult keeps only the
        // first code shown.
        var run = core.EnrollWithApprovalAsync(new Reports<(string Code, string Detail)>(x => shown.TrySetResult(x.Code)), default);
        var code = await shown.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // The single pending request, given the server fingerprint, yields the same code the
        // installer displayed.
        Assert.Equal(code, Assert.Single(h.Server.EnrollRequests.Pending()).Code(h.Server.Fingerprint));
        var id = Approve(h, code);
        Assert.Equal(ServerClient.EnrollState.Enrolled, (await run.WaitAsync(TimeSpan.FromSeconds(20))).State);
        Assert.False(InstallerCore.NeedsEnrollment);
        Assert.Equal(id, ClientConfig.Load("host")!.DeviceId);
    }

    [Fact]
    public async Task A_rejected_request_ends_the_wait_and_an_unreachable_server_is_retried()
    {
        ForgetHost();
        await using var h = new ServerHarness();
        h.Server.EnrollRequests.SetEnabled(true);
        using var work = new TempDir();
        var config = Config(h);
        // Loopback port 1 is expected to refuse connections, so the installer retries and reports
        // a non-empty detail.
        var unreachable = new InstallerCore(config with { Addresses = ["127.0.0.1:1"] }, UpdateKeys.Trusted, work.Sub("u"));
        var retry = new TaskCompletionSource<string>();
        using (var stop = new CancellationTokenSource())
        {
            var waiting = unreachable.EnrollWithApprovalAsync(new Reports<(string Code, string Detail)>(x => retry.TrySetResult(x.Detail)), stop.Token);
            Assert.NotEqual("", await retry.Task.WaitAsync(TimeSpan.FromSeconds(20)));
            // Cancelling ends the waiting run with an OperationCanceledException.
            stop.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
        }

        var core = new InstallerCore(config, UpdateKeys.Trusted, work.Sub("w"));
        var shown = new TaskCompletionSource<string>();
        var run = core.EnrollWithApprovalAsync(new Reports<(string Code, string Detail)>(x => shown.TrySetResult(x.Code)), default);
        Assert.True(h.Server.EnrollRequests.Reject(await shown.Task.WaitAsync(TimeSpan.FromSeconds(20))));
        Assert.Equal(ServerClient.EnrollState.Rejected, (await run.WaitAsync(TimeSpan.FromSeconds(20))).State);
        Assert.True(InstallerCore.NeedsEnrollment);
    }

    [Fact]
    public async Task A_published_package_is_downloaded_verified_and_set_up_and_a_failed_setup_sends_its_log()
    {
        ForgetHost();
        await using var h = new ServerHarness();
        using var host = DeviceIdentity.LoadOrCreate("host");
        // Enrolls straight from an invite, which gives the host a device id; the sent reports and
        // history below are filed under it.
        var hostCfg = await ServerClient.EnrollAsync(Invite.Decode(h.Server.CreateInvite("PC-INST", "host", h.Address, TimeSpan.FromMinutes(5)).Encode()), host, default);
        using var work = new TempDir();
        var core = new InstallerCore(Config(h), UpdateKeys.Trusted, work.Sub("w"));

        var (verdict, _, download) = await core.CheckAsync(default);
        Assert.Equal((UpdateVerdict.UpToDate, false, true), (verdict, core.NotOffered, download is null)); // nothing published
        var setupPath = Path.Combine(AppContext.BaseDirectory, "setup", "setup.exe");
        var setup = File.ReadAllBytes(setupPath);
        // The release is published under the setup file's own product version, so the download and
        // history checks compare against it.
        var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(setupPath).ProductVersion!; // published as it was built
        TestRelease.Folder(Path.Combine(h.DataDir, "updates", "current"), version, 140, setup);
        (verdict, var m, download) = await core.CheckAsync(default); // the user asked: no offer needed

        // After publishing, the second check reports Newer and returns the manifest and download
        // delegate used below.
        Assert.Equal(UpdateVerdict.Newer, verdict);

        var progress = new List<double>();
        // The download delegate reports fractional progress ending at 1.0 and returns the version
        // and the local setup path.
        var r = await download!(new Reports<double>(progress.Add), default);
        Assert.Equal(version, r.Version);
        Assert.Equal(setup, File.ReadAllBytes(r.SetupPath));
        Assert.Equal(1.0, progress.Last());

        // Shell-executing the downloaded .exe: here the desktop's opener runs it with Mono.
        using var shell = new TempDir();
        // A fake xdg-open placed first on PATH runs the downloaded exe under Mono, so
        // RunSetupAsync can start it on this machine.
        File.WriteAllText(shell.Sub("xdg-open"), "#!/bin/sh\nexec mono \"$1\"\n");
        File.SetUnixFileMode(shell.Sub("xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Set one second back so the setup logs written by both runs below fall inside the window.
        var since = DateTime.UtcNow.AddSeconds(-1);
        try
        {
            Environment.SetEnvironmentVariable("PATH", shell.Path + ":" + path);
            Assert.Equal(0, await core.RunSetupAsync(m!, r.SetupPath, default));
            // With this variable set to 5, the second run returns 5, which gives one successful
            // and one failed setup.
            Environment.SetEnvironmentVariable("BELTARO_SETUP_EXIT", "5");
            Assert.Equal(5, await core.RunSetupAsync(m!, r.SetupPath, default));
        }
        finally
        {
            // Restored in finally, so a failed assert still leaves PATH and the exit variable as
            // they were for later tests.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("BELTARO_SETUP_EXIT", null);
        }
        var logs = DiagReports.Pending(DiagReports.SetupLogDir(), since);
        Assert.Equal(2, await InstallerCore.SendSetupLogsAsync(since, null!, default));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(h.DataDir, "reports", hostCfg.DeviceId)).Length);
        // The Server reads each sent Setup log into the device's history and the security log, after it answers.
        var auditPath = Path.Combine(h.DataDir, "updates", "security.jsonl");
        // The server reads the logs after answering, so this polls up to 100 times at 50 ms, about
        // five seconds, for the rollback event.
        for (int i = 0; i < 100 && !(File.Exists(auditPath) && File.ReadAllText(auditPath).Contains("update.rolled_back")); i++) await Task.Delay(50);
        Assert.Contains("\"ev\":\"update.rolled_back\"", File.ReadAllText(auditPath));
        var history = File.ReadAllLines(Path.Combine(h.DataDir, "updates", "history", hostCfg.DeviceId + ".jsonl"))
            .Select(l => System.Text.Json.JsonDocument.Parse(l).RootElement)
            .Where(e => e.GetProperty("kind").GetString() == "setup")
            .Select(e => (e.GetProperty("detail").GetString(), e.GetProperty("version").GetString()));
        // One setup history entry per run, in run order, both for the published version.
        Assert.Equal([("kuruldu", version), ("geri alındı", version)], history);
        // Removes this test's setup logs so that later tests do not find them pending.
        foreach (var (name, _, _) in logs) File.Delete(Path.Combine(DiagReports.SetupLogDir(), name));

        // A package whose signature is not from a trusted key is not started.
        using (var other = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256))
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(r.SetupPath)!, "setup.sig"), Convert.ToBase64String(TestRelease.Sign(setup, other)));
        // The setup.sig beside the download was just replaced with a signature from a fresh P-256
        // key outside the trusted set, so RunSetupAsync refuses it with InvalidDataException
        // instead of starting it.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => core.RunSetupAsync(m!, r.SetupPath, default));
        Assert.StartsWith("paket doğrulanamadı", refused.Message);
        core.Cleanup();
        Assert.False(Directory.Exists(work.Sub("w")));
    }
}
